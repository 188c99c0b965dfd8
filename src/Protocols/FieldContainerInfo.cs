/*
 * Template description of a field that holds subfields, parsed from a fieldHolder element.
 * ParseChildren turns each child element into a FieldBaseInfo through Create, giving it its
 * position as index. It keeps the results both as an ordered read-only list and in a map by name
 * for GetFieldInfo. The static Parse picks the choice or the struct subclass from the subfields
 * attribute.
 */
using System.Collections;
using System.Collections.Generic;
using System.Xml;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public abstract class FieldContainerInfo : FieldBaseInfo
    {
#region Fields
		private IList<FieldBaseInfo> m_subfields = new List<FieldBaseInfo>();
		/// <summary>
		/// Keyed by field Name; with duplicate names the list holds both entries and the map keeps
		/// the last.
		/// </summary>
		private Hashtable m_fieldsMap = new Hashtable();
#endregion
        
        protected FieldContainerInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
            : base(index, protocol, parent)
        {
        }
        
        public IList<FieldBaseInfo> Fields
        {
            get { return m_subfields; }
        }

        /// <summary>
        /// Returns null for names that are not present.
        /// </summary>
        public FieldBaseInfo GetFieldInfo(string name)
        {
			return m_fieldsMap[name] as FieldBaseInfo;
        }
        
        private void AddFieldInfo(List<FieldBaseInfo> list, FieldBaseInfo info)
		{
	    	list.Add(info);
	    	m_fieldsMap[info.Name] = info;
		}
		
        protected void Parse(XmlElement field)
        {
            base.Parse(field);
            ParseChildren(field.ChildNodes);
        }

	    internal void ParseChildren(IEnumerable children)
	    {
			List<FieldBaseInfo> list = new List<FieldBaseInfo>();
			
			foreach (XmlNode node in children)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
				    var element = (XmlElement)node;
				    // Index is list.Count, so elements that Create skips do not use up an index:
				    // with children field, unknown element, field, the two fields get indices 0
				    // and 1.
				    FieldBaseInfo info = Create(list.Count, Protocol, this, element);
					if (info != null)
					{
						list.Add(info);
						m_fieldsMap[info.Name] = info;
					}
				}
			}

			// After parsing, Fields can no longer be modified.
			m_subfields = list.AsReadOnly();
	    }

	    /// <summary>
	    /// Throws ParsingException for any element other than fieldHolder.
	    /// </summary>
	    internal static FieldContainerInfo Parse(int index, ProtocolType type, FieldContainerInfo parent, XmlElement field)
	    {
			if (field.Name != "fieldHolder") 
			    throw new ParsingException("Node must be \"fieldHolder\"");
			
			FieldContainerInfo info;

	    	if (field.GetAttribute("subfields") == "select")
	    		info = FieldChoiceInfo.Parse(index, type, parent, field);
	    	else
	    		info = FieldStructInfo.Parse(index, type, parent, field);
			return info;
	    }
    }
}
