/*
 * Template description of a single leaf field: its display format, bit lengths, default value,
 * enum names, legal and prohibited value ranges and an optional value function, all read from a
 * field element. Parse fills these after the base attributes and then works out whether the field
 * is the most significant part of a QoS field. GetMVValue and GetMVValueSequence turn strings such
 * as defaults into MultiValue values using the field's format and length, and the default sequence
 * is cached once built. ParseUInt and ParseInt are the lenient number readers used throughout,
 * yielding 0 for anything they cannot read.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using MultiValue;
using TmpGUILib;

using DortaVo.Shared;
using Ixlevik.RpFramework.Logging;

namespace DortaVo.Traffic.Middleware.Protocols
{
	public class FieldInfo : FieldBaseInfo
	{
		public enum eFieldFormat { kInteger=0, kHex, kEnum, kIPv4, kIPv6, kMac, kFCID};

	    protected eFieldFormat m_format;
	    protected int m_length;
	    protected int m_wordSize;
	    protected int m_mvLength;
	    protected bool m_varLength;
	    protected int m_varLengthAdjust;
	    protected uint m_uintDefValue;
        protected MVValueSequence m_mvDefValue;
	    protected int m_pad_Length;
	    protected bool m_readonly;
	    protected bool m_configurable = true;
	    protected bool m_trackable;
	    protected bool m_rateVariable;
	    protected bool m_msbPartOfQos; // contains field with qos selecting this field

        protected string m_defValue = string.Empty;
        protected string m_value = string.Empty;
	    private List<EnumPair> m_enum = new List<EnumPair>();
	    private List<ValidationRange> m_legalValues = new List<ValidationRange>();
	    private List<ValidationRange> m_prohibitedValues = new List<ValidationRange>();

	    protected FieldInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
            : base(index, protocol, parent)
	    {
	    }

	    public bool MSBPartOfQos
	    {
			get { return m_msbPartOfQos; }
	    }
	    public eFieldFormat Format { get { return m_format; } }
	    /// <summary>
	    /// Enum maps to numeric, so enum values are stored and parsed as plain numbers.
	    /// </summary>
	    public MVValueFormat MVFormat
	    {
			get
			{
				switch(Format)
				{
				case eFieldFormat.kInteger:
					return MVValueFormat.eNumeric;
					
				case eFieldFormat.kHex:
					return MVValueFormat.eHex;
					
				case eFieldFormat.kEnum:
					return MVValueFormat.eNumeric;
				    
				case eFieldFormat.kIPv4:
					return MVValueFormat.eIpV4InDot4;
					
				case eFieldFormat.kIPv6:
					return MVValueFormat.eIpV6;
					
				case eFieldFormat.kMac:
					return MVValueFormat.eMac;

				case eFieldFormat.kFCID:
					return MVValueFormat.eFcID;							
					
				default:
					return MVValueFormat.eNumeric;
				}
			}
	    }
	    public int Length { get { return m_length; } }
	    /// <summary>
	    /// A positive dataLength wins over length, a negative one gives 0, and zero falls back to
	    /// Length; for example, length 16 with no dataLength yields 16.
	    /// </summary>
	    public int MVLength
	    {
			get
			{
				if (m_mvLength != 0)
				{
					if (m_mvLength < 0) 
                        return 0;
					return m_mvLength;
				}
			
				return Length;
			}
		}

	    public string DefaultValue { get { return m_defValue; } }
	    public uint UIntDefaultValue { get { return m_uintDefValue; } }
	    public MVValue MVDefaultValue { get { return MVSequenceDefaultValue.GetValue(0); } }
	    public MVValueSequence MVSequenceDefaultValue 
        { 
	    	get 
            {
            	if (m_mvDefValue == null)
            	{
            		m_mvDefValue = GetMVValueSequence(DefaultValue);
            		
            		if (m_mvDefValue == null)
            		{
            			m_mvDefValue = GetMVValueSequence(GetNullDefault());
            		}
            	}
                return m_mvDefValue;
			}
		}
		/// <summary>
		/// Same fallback as MVSequenceDefaultValue, but for a length the caller chooses, and
		/// rebuilt on each call.
		/// </summary>
		public MVValueSequence GetDefaultValue(int length)
		{
			MVValueSequence val = GetMVValueSequence(DefaultValue, length);
            if (val == null)
			{
				val = GetMVValueSequence(GetNullDefault(), length);
			}
            return val;
		}

	    public bool ReadOnly { get { return m_readonly; } }
	    /// <summary>
	    /// True only when the previous sibling in a struct is a FieldInfo; the attribute on the
	    /// first field, or on a field inside a choice, gives false.
	    /// </summary>
	    public bool VariableLength
	    {
	    	get
	    	{
				return m_varLength && 
					   Index > 0 && 
					   Parent is FieldStructInfo && 
					   (Parent as FieldStructInfo).Fields[Index-1] is FieldInfo;
			}
	    }
		public int VariableLengthAdjust { get { return m_varLengthAdjust; } }
	    public bool Trackable { get { return m_trackable; } }
	    public bool RateVariable { get { return m_rateVariable; } }
	    public int WordSize { get { return m_wordSize; } }
	    /// <summary>
	    /// A QoS field is always configurable, whatever the configurable attribute says.
	    /// </summary>
	    public bool Configurable
	    {
	    	get
	    	{
	    		if (Qos) return true;
	    		return m_configurable;
	    	}
	    }
	    /// <summary>
	    /// Returns a copy, so callers cannot change the parsed list.
	    /// </summary>
	    public EnumPair[] EnumValues { get { return m_enum.ToArray(); } }
	    /// <summary>
	    /// Linear search that returns the first match, or null when none matches.
	    /// </summary>
	    public EnumPair GetEnumByValue(uint value)
		{
			foreach (EnumPair pair in m_enum)
			{
			    if (pair.Value == value) return pair;
			}

			return null;
	    }
	    public EnumPair GetEnumByName(string name)
		{
			foreach (EnumPair pair in m_enum)
			{
				if (pair.Name == name) return pair;
			}

			return null;
	    }
	    public bool HasEnum { get { return m_enum.Count != 0; } }

	    public ValidationRange[] LegalValues { get { return m_legalValues.ToArray(); } }
	    public ValidationRange[] ProhibitedValues { get { return m_prohibitedValues.ToArray(); } }

        private Function m_function;
	    public bool HasFunction
	    {
	    	get
	    	{
				return m_function != null;
			}
	    }
	    public Function Function
	    {
	    	get
	    	{
	    		return m_function;
	    	}
	    }
	    
	    public IxXmlNode GetFunctionNode()
	    {
			if (m_function != null)
			    return m_function.GetFunctionNode();
			
			return null;
	    }
	    
	    public MVValueSequence GetFunctionValue(Field field)
	    {
			if (m_function != null)
			    return m_function.GetValue(field);
			return null;
	    }
    
		/// <summary>
		/// Trims the string; for numeric or hex formats a 0x or 0X prefix is stripped and parsing
		/// switches to hex, with "0x" alone becoming "0". A length of 0 or less becomes 32 bits. So
		/// "0x1F" with length 8 parses "1F" as hex in 8 bits.
		/// </summary>
		public MVValue GetMVValue(string val, int length)
		{
			string trimmedValue = val.Trim();
			
			MVValueFormat format = MVFormat;
			
			if (format == MVValueFormat.eNumeric || format == MVValueFormat.eHex)
			{
				if (trimmedValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				{
					trimmedValue = trimmedValue.Substring(2);
					if (trimmedValue.Length == 0) trimmedValue = "0";
					format = MVValueFormat.eHex;
				}
				else if (Format == eFieldFormat.kEnum)
				{
					format = MVValueFormat.eNumeric;
				}
			}
			
			if (length <= 0)
			    length = 32;

            try
            {
                return MVValueParse.ParseValue(trimmedValue, format, length);
            }
            catch (System.FormatException e)
            {
                // A bad string does not propagate: the user sees a message box, the error is
                // logged, and a zero value of the requested length is returned.
                string msg = string.Format("Value '{0}' is invalid format for field '{1}'." +
                                "\nField Id:'{2}'." +
                                "\n\nDefault value of 0 will be used", val, DisplayName, Id);
                System.Windows.Forms.MessageBox.Show(AppInfoHelper.Instance.MainWin, msg,
                                "DortaVo - Parse Error", System.Windows.Forms.MessageBoxButtons.OK,
                                System.Windows.Forms.MessageBoxIcon.Error);
                Log.Error(new System.Exception(msg, e));
                return CommonTools.MultiValueUtil.NewValue(0, length);
            }
		}
		/// <summary>
		/// An empty string gives null, which callers treat as no value. Otherwise the single parsed
		/// value is wrapped in an MVArray whose config uses MVFormat and the given length, even
		/// when the value itself was read as hex.
		/// </summary>
		public MVValueSequence GetMVValueSequence(string val, int length)
		{
			if (val.Length == 0)
				return null;
				
			MVConfig cfg = new MVConfig(MVFormat, length);
			MVValue value = GetMVValue(val, length);
			
			if (value == null)
				return null;
			
			MVArray array = new MVArray(value, "", cfg);

			return array;
		}
		/// <summary>
		/// These overloads use MVLength, so they follow the dataLength override.
		/// </summary>
		private MVValue GetMVValue(string val)
		{
			return GetMVValue(val, MVLength);
		}
		private MVValueSequence GetMVValueSequence(string val)
		{
			return GetMVValueSequence(val, MVLength);
		}
		
		public override int GetFieldLength()
		{
			return Length;
		}

	    public static FieldInfo Parse(int index, ProtocolType type, FieldContainerInfo parent, XmlElement field)
	    {
            var info = new FieldInfo(index, type, parent);
	    	info.Parse(field);
	    	
	    	return info;
	    }

	    public string GetStringFormat()
	    {
		    switch(Format)
		    {
	    	    case eFieldFormat.kHex:
			    	return "hex";
		    	case eFieldFormat.kInteger:
			    	return "integer";
		    	case eFieldFormat.kEnum:
			    	return "enum";
		    	case eFieldFormat.kIPv4:
			    	return "ip4";
				case eFieldFormat.kIPv6:
			    	return "ip6";
				case eFieldFormat.kMac:
			    	return "mac";
				case eFieldFormat.kFCID:
					return "fcid";				
		    	default:
			    	return "integer";
		    }		
	    }
	    
	    /// <summary>
	    /// Each attribute is read leniently: missing or unreadable numbers become 0 and unknown
	    /// formats become integer.
	    /// </summary>
	    new private void Parse(XmlElement field)
	    {
			base.Parse(field);
			
			m_format		= ParseFormat(IxXmlNode.Intern(field.GetAttribute("format")));
			m_length		= (int)ParseUInt(IxXmlNode.Intern(field.GetAttribute("length")));
		    m_mvLength		= ParseInt(IxXmlNode.Intern(field.GetAttribute("dataLength")));
			m_wordSize		= (int)ParseUInt(IxXmlNode.Intern(field.GetAttribute("wordSize")));
		    m_defValue		= field.GetAttribute(IxXmlNode.Intern("defaultValue"));
		    // The same defaultValue is also read as a number; non-numeric defaults such as
		    // addresses give 0 here.
		    m_uintDefValue	= ParseUInt(field.GetAttribute("defaultValue"));
		    m_value			= field.GetAttribute(IxXmlNode.Intern("value"));
			m_pad_Length	= (int)ParseUInt(IxXmlNode.Intern(field.GetAttribute("pad_length")));
			m_readonly		= field.GetAttribute("readonly") == "true";
			m_configurable	= field.GetAttribute("configurable") != "false";
			m_trackable		= field.GetAttribute("trackable") == "true";
			m_rateVariable	= field.GetAttribute("rateVariable") == "true";
            // Only the presence of variableLen counts, not its value, and such fields are forced
            // to hex below.
            m_varLength     = field.HasAttribute("variableLen");
            m_varLengthAdjust = ParseInt(IxXmlNode.Intern(field.GetAttribute("variableLenAdjust")));

            if (m_varLength) 
                m_format = eFieldFormat.kHex;

            // With neither length nor dataLength set, values get 32 bits.
            if (m_length == 0 && m_mvLength == 0) 
                m_mvLength = 32;

			// A later function element replaces an earlier one, while enum and legalValues
			// elements add to their lists.
			foreach (XmlNode node in field.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
				    var element = node as XmlElement;
				    if (element.Name == "enum")
					{
						ParseEnum(element);
					}
					else if (element.Name == "legalValues")
					{
						ParseLegal(element);
                    }
                    else if (element.Name == "function")
                    {
                        m_function = Function.CreateFunction(element, Protocol, this);
                    }
				}
			}
			{
				// Walks up from this field and sets the flag if it, or any ancestor it reaches, is
				// QoS. The walk stops at the first level that is not index 0 of a struct, so only
				// a field that is the first part at every struct level up to the QoS field counts.
				// A field at index 1 inside a QoS struct is not marked.
				FieldBaseInfo target = this;

				while (target != null)
				{
					if (target.Qos) 
					{
						m_msbPartOfQos = true;
						break;
					}
					
				    var parent = target.Parent as FieldStructInfo;
					if (parent != null)
					{
						if (target.Index != 0) // The most significant part
						    break;
					}
					
					target = target.Parent;
				}
			}
	    }

	    /// <summary>
	    /// Each value child adds a pair in document order; duplicates are kept and the lookups
	    /// return the first.
	    /// </summary>
	    private void ParseEnum(XmlElement i_enum)
	    {
			foreach (XmlNode node in i_enum.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
				    var element = node as XmlElement;
				    if (element.Name == "value")
					{
					    uint val = ParseUInt(element.GetAttribute("val"));
						string name = element.GetAttribute("name");
						
						m_enum.Add(new EnumPair(val, name));
					}
				}
			}
	    }

	    /// <summary>
	    /// legal="yes" puts the ranges in LegalValues, and any other value, including a missing
	    /// attribute, makes them prohibited. start and end go through ParseUInt, so missing bounds
	    /// become 0.
	    /// </summary>
	    private void ParseLegal(XmlElement legalValues)
	    {
			bool legal = legalValues.GetAttribute("legal") == "yes";
			
			foreach (XmlNode node in legalValues.ChildNodes)
			{
				if (node.NodeType == XmlNodeType.Element)
				{
				    var element = node as XmlElement;
				    if (element.Name == "value")
					{
					    int start = (int)ParseUInt(element.GetAttribute("start"));
					    int end = (int)ParseUInt(element.GetAttribute("end"));
						string description = element.GetAttribute("description");

					    ValidationRange range = new ValidationRange(start, end, description);
						
					    if (legal)
							m_legalValues.Add(range);
					    else
							m_prohibitedValues.Add(range);
					}
				}
			}
	    }

	    /// <summary>
	    /// The inverse of GetStringFormat; an empty or unknown string gives kInteger.
	    /// </summary>
	    private static eFieldFormat ParseFormat(string val)
	    {
			switch (val)
			{
			    case "hex":
					return eFieldFormat.kHex;
			    case "integer":
					return eFieldFormat.kInteger;
			    case "enum":
					return eFieldFormat.kEnum;
			    case "ip4":
					return eFieldFormat.kIPv4;
				case "ip6":
					return eFieldFormat.kIPv6;
				case "mac":
					return eFieldFormat.kMac;
				case "fcid":
					return eFieldFormat.kFCID;
			    default:
					return eFieldFormat.kInteger;
			}
	    }

		/// <summary>
		/// Zero written in each format's own notation, used when no default is given.
		/// </summary>
		internal string GetNullDefault()
		{
			switch (Format)
			{
				case eFieldFormat.kIPv4:
					return "0.0.0.0";
				case eFieldFormat.kIPv6:
					return "0::0";
				case eFieldFormat.kMac:
					return "00:00:00:00:00:00";
				case eFieldFormat.kFCID:
					return "00.00.00";
				default:
					return "0";
			}
		}
		/// <summary>
		/// A TryParse failure leaves 0, so "", "abc" and "-1" all give 0, while "0x10" gives 16.
		/// </summary>
		internal static uint ParseUInt(string val)
		{
			uint retval = 0;
			
			val = val.Trim();
			
			NumberStyles cnvFlags = NumberStyles.Integer;
			if ( val.StartsWith("0x") || val.StartsWith("0X") )
			{
				val = val.Substring(2);
				cnvFlags = NumberStyles.HexNumber;
			}

			uint.TryParse(val, cnvFlags, null, out retval);
			
			return retval;
		}
		/// <summary>
		/// Like ParseUInt but signed, so negative decimal values such as "-1" are kept.
		/// </summary>
		internal static int ParseInt(string val)
		{
			int retval = 0;
			
			val = val.Trim();
			
			NumberStyles cnvFlags = NumberStyles.Integer;
			if ( val.StartsWith("0x") || val.StartsWith("0X") )
			{
				val = val.Substring(2);
				cnvFlags = NumberStyles.HexNumber;
			}

			int.TryParse(val, cnvFlags, null, out retval);
			return retval;
		}
		public sealed class EnumPair
		{
		    public readonly uint Value;
		    public readonly string Name;

		    public EnumPair(uint val, string name)
			{
			    Value = val;
			    Name = name;
			}
		    public override string ToString()
		    { return Name; }
		}

		/// <summary>
		/// Start and End are stored as read, and their order is not checked here.
		/// </summary>
		public sealed class ValidationRange
		{
		    public readonly int Start;
		    public readonly int End;
		    public readonly string Description;

		    public ValidationRange(int start, int end, string description)
			{
			    Start = start;
			    End = end;
			    Description = description;
			}
		}
	}
}
