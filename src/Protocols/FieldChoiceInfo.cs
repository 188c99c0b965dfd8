/*
 * Template description of a choice field whose alternatives are the container's subfields, with a
 * default alternative picked at parse time.
 */
using System.Xml;

namespace DortaVo.Traffic.Middleware.Protocols
{
	public sealed class FieldChoiceInfo : FieldContainerInfo
	{		
        private FieldBaseInfo m_default;

        public FieldBaseInfo Default
        { get { return m_default; } }

        /// <summary>
        /// Reports the default alternative's length, or 0 when there is no default.
        /// </summary>
        public override int GetFieldLength()
        {
            if (Default != null)
                return Default.GetFieldLength();
            return 0;
        }

        private FieldChoiceInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
            : base(index, protocol, parent)
        {
        }

	    /// <summary>
	    /// defaultSelect names the default by field name. When it matches no alternative the first
	    /// one is used, and with no alternatives Default stays null.
	    /// </summary>
	    new private void Parse(XmlElement field)
	    {
			base.Parse(field);
			
			string defValue = field.GetAttribute("defaultSelect");
			m_default = GetFieldInfo(defValue);
			
			if (m_default == null && Fields.Count > 0) 
				m_default = Fields[0];
	    }
        
        internal static FieldChoiceInfo Parse(int index, ProtocolType type, FieldContainerInfo parent, XmlElement field)
        {
            FieldChoiceInfo info = new FieldChoiceInfo(index, type, parent);
            info.Parse(field);
            return info;
        }
    }
}
