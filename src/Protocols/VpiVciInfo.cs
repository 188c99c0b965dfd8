/*
 * Describes a vpi or vci field from its XML element. The element's tag decides which of the two it
 * is and supplies its names. Format, length, multi-value length and default value are then set to
 * fixed values whatever the element holds.
 */
using System;
using System.Xml;
using DortaVo.Shared;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class VpiVciInfo : FieldInfo
    {
        private Boolean m_vpi = false;

        private VpiVciInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
            : base(index, protocol, parent)
        {
        }

        public bool IsVpi
        {
            get { return m_vpi; }
        }

        private void Parse(XmlElement field)
        {
            base.Parse(field);
            m_vpi = (field.Name == "vpi");

            m_name = TmpGUILib.IxXmlNode.Intern(field.Name);
            // For the tag vci the display name becomes Vci and the tclName vci: the first letter
            // is upper-cased for display and lower-cased for tclName.
            m_dispName = TmpGUILib.IxXmlNode.Intern(m_name.Substring(0, 1).ToUpper() + m_name.Substring(1, m_name.Length - 1));
            m_tclName = TmpGUILib.IxXmlNode.Intern(char.ToLower(m_name[0]) + m_name.Substring(1));
            m_format = eFieldFormat.kInteger;
            m_length = 0;
            m_mvLength = 16;
            m_defValue = "0x0";
        }

        internal static VpiVciInfo Parse(int index, ProtocolType type, FieldContainerInfo parent, XmlElement field)
        {
            VpiVciInfo ret = new VpiVciInfo(index, type, parent);
            ret.Parse(field);
            return ret;
        }
    }
}
