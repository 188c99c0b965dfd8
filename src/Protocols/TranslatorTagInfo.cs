/*
 * Describes a translator tag read from a template element: its attributes, whether it is
 * displayed, its trafficParse text and, when it has no child fields, its inner XML kept as a tree.
 * The static Parse constructs an instance and fills it, while the public constructor gives an
 * unparsed one at index 0 with no parent. The getters hand out copies of the attributes and the
 * inner XML, so each TranslatorTag gets its own.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using TmpGUILib;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class TranslatorTagInfo : FieldStructInfo
    {
        private TmpGUILib.IxXmlNode m_innerXml = null;
        private Dictionary<string, string> m_attributes = new Dictionary<string, string>();
        private Boolean m_display = true;
        private String m_trafficParse = String.Empty;

        private TranslatorTagInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
            : base(index, protocol, parent)
        {
        }

        public TranslatorTagInfo(ProtocolType protocol)
            : base(0, protocol, null)
        {
        }

        public bool Display
        {
            get { return m_display; }
        }

        public TmpGUILib.IxXmlNode InnerXml
        {
            get
            {
                if (m_innerXml == null)
                    return null;
                return m_innerXml.Clone();
            }
        }

        public Dictionary<string, string> Attributes
        {
            get { return new Dictionary<string, string>(m_attributes); }
        }

        public String TrafficParse
        {
            get { return m_trafficParse; }
        }

        private void Parse(XmlElement field)
        {
            base.Parse(field);

            foreach (XmlNode attr in field.Attributes)
                m_attributes[TmpGUILib.IxXmlNode.Intern(attr.Name)] = TmpGUILib.IxXmlNode.Intern(attr.Value);
            // The tag is displayed unless the display attribute is exactly invisible. A missing
            // attribute reads as an empty string, so it stays visible.
            m_display = (field.GetAttribute(XmlConstants.AttrDisplay) != XmlConstants.ValInvisible);
            // An absent attribute leaves this as the empty string, the same as the field's initial
            // value.
            m_trafficParse = field.GetAttribute(XmlConstants.AttrTrafficParse);

            if (Fields.Count == 0)
                m_innerXml = TmpGUILib.IxXmlReader.CreateTreeFromString(field.InnerXml);
        }

        internal static TranslatorTagInfo Parse(int index, ProtocolType type, FieldContainerInfo parent, XmlElement field)
        {
            TranslatorTagInfo ret = new TranslatorTagInfo(index, type, parent);
            ret.Parse(field);
            return ret;
        }    
    }
}
