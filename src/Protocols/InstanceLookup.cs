/*
 * Models a lookup field that reports zero length and zero offset, and carries a lookup name read
 * from and written to its XML node. Copy and both Save overloads extend the base field behaviour
 * with that name. The XML save also swaps the base "value" child for a multi-value node generated
 * from Value. InstanceLookupInfo only adds a stored multi-value length to a plain field
 * definition.
 */
using System.IO;

using MultiValue;
using TmpGUILib;

using DortaVo.Shared;

using Ixlevik.RpFramework.Customization;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class InstanceLookup : Field
    {
        /// <summary>
        /// Returns 16 unless the first child is a multiValue node with a numeric length attribute.
        /// For example, length="32" gives 32, while a missing or non-numeric attribute falls back
        /// to 16.
        /// </summary>
        public static int GetMvLength(IxXmlNode lookupNode)
        {
            if (lookupNode.FirstChild == null || lookupNode.FirstChild.NodeName != "multiValue")
                return 16;
            string lengthAttr = lookupNode.FirstChild.GetAttribute("length");
            int length = 16;
            if (!int.TryParse(lengthAttr, out length))
                length = 16;
            return length;
        }


        /// <summary>
        /// Reports zero bits for this field.
        /// </summary>
        public override int Length { get { return 0; } }

        internal override string XmlTagName { get { return "lookup"; } }

        public InstanceLookup(FieldInfo type, ProtocolPacket protocol, FieldBase parent)
            : base(type, protocol, parent)
        {
        }

        public override int OffsetFromRoot
        {
            get { return 0; }
        }

        private string m_lookupName;

        public string LookupName { get { return m_lookupName; } }

        public override void Copy(FieldBase other)
        {
            using (new WriterLock(this.SyncRoot))
            {
                base.Copy(other);
                // A hard cast, so copying from any other field type throws InvalidCastException.
                InstanceLookup il = (InstanceLookup)other;
                m_lookupName = il.LookupName;
            }
        }

        internal override void _Load(IxXmlNode root, eSerializationOptions options)
        {
            base._Load(root, options);

            m_lookupName = root.GetAttribute("lookupName");
        }

        public override void Save(BinaryWriter writer, eSerializationOptions options)
        {
            base.Save(writer, options);
            // The name is written only when it is set, so a reader must know whether a name
            // follows.
            if (this.LookupName != null)
                writer.Write(m_lookupName);
        }

        public override IxXmlNode Save(eSerializationOptions options)
        {
            IxXmlNode root = base.Save(options);
            root.SetAttribute("lookupName", this.LookupName);
            // When the base node has a "value" child, it is replaced by XML generated from Value,
            // which is appended as the last child.
            IxXmlNode mvNode = root.FindChild("value");
            if (mvNode != null)
            {
                IxXmlMVWriter xmlWriter = new IxXmlMVWriter();
                MVXml.GenerateXml(xmlWriter, this.Value);
                IxXmlNode valueNode = xmlWriter.GetResult();
                root.AddChildInBack(valueNode);
                root.RemoveChild(mvNode);
            }

            return root;
        }
    }

    /// <summary>
    /// Represents an instance lookup. Instance lookups are used to identify what is the next protocol stacked on top
    /// of the packet (e.g. ethertype for Ethernet).
    /// </summary>
    /// InstanceLookupInfo should not be initialized from now outside of this file
    internal class InstanceLookupInfo : FieldInfo
    {
        /// <summary>
        /// Keeps the multi-value length passed in, such as the one computed by GetMvLength.
        /// </summary>
        public InstanceLookupInfo(int index, ProtocolType protType, FieldContainerInfo info, int mvLength) :
            base(index, protType, info)
        {
            m_mvLength = mvLength;
        }
    }
}
