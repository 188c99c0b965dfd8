/*
 * Builds a field-structure description from one XML element, keeping every attribute of the
 * element and naming the structure after the element's own tag. The constructor is private, so
 * instances come only from the static Parse, which constructs one and then fills it.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using DortaVo.Shared;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class AtmL2HeaderInfo : FieldStructInfo
    {
        private Dictionary<string, string> m_attributes = new Dictionary<string, string>();

        private AtmL2HeaderInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
            : base(index, protocol, parent)
        {
        }

        public Dictionary<string, string> Attributes
        {
            // A new copy is made on every get, so callers can change it without touching this
            // object's attributes.
            get { return new Dictionary<string, string>(m_attributes); }
        }

        private void Parse(XmlElement field)
        {
            base.Parse(field);

            foreach (XmlNode attr in field.Attributes)
                m_attributes[TmpGUILib.IxXmlNode.Intern(attr.Name)] = TmpGUILib.IxXmlNode.Intern(attr.Value);
            // Assigned after base.Parse, so the tag name is what both names end up holding.
            m_name = m_dispName = TmpGUILib.IxXmlNode.Intern(field.Name);
            // For a tag AtmL2Header this gives atmL2Header: the first letter is lower-cased and
            // the rest is kept.
            m_tclName = TmpGUILib.IxXmlNode.Intern(char.ToLower(m_name[0]) + m_name.Substring(1));
        }

        internal static AtmL2HeaderInfo Parse(int index, ProtocolType type, FieldContainerInfo parent, XmlElement field)
        {
            AtmL2HeaderInfo ret = new AtmL2HeaderInfo(index, type, parent);
            ret.Parse(field);
            return ret;
        }
    }
}
