/*
 * Holds the description shared by every kind of protocol field read from a template XML element:
 * names, flags, the field's position among its siblings and its parent container. Subclasses call
 * Parse to fill the common attributes. The static Create picks the subclass from the element name
 * and returns null for names it does not know, matching the list in IsFieldBaseNode. Id and TCLId
 * are built lazily by walking the Parent chain up to the root, prefixing the protocol name, and
 * are then cached.
 */
using System;
using System.Xml;
using System.Text;
using TmpGUILib;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public abstract class FieldBaseInfo
    {
	    /// <summary>
	    /// Name fields start empty and stay so until Parse runs. XmlElement.GetAttribute returns an
	    /// empty string for a missing attribute, so a field without these attributes keeps empty
	    /// names.
	    /// </summary>
	    protected string m_name = String.Empty;
		protected string m_tagName = String.Empty;
		protected string m_dispName = String.Empty;
		protected string m_tclName = String.Empty;
	    private bool m_optional;
	    private bool m_griddable;
	    private bool m_qos;
        private string m_optionalDefault = String.Empty;
        private ProtocolType m_protocol;
	    private FieldContainerInfo m_parent;
	    
	    private int m_index;
	    private string m_id = String.Empty;
	    private string m_tclId = String.Empty;
	    private bool m_recurse;
	    private bool m_definedInTemplate;
	    private bool m_onlySingleValueAllowed;
        private bool m_extendedEncapsKey;
        /// <summary>
        /// True unless the template sets showInPktEditor to exactly "false"; the other boolean
        /// flags default to false and need an explicit value.
        /// </summary>
        private bool m_showInPktEditor = true;
		
	    /// <summary>
	    /// Index is the field's position among the parsed siblings of its container; FieldInfo uses
	    /// it to find the preceding sibling.
	    /// </summary>
	    protected FieldBaseInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
	    {
			m_index		= index;
			m_protocol	= protocol;	
			m_parent	= parent;
	    }

	    public abstract int GetFieldLength();
		
	    public int Index
	    {
			get { return m_index; }
	    }

		/// <summary>
		///  XML tag "name".
		/// </summary>
	    public string Name
	    {
			get { return m_name; }
	    }
	    public string DisplayName
	    {
			get { return m_dispName; }
	    }
	    public string TCLName
	    {
            get { return m_tclName; }
	    }
	    public string TagName
	    {
			get { return m_tagName; }
	    }
		/// <summary>
		///  Attribute "optionalFlag" set to "1".
		/// </summary>
	    public bool Optional
	    {
			get { return m_optional; }
	    }
	    public bool ExtendedEncapsKey { get { return m_extendedEncapsKey; } }
	    public bool Griddable
	    {
			get { return m_griddable; }
	    }
        public bool DefinedInTemplate { get { return m_definedInTemplate; } }
	    public bool ShowInPktEditor { get { return m_showInPktEditor; } }
		public bool OnlySingleValueAllowed
		{
			get { return m_onlySingleValueAllowed; }
		}
		
		/// <summary>
		///  XML tag "recurse" is part of this field tag.
		/// </summary>
	    public bool Recurse
	    {
			get { return m_recurse; }
	    }
		/// <summary>
		///  Attribute "qos" set to "true".
		/// </summary>
	    public bool Qos
	    {
			get { return m_qos; }
	    }
	    /// <summary>
	    /// Prefixes each ancestor's Name followed by a dot, from this field up to the root
	    /// container, then the protocol name. For protocol "eth", parent "hdr" and field "src" the
	    /// builder goes "src", ".src", "hdr.src", ".hdr.src", "eth.hdr.src". The result always
	    /// holds at least one dot, so the empty check computes it only once, and later changes to
	    /// Parent do not alter the cached value.
	    /// </summary>
	    public string Id
	    {
			get 
			{
				if (m_id == String.Empty)
				{
					FieldBaseInfo fbase = this;
					StringBuilder builder = new StringBuilder();
					
					while (fbase != null)
					{
						builder.Insert(0, fbase.Name);
						builder.Insert(0, '.');
						fbase = fbase.Parent;
					}

					builder.Insert(0, m_protocol.Name);
					m_id = builder.ToString();
				}
				
				return m_id;
			}
	    }
	    /// <summary>
	    /// Same walk as Id but with TCLName values and the protocol's TCLName, cached separately.
	    /// </summary>
	    public string TCLId
	    {
			get 
			{
				if (m_tclId == String.Empty)
				{	
					FieldBaseInfo fbase = this;
					StringBuilder builder = new StringBuilder();
					
					while (fbase != null)
					{
						builder.Insert(0, fbase.TCLName);
						builder.Insert(0, '.');
						fbase = fbase.Parent;
					}

					builder.Insert(0, m_protocol.TCLName);
					m_tclId = builder.ToString();
				}

				return m_tclId;
			}
	    }

	    public ProtocolType Protocol
	    {
			get { return m_protocol; }
	    }
		/// <summary>
		/// Parent of this field.  Can be a FieldContainer (struct or a choice)
		/// </summary>
		public FieldContainerInfo Parent 
		{
			get { return m_parent; }
			internal set { m_parent = value; }
		}

	    /// <summary>
	    /// Fills the common attributes and marks the field as defined in the template; subclasses
	    /// hide this with their own Parse and call it first.
	    /// </summary>
	    protected void Parse(XmlElement field)
	    {
			m_definedInTemplate = true;
			m_name				= IxXmlNode.Intern(field.GetAttribute("name"));
			m_dispName			= IxXmlNode.Intern(field.GetAttribute("displayName"));
			m_tclName			= IxXmlNode.Intern(field.GetAttribute("tclName"));
			m_tagName			= IxXmlNode.Intern(field.GetAttribute("tagName"));
			// optionalFlag and encapsulationIdentifier count only when exactly "1", the other
			// flags only when exactly "true".
			m_optional			= IxXmlNode.Intern(field.GetAttribute("optionalFlag")) == "1";
		    m_optionalDefault	= IxXmlNode.Intern(field.GetAttribute("optionalDefault")); 
			m_griddable			= field.GetAttribute("griddable") == "true";
			m_qos				= field.GetAttribute("qos") == "true";
		    m_showInPktEditor	= field.GetAttribute("showInPktEditor") != "false";
			m_onlySingleValueAllowed = field.GetAttribute("onlySingleValueAllowed") == "true";
		    m_extendedEncapsKey = IxXmlNode.Intern(field.GetAttribute("encapsulationIdentifier")) == "1";
			
			// Only a direct child element named recurse sets the flag, and the scan stops at the
			// first one.
			if ( field.ChildNodes.Count > 0 )
			{
				foreach (XmlNode node in field.ChildNodes)
				{
				    var childNode = node as XmlElement;
				    if (childNode != null && childNode.Name == "recurse")
					{
						m_recurse = true;
						break;
					}
				}
			}
			
			// Runs last so that an absent displayName falls back to the parsed name, which
			// ToString then shows.
			if (m_dispName.Length == 0)
			    m_dispName = m_name;
	    }

		public override string ToString()
		{
			return m_dispName;
		}

	    /// <summary>
	    /// Names the same elements Create handles, so callers can test an element before creating a
	    /// field from it.
	    /// </summary>
	    internal static bool IsFieldBaseNode( string name )
	    {
			return name == "fieldHolder" || 
				   name == "field" || 
			       name == "translatorTag" || 
			       name == "AtmL2Header" ||
			       name == "vpi" ||
			       name == "vci";
	    }
	    /// <summary>
	    /// Dispatches on the element name; fieldHolder goes to FieldContainerInfo.Parse, which
	    /// further chooses a choice or a struct. Unknown names yield null, which ParseChildren
	    /// skips.
	    /// </summary>
	    internal static FieldBaseInfo Create(int index, ProtocolType protocol, FieldContainerInfo parent, XmlElement childElement)
	    {
			FieldBaseInfo field = null;
			
			if (childElement.Name == "fieldHolder")
			{
				field = FieldContainerInfo.Parse(index, protocol, parent, childElement);
			}
			else if (childElement.Name == "field")
			{
				field = FieldInfo.Parse(index, protocol, parent, childElement);
			}
			else if (childElement.Name == "translatorTag")
			{
				field = TranslatorTagInfo.Parse(index, protocol, parent, childElement);
			}
			else if (childElement.Name == "AtmL2Header")
			{
				field = AtmL2HeaderInfo.Parse(index, protocol, parent, childElement);
			}
			else if (childElement.Name == "vpi" || childElement.Name == "vci")
			{
				field = VpiVciInfo.Parse(index, protocol, parent, childElement);
			}
			
			return field;
	    }
    }
}
