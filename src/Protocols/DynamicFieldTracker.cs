/*
 * Holds dynamic-field metadata and round-trips it through "metaData" XML nodes. Each class has a
 * static CreateFromXml that reads attributes and child nodes, a CreateXml that writes them back,
 * and a Clone. A tracker pairs a list of "controls" targets with an optional multi-value sequence
 * and placeholder id. A flow descriptor holds a name, a value, a placeholder id and the dynamic
 * field ids shown in the current value. A sequence is written only when the options include
 * kIncludeMultiValues, so without that flag only the placeholder id is kept.
 */
using System;
using System.Collections.Generic;
using TmpGUILib;
using MultiValue;
using DortaVo.Traffic.Middleware;
namespace DortaVo.Traffic.Middleware.Protocols
{
    public class DynamicFieldTracker: ICloneable
    {
        /// <summary>
        /// One entry per "controls" child, in document order.
        /// </summary>
        public List<DynamicFieldTrackerTarget> m_targets;
        public MVValueSequence m_tracker;
        private string m_trackerMultiValueId;
        private DynamicFieldTracker()
        {
        }
        /// <summary>
        /// The target list is rebuilt through MiscUtil.CloneList; the tracker sequence is assigned
        /// directly, so both objects refer to the same sequence.
        /// </summary>
        public object Clone()
        {
            DynamicFieldTracker ft = new DynamicFieldTracker();
            ft.m_targets = TmpGUILib.MiscUtil.CloneList(this.m_targets);
            ft.m_tracker = this.m_tracker;
            ft.m_trackerMultiValueId = this.m_trackerMultiValueId;
            ft.m_id = this.m_id;
            return ft;
        }
        /// <summary>
        /// Children with other names are ignored. With several "multiValue" children the last one
        /// parsed is kept. The id attribute is read with GetAttribute, while the placeholder id may
        /// be null.
        /// </summary>
        public static DynamicFieldTracker CreateFromXml(IxXmlNode dftNode)
        {
            List<DynamicFieldTrackerTarget> dynamicFieldTrackerTargets = new List<DynamicFieldTrackerTarget>();
            MVValueSequence seq = null;
            string trackerMultiValueId = null;
            string id = dftNode.GetAttribute("id");
            foreach (IxXmlNode child in dftNode.ChildrenSafe)
            {
                switch (child.NodeName)
                {
                    case "controls":
                        {
                            dynamicFieldTrackerTargets.Add(DynamicFieldTrackerTarget.CreateFromXml(child));
                        } break;
                    case "multiValue":
                        {
                            IxXmlMVReader mvReader = new IxXmlMVReader(child);
                            seq = MVXml.ParseMultiValue(mvReader);
                        } break;
                    case "multiValuePlaceHolder":
                        {
                            trackerMultiValueId = child.GetAttributeOrNull("id");
                        }
                        break;
                }
            }
            DynamicFieldTracker ft = new DynamicFieldTracker();
            ft.m_targets = dynamicFieldTrackerTargets;
            ft.m_tracker = seq;
            ft.m_id = id;
            ft.m_trackerMultiValueId = trackerMultiValueId;
            return ft;
        }
        /// <summary>
        /// Targets are appended first, then the optional sequence. The sequence is written only
        /// when kIncludeMultiValues is set and a tracker exists.
        /// </summary>
        public IxXmlNode CreateXml(eSerializationOptions options)
        {
            IxXmlNode doc = new IxXmlNode(null);
            doc.BuildTree = true;
            doc.NodeName = "metaData";
            doc.SetAttribute("type", "dynamicFieldTracker");
            doc.SetAttribute("id", this.m_id);
            foreach (DynamicFieldTrackerTarget dtrg in this.m_targets)
            {
                IxXmlNode node = dtrg.CreateXml(options);
                doc.AddChildInBack(node);
            }
            if((options & eSerializationOptions.kIncludeMultiValues) != 0 && this.m_tracker != null)
            {
                IxXmlMVWriter mvWriter = new IxXmlMVWriter();
                MVXml.GenerateXml(mvWriter, this.m_tracker);
                doc.AddChildInBack(mvWriter.GetResult());
            }
            // The placeholder node gets doc through its constructor instead of AddChildInBack, and
            // is written only when an id was read or copied.
            if(m_trackerMultiValueId != null)
            {
                IxXmlNode trackerPlaceholderNode = new IxXmlNode(doc);
                trackerPlaceholderNode.NodeName = "multiValuePlaceHolder";
                trackerPlaceholderNode.SetAttribute("id", m_trackerMultiValueId);
            }   
            return doc;
        }
        /// <summary>
        /// Set only by CreateFromXml and Clone; the private constructor leaves it null.
        /// </summary>
        private string m_id;
        public string Id
        {
            get { return m_id; }
        }
    }

    /// <summary>
    /// One "controls" entry linking a display name to a dynamic field id; both are copied by Clone
    /// and written as attributes.
    /// </summary>
    public class DynamicFieldTrackerTarget : ICloneable
    {
        public string DisplayName;
        public string DynamicFieldId;
        private DynamicFieldTrackerTarget()
        {

        }
        public object Clone()
        {
            DynamicFieldTrackerTarget ft = new DynamicFieldTrackerTarget();
            ft.DisplayName = this.DisplayName;
            ft.DynamicFieldId = this.DynamicFieldId;
            return ft;
        }
        public static DynamicFieldTrackerTarget CreateFromXml(IxXmlNode controlsNode)
        {
            DynamicFieldTrackerTarget target = new DynamicFieldTrackerTarget();
            target.DisplayName = controlsNode.GetAttribute("displayName");
            target.DynamicFieldId = controlsNode.GetAttribute("dynamicFieldId");
            return target;
        }
        public IxXmlNode CreateXml(eSerializationOptions options)
        {
            IxXmlNode controlsNode = new IxXmlNode(null);
            controlsNode.NodeName = "controls";
            controlsNode.SetAttribute("displayName", DisplayName);
            controlsNode.SetAttribute("dynamicFieldId", DynamicFieldId);
            return controlsNode;
        }
    }

    /// <summary>
    /// Holds the flow descriptor's value sequence, optional name and id, placeholder id, and the
    /// list of dynamic field ids to show in the current value.
    /// </summary>
    public class DynamicFieldFlowDescriptor: ICloneable
    {
        private string m_flowDescriptorMultiValueId;
        private MVValueSequence m_flowDescriptorValue;
        private string m_flowDescriptorName;
        /// <summary>
        /// Starts empty so CreateFromXml and callers of FieldsForCurrentValue can append without a
        /// null check.
        /// </summary>
        private List<string> m_fieldsForCurrentValue = new List<string>();
        private string m_id;
        public string Id
        {
            get { return m_id; }
        }
        public MVValueSequence Value
        {
            get { return m_flowDescriptorValue; }
            set { this.m_flowDescriptorValue = value; }
        }
        public List<string> FieldsForCurrentValue
        {
            get { return m_fieldsForCurrentValue; }
        }
        public string Name
        {
            get { return this.m_flowDescriptorName; }
        }
        /// <summary>
        /// Leaves the name, value, id and placeholder id null until CreateFromXml, the other
        /// constructor or Clone sets them.
        /// </summary>
        public DynamicFieldFlowDescriptor()
        {
        }
        public DynamicFieldFlowDescriptor(string name, MVValueSequence seq)
        {
            this.m_flowDescriptorName = name;
            this.m_flowDescriptorValue = seq;
        }
        /// <summary>
        /// The id list is copied into a new List, so edits through the clone's
        /// FieldsForCurrentValue do not reach the original. The value sequence is shared.
        /// </summary>
        public object Clone()
        {
            DynamicFieldFlowDescriptor fInf = new DynamicFieldFlowDescriptor();
            fInf.m_flowDescriptorMultiValueId = this.m_flowDescriptorMultiValueId;
            fInf.m_flowDescriptorValue = this.m_flowDescriptorValue;
            fInf.m_flowDescriptorName = this.m_flowDescriptorName;
            fInf.m_fieldsForCurrentValue = new List<string>(this.m_fieldsForCurrentValue);
            fInf.m_id = this.m_id;
            return fInf;
        }
        /// <summary>
        /// The displayName and id attributes are optional and stay null when missing. The
        /// placeholder is found with FindChild before the child loop. In that loop the last
        /// "multiValue" wins, and "displayInCurrentValue" ids are appended in document order.
        /// </summary>
        public static DynamicFieldFlowDescriptor CreateFromXml(IxXmlNode metaDataNode)
        {
            DynamicFieldFlowDescriptor descriptor = new DynamicFieldFlowDescriptor();
            string displayName = metaDataNode.GetAttributeOrNull("displayName");
            if(displayName != null)
            {
                descriptor.m_flowDescriptorName = displayName;
            }
            string id = metaDataNode.GetAttributeOrNull("id");
            if(id != null)
            {
                descriptor.m_id = id;
            }
            string flowDescriptorMultiValueId = null;
            IxXmlNode placeholderNode = metaDataNode.FindChild("multiValuePlaceHolder");
            if(placeholderNode != null)
            {
                flowDescriptorMultiValueId = placeholderNode.GetAttributeOrNull("id");
            }
            descriptor.m_flowDescriptorMultiValueId = flowDescriptorMultiValueId;
            foreach(IxXmlNode child in metaDataNode.ChildrenSafe)
            {
                switch(child.NodeName)
                {
                    case "multiValue":
                        {
                            MVXmlReader reader = new IxXmlMVReader(child);
                            MVValueSequence seq = MVXml.ParseMultiValue(reader);
                            descriptor.m_flowDescriptorValue = seq;
                        }
                        break;
                    case "displayInCurrentValue":
                        {
                            string dynamicFieldId = child.GetAttribute("dynamicFieldId");
                            descriptor.m_fieldsForCurrentValue.Add(dynamicFieldId);
                        } break;
                }
            }
            return descriptor;
        }
        /// <summary>
        /// Name, id and placeholder are written only when non-null, so a round trip keeps missing
        /// ones missing. The sequence also needs kIncludeMultiValues.
        /// </summary>
        public IxXmlNode CreateXml(eSerializationOptions options)
        {
            IxXmlNode doc = new IxXmlNode(null);
            doc.BuildTree = true;
            doc.NodeName = "metaData";
            doc.SetAttribute("type", "flowDescriptor");
            if(this.m_flowDescriptorName != null)
            {
                doc.SetAttribute("displayName", this.m_flowDescriptorName);
            }
            if(this.m_id != null)
            {
                doc.SetAttribute("id", this.m_id);
            }
            if(this.m_flowDescriptorValue != null && 
                (options & eSerializationOptions.kIncludeMultiValues) != 0)
            {
                IxXmlMVWriter writer = new IxXmlMVWriter();
                MVXml.GenerateXml(writer, this.m_flowDescriptorValue);
                IxXmlNode multiValueNode = writer.GetResult();
                doc.AddChildInBack(multiValueNode);
            }
            if(this.m_flowDescriptorMultiValueId != null)
            {
                IxXmlNode placeholderNode = new IxXmlNode(doc);
                placeholderNode.NodeName = "multiValuePlaceHolder";
                placeholderNode.SetAttribute("id", this.m_flowDescriptorMultiValueId);
            }
            // Each id becomes its own "displayInCurrentValue" child, the form CreateFromXml reads
            // back.
            if(m_fieldsForCurrentValue != null)
            {
                foreach(string fieldId in m_fieldsForCurrentValue)
                {
                    IxXmlNode fieldNode = new IxXmlNode(doc);
                    fieldNode.NodeName = "displayInCurrentValue";
                    fieldNode.SetAttribute("dynamicFieldId", fieldId);
                }
            }
            return doc;
        }
    }
    /// <summary>
    /// The three attributes are read with GetAttribute and written back unchanged. Clone copies the
    /// three string references.
    /// </summary>
    public class DynamicFieldsProviderInfo : ICloneable
    {
        public string DisplayName;
        public string ProviderId;
        public string KillBitId;
        public DynamicFieldsProviderInfo()
        {
        }
        public static DynamicFieldsProviderInfo CreateFromXml(IxXmlNode metaDataNode)
        {
            DynamicFieldsProviderInfo p = new DynamicFieldsProviderInfo();
            p.DisplayName = metaDataNode.GetAttribute("displayName");
            p.ProviderId = metaDataNode.GetAttribute("providerId");
            p.KillBitId = metaDataNode.GetAttribute("killBitId");
            return p;
        }
        public IxXmlNode CreateXml(eSerializationOptions options)
        {
            IxXmlNode doc = new IxXmlNode(null);
            doc.NodeName = "metaData";
            doc.SetAttribute("type", "dynamicFieldsProviderInfo");
            doc.SetAttribute("displayName", this.DisplayName);
            doc.SetAttribute("providerId", this.ProviderId);
            doc.SetAttribute("killBitId", this.KillBitId);
            return doc;
        }
        public object Clone()
        {
            DynamicFieldsProviderInfo p = new DynamicFieldsProviderInfo();
            p.DisplayName = this.DisplayName;
            p.ProviderId = this.ProviderId;
            p.KillBitId = this.KillBitId;
            return p;
        }
    }
}
