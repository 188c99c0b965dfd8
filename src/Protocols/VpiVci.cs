/*
 * A field whose XML tag is "vpi" or "vci", chosen by its info type's IsVpi flag, and which
 * serialises itself into an XML node while holding a reader lock on SyncRoot.
 */
using System;
using System.Xml;
using TmpGUILib;
using MultiValue;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class VpiVci : Field
    {
        public VpiVci(VpiVciInfo type, ProtocolPacket protocol, FieldBase parent)
            : base(type, protocol, parent)
        {
        }

        internal override string XmlTagName
        {
            get
            {
                return this.Type.IsVpi ? "vpi" : "vci";
            }
        }

        public VpiVciInfo Type
        {
            get
            {
                return base.Type as VpiVciInfo;
            }
        }
        /// <summary>
        /// The readonly and tracked attributes are written only when true, so their absence means
        /// false. The multi-value child needs kIncludeMultiValues and a set multi-value. The
        /// encapsulation reference needs kIncludeEncapsulationContainerRefs and a set multi-value.
        /// For example, options holding only the second flag give a refId child but no multi-value
        /// XML.
        /// </summary>
        public override IxXmlNode Save(eSerializationOptions options)
        {
            using (DortaVo.Shared.ReaderLock read = new DortaVo.Shared.ReaderLock(SyncRoot))
            {
                IxXmlNode result = IxXmlNode.Create(this.XmlTagName);
                if (ReadOnly)
                {
                    result.SetAttribute("readonly", "true");
                }
                result.SetAttribute("nodeId", XmlConvert.ToString(Id));
                result.SetAttribute("prefUserInput", PreferredUserInputType.ToString());
                if (TrackingEnabled)
                {
                    result.SetAttribute("tracked", "true");
                }

                if ((options & eSerializationOptions.kIncludeMultiValues) != 0 && MultiValueSet)
                {
                    IxXmlMVWriter mvXmlWriter = new IxXmlMVWriter();
                    MVXml.GenerateXml(mvXmlWriter, Value);
                    IxXmlNode mvResult = mvXmlWriter.GetResult();
                    result.AddChildInBack(mvResult);
                }

                // The placeholder is written whenever a multi-value id exists, regardless of
                // options.
                if (MultiValueId != String.Empty)
                {
                    IxXmlNode mvIdNode = IxXmlNode.Create("multiValuePlaceHolder");
                    mvIdNode.SetAttribute("id", MultiValueId);
                    result.AddChildInBack(mvIdNode);
                }
                
                if ((options & eSerializationOptions.kIncludeEncapsulationContainerRefs) != 0 && MultiValueSet)
                {
                    IxXmlNode encapContRefNode = IxXmlNode.Create("EncapsulationContainerRef");
                    // The reference points at this field's own Id, the same value written as
                    // nodeId.
                    encapContRefNode.SetAttribute("refId", XmlConvert.ToString(Id));
                    result.AddChildInBack(encapContRefNode);
                }
                return result;
            }
        }
    }
}
