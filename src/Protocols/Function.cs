using System;
using System.Xml;
using Ixlevik.RpFramework.Logging;
using MultiValue;
using TmpGUILib;
using DortaVo.Shared;

namespace DortaVo.Traffic.Middleware.Protocols
{
	/// <summary>
	/// An abstract class which represents a function in a protocol field for calculating its default value.
	/// </summary>
	/// <remarks>
	/// eg. 
	/// crc-16.checkCRC && crc-16.CRC16TailFieldSizeSum for ATMSocket/ATM.firstTrailer. 
	/// checkCRC is a function to check whether the crc-16 value is correct or not.
	/// payloadProtocolIDFields.wordCount for EtherHeader/IPHeader.padding.
	/// ethernetHeaderIPv4Fields.wordCount for IPHeader/TCPHeader.windowDefault.
	/// </remarks>
	public abstract class Function
	{

		/// <summary>
		/// Gets the value.
		/// </summary>
		public abstract MVValueSequence GetValue(Field field);


		/// <summary>
		/// Gets the function node.
		/// </summary>
		/// <returns></returns>
		public abstract IxXmlNode GetFunctionNode();

		/// <summary> Generates a Function object according to its type and parent stepNode in XML file.
		/// </summary>
		/// <param name="node"> A node loaded from <it>ProtcolsLibrary.xml</it> file.</param>
		/// <param name="protType">The name of this protocol.</param>
		/// <param name="fieldInfo">FieldInfo for fields which get their value from a function.</param>
		/// <returns>A Function instance.</returns>
		public static Function CreateFunction(XmlNode node, ProtocolType protType, FieldInfo fieldInfo)
		{
			// must have at least one child node
			if (node.ChildNodes.Count < 1)
				return null;

			// Only the first child node selects the function; any later children are ignored. A
			// node with no children or an unrecognised first child name yields null.
			String name = node.ChildNodes[0].Name;
			switch (name)
			{
				case "pad":
					return new PaddingFunc(node.ChildNodes[0] as XmlElement);

				case "checksum":
					return new CheckSumFunc(node.ChildNodes[0] as XmlElement);

				case "lookup":
					return new LookupFunc(node.ChildNodes[0], protType);

				case "wordCount":
					return new WordCountFunc(node.ChildNodes[0], protType, fieldInfo);

				case "itemCount":
					return new ItemCountFunc(node.ChildNodes[0]);

				default:
					return null;
			}
		}
	}

	/// <summary>
	/// Sums the lengths of the Field instances that share the given field's protocol, as visited by
	/// that protocol's ForeachFieldBase, so a pad length can be derived from them.
	/// </summary>
	public class FieldLengthsForPaddingCalculator
	{
		private int m_sumOfFieldLengths = 0;

		public int SumOfFieldLengths
		{
			get { return m_sumOfFieldLengths; }
		}

		private FieldBase m_field;

		public FieldLengthsForPaddingCalculator(Field field)
		{
			m_field = field;
			field.Protocol.ForeachFieldBase(SumLengths);
		}

		/// <summary>
		/// Returns false for a field of another protocol and for the target field itself, and true
		/// otherwise. Only Field instances add to the sum, so other FieldBase kinds contribute
		/// nothing.
		/// </summary>
		private bool SumLengths(FieldBase i_obj)
		{
			if (i_obj.Protocol != m_field.Protocol)
				return false;

			if (i_obj == m_field)
				return false;

			if (i_obj is Field)
				m_sumOfFieldLengths += i_obj.Length;

			return true;
		}
	} // end of class FieldLengthsForPaddingCalculator

	/// <summary>
	/// Represents a pad function.
	/// </summary>
	public class PaddingFunc : Function
	{
		private int m_padLength = 1;
		private int m_wordSize = 1;
		private int m_addOffset = 1;
		private bool m_ignoreLength = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="PaddingFunc"/> class.
		/// </summary>
		/// <param name="node">The xml element.</param>
		public PaddingFunc(XmlElement node)
		{
			// A failed TryParse leaves the out value at 0, so each line restores the default of 1
			// for a missing or non-numeric attribute.
			if (!int.TryParse(IxXmlNode.Intern(node.GetAttribute("padLength")), out m_padLength)) m_padLength = 1;
			if (!int.TryParse(IxXmlNode.Intern(node.GetAttribute("wordSize")), out m_wordSize)) m_wordSize = 1;
			if (!int.TryParse(IxXmlNode.Intern(node.GetAttribute("addOffset")), out m_addOffset)) m_addOffset = 1;
			// A missing or unparsable ignoreLength stays false, because TryParse writes false on
			// failure.
			bool.TryParse(IxXmlNode.Intern(node.GetAttribute("ignoreLength")), out m_ignoreLength);
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		public override MVValueSequence GetValue(Field field)
		{
			new FieldLengthsForPaddingCalculator(field);
			// The default value is always zero; the pad size itself comes from GetPadLengthInBits.
			return field.GetMVValueSequence("0");
		}

		/// <summary>
		/// Gets the length of the pad.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		public int GetPadLengthInBits(Field field)
		{
			FieldLengthsForPaddingCalculator calculator = new FieldLengthsForPaddingCalculator(field);
			// Pads up to the next multiple of m_padLength. For example, with padLength 32 and a
			// sum of 40, 40 % 32 = 8 and 32 - 8 = 24. An exact multiple such as 64 yields a full
			// 32, not 0.
			return m_padLength - (calculator.SumOfFieldLengths % m_padLength);
		}

		/// <summary>
		/// Gets the function node.
		/// </summary>
		/// <returns></returns>
		public override IxXmlNode GetFunctionNode()
		{
			// All four attributes are written, defaults included, so passing this node back
			// through the constructor reproduces the same settings.
			IxXmlNode paddingElement = IxXmlNode.Create("pad");
			paddingElement.SetAttribute("padLength", m_padLength.ToString());
			paddingElement.SetAttribute("wordSize", m_wordSize.ToString());
			paddingElement.SetAttribute("addOffset", m_addOffset.ToString());
			paddingElement.SetAttribute("ignoreLength", m_ignoreLength.ToString());
			return paddingElement;
		}

	} // end of class PaddingFunc

	/// <summary>
	/// Represents a checksum function.
	/// </summary>
	public class CheckSumFunc : Function
	{

		/// <summary>
		/// Initializes a new instance of the <see cref="CheckSumFunc"/> class.
		/// </summary>
		/// <param name="node">The node.</param>
		public CheckSumFunc(XmlElement node)
		{
			// An unrecognised or missing algorithm leaves m_algorithm at kUnknown, which makes
			// Valid false.
			switch (node.GetAttribute("algorithm"))
			{
				case "crc-16":
					m_algorithm = eAlgorithm.kCrc16;
					break;
				case "crc-32":
					m_algorithm = eAlgorithm.kCrc32;
					break;
				case "ip":
					m_algorithm = eAlgorithm.kIp;
					break;
				case "udp":
					m_algorithm = eAlgorithm.kUdp;
					break;
				default:
					break;
			}
			// GetAttribute returns an empty string for a missing attribute, and ParseOffset maps
			// that to kUnknown.
			m_startOffset = ParseOffset(IxXmlNode.Intern(node.GetAttribute("startOffset")));
			m_endOffset = ParseOffset(IxXmlNode.Intern(node.GetAttribute("endOffset")));
		}

		/// <summary>
		/// Gets a value indicating whether this <see cref="CheckSumFunc"/> is valid.
		/// </summary>
		/// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
		public bool Valid
		{
			get
			{
				// All three settings must have parsed to a known value; any single kUnknown makes
				// the function invalid.
				return ((m_algorithm != eAlgorithm.kUnknown) && (m_startOffset != eOffset.kUnknown) && (m_endOffset != eOffset.kUnknown));
			}
		}

		/// <summary />
		public enum eAlgorithm { kIp, kCrc16, kCrc32, kUdp, kUnknown = -1 }
		/// <summary />
		public enum eOffset { kProtocolBegin, kPayloadBegin, kProtocolEnd, kPayloadEnd, kUnknown = -1 }
		private eAlgorithm m_algorithm = eAlgorithm.kUnknown;
		private eOffset m_startOffset = eOffset.kUnknown;
		private eOffset m_endOffset = eOffset.kUnknown;

		/// <summary>
		/// Gets the algorithm
		/// </summary>
		/// <value>The algorithm.</value>
		public CheckSumFunc.eAlgorithm Algorithm
		{
			get { return m_algorithm; }
		}

		/// <summary>
		/// Gets the start offset.
		/// </summary>
		/// <value>The start offset.</value>
		public CheckSumFunc.eOffset StartOffset
		{
			get { return m_startOffset; }
		}

		/// <summary>
		/// Gets the end offset.
		/// </summary>
		/// <value>The end offset.</value>
		public CheckSumFunc.eOffset EndOffset
		{
			get { return m_endOffset; }
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		public override MVValueSequence GetValue(Field field)
		{
			// The default value is always zero, whatever the algorithm.
			return field.GetMVValueSequence("0");
		}


		/// <summary>
		/// Gets the start checksum offset.
		/// </summary>
		/// <param name="field">The field for the checksum.</param>
		/// <returns></returns>
		public int GetStartOffset(Field field)
		{
			return GetOffset(m_startOffset, field);
		}

		/// <summary>
		/// Gets the end checksum offset.
		/// </summary>
		/// <param name="field">The field for the checksum.</param>
		/// <returns></returns>
		public int GetEndOffset(Field field)
		{
			return GetOffset(m_endOffset, field);
		}

		/// <summary>
		/// Gets the offset.
		/// </summary>
		/// <param name="offsetType">Type of the offset.</param>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		private static int GetOffset(eOffset offsetType, Field field)
		{
			int offset = 0;
			// kUnknown matches no case and yields offset 0.
			switch (offsetType)
			{
				case eOffset.kPayloadBegin:
					offset = field.Protocol.Payload.Offset;
					break;
				case eOffset.kPayloadEnd:
					offset = field.Protocol.Payload.Offset + field.Protocol.Payload.Length;
					break;
				case eOffset.kProtocolBegin:
					offset = field.Protocol.Offset;
					break;
				case eOffset.kProtocolEnd:
					// The protocol's end is taken as the point where its payload begins.
					offset = field.Protocol.Payload.Offset;
					break;
			}
			return offset;
		}

		/// <summary>
		/// Parses the offset.
		/// </summary>
		/// <param name="val">The val.</param>
		/// <returns></returns>
		private eOffset ParseOffset(string val)
		{
			eOffset offset = eOffset.kUnknown;
			switch (val)
			{
				case "protocolBegin":
					offset = eOffset.kProtocolBegin;
					break;
				case "protocolEnd":
					offset = eOffset.kProtocolEnd;
					break;
				case "payloadBegin":
					offset = eOffset.kPayloadBegin;
					break;
				case "payloadEnd":
					offset = eOffset.kPayloadEnd;
					break;
			}
			return offset;
		}

		/// <summary>
		/// Gets the offset string.
		/// </summary>
		/// <param name="offsetType">Type of the offset.</param>
		/// <returns></returns>
		private string GetOffsetString(eOffset offsetType)
		{
			switch (offsetType)
			{
				case eOffset.kProtocolBegin:
					return "protocolBegin";
				case eOffset.kProtocolEnd:
					return "protocolEnd";
				case eOffset.kPayloadBegin:
					return "payloadBegin";
				case eOffset.kPayloadEnd:
					return "payloadEnd";
				default:
					return String.Empty;
			}
		}

		/// <summary>
		/// Gets the algorithm string.
		/// </summary>
		/// <param name="algorithm">The algorithm.</param>
		/// <returns></returns>
		private string GetAlgorithmString(eAlgorithm algorithm)
		{
			switch (algorithm)
			{
				case eAlgorithm.kCrc16:
					return "crc-16";
				case eAlgorithm.kCrc32:
					return "crc-32";
				case eAlgorithm.kIp:
					return "ip";
				case eAlgorithm.kUdp:
					return "udp";
				default:
					return String.Empty;
			}
		}

		/// <summary>
		/// Gets the function node.
		/// </summary>
		/// <returns></returns>
		public override IxXmlNode GetFunctionNode()
		{
			IxXmlNode checkSumElement = IxXmlNode.Create("checksum");
			checkSumElement.SetAttribute("startOffset", GetOffsetString(m_startOffset));
			checkSumElement.SetAttribute("endOffset", GetOffsetString(m_endOffset));
			// Unknown values are written as empty strings, which parse back to kUnknown, so an
			// invalid function stays invalid across a save and load.
			checkSumElement.SetAttribute("algorithm", GetAlgorithmString(m_algorithm));
			return checkSumElement;
		}
	} // end of class CheckSumFunc

	/// <summary>
	/// Represents a lookup function.
	/// </summary>
	public class LookupFunc : Function
	{
		private string m_lookupString;
		private ProtocolType m_protType;

		/// <summary>
		/// Initializes a new instance of the <see cref="LookupFunc"/> class.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <param name="protType">Type of the prot.</param>
		public LookupFunc(XmlNode node, ProtocolType protType)
		{
			m_protType = protType;
			// The node must carry a lookupName attribute. Indexing Attributes gives null for a
			// missing one, unlike GetAttribute, so .Value would throw.
			m_lookupString = node.Attributes["lookupName"].Value;
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		public override MVValueSequence GetValue(Field field)
		{
			int retVal = 0;

			// check the instance lookups first
			ProtocolPacket protPacket = field.Protocol.Payload as ProtocolPacket;
			// Skips payload protocols flagged as removed, so the lookup uses the first one still
			// present in the packet.
			while (protPacket!= null && protPacket.ProtocolRemovedFromPacket)
				protPacket = protPacket.Payload as ProtocolPacket;
		    
			if (protPacket != null)
			{
				// Instance lookups take precedence over the type's lookup table. A matching entry
				// whose Value is null is passed over, and the search continues.
				foreach (InstanceLookup lookup in protPacket.InstanceLookups)
				{
					if ((lookup.LookupName == m_lookupString) && (lookup.Value != null))
						return lookup.Value;
				}
			}
			
			// The type-level lookup is tried only when a payload packet was found; otherwise the
			// field type's default is returned.
			if (protPacket!= null && protPacket.Type.GetLookupValue(m_lookupString, out retVal))
			{
				// The cast reinterprets negative values, so -1 becomes 4294967295.
				MVValue mvRetVal = new MVInt32((uint)retVal);
				MVArray retArray = new MVArray(mvRetVal, "", new MVConfig(field.Type.MVFormat, field.Type.MVLength));
				return retArray;
			}
			return field.Type.MVSequenceDefaultValue;
		}

		/// <summary>
		/// Gets the function node.
		/// </summary>
		/// <returns></returns>
		public override IxXmlNode GetFunctionNode()
		{
			IxXmlNode lookUpElement = IxXmlNode.Create("lookup");
			lookUpElement.SetAttribute("lookupName", m_lookupString);
			return lookUpElement;
		}
	} // end of class LookupFunc

	/// <summary>
	/// Represents a "item Count" function.
	/// In order to facilitate searching the specified type(xmloutput/hexnumber/byte) of xmlNode conveniently, 
	/// the constructor must contain node. <br></br>
	/// For example: ethernetHeaderIPv4Fields.wordCount specifies one function is to get the number of 
	/// ethernetHeaderIPv4Fields node in the Document.
	/// </summary>
	public class ItemCountFunc : Function
	{
		private int m_count = 0;
		private string m_searchTagName = string.Empty;

		/// <summary>
		/// Initializes a new instance of the <see cref="ItemCountFunc"/> class.
		/// </summary>
		/// <param name="node">The node.</param>
		public ItemCountFunc(XmlNode node)
		{
			XmlElement element = node as XmlElement;
			m_searchTagName = IxXmlNode.Intern(element.GetAttribute("searchTagName"));
		}

		/// <summary>
		/// Counts every visited element whose type tag matches. Always returning true keeps every
		/// element in the walk.
		/// </summary>
		private bool CheckTag(FieldBase i_obj)
		{
			if (i_obj.Type.TagName == m_searchTagName)
				m_count++;

			return true;
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		public override MVValueSequence GetValue(Field field)
		{
			// m_count is instance state shared across calls, so it must be reset before each walk
			// over the parent's fields.
			m_count = 0;
			field.Parent.ForeachFieldBase(CheckTag);
			return field.GetMVValueSequence(m_count.ToString() );
		}

		/// <summary>
		/// Gets the function node.
		/// </summary>
		/// <returns></returns>
		public override IxXmlNode GetFunctionNode()
		{
			IxXmlNode itemCountElement = IxXmlNode.Create("itemCount");
			itemCountElement.SetAttribute("searchTagName", m_searchTagName);
			return itemCountElement;
		}
	} // end of class ItemCountFunc

	/// <summary>
	/// Represents a "word count" function.
	/// </summary>
	public class WordCountFunc : Function
	{
		class OffsetCalculator
		{
			private int m_payloadBegin;
			private int m_payloadEnd;
			private int m_protocolBegin;
			private int m_protocolEnd;

			public OffsetCalculator(Field field)
			{
				m_payloadBegin = field.Protocol.Payload.Offset;
				m_payloadEnd = field.Protocol.Payload.Offset + field.Protocol.Payload.Length;
				m_protocolBegin = field.Protocol.Offset;
				m_protocolEnd = field.Protocol.Offset + field.Protocol.Header.Length;
			}

			public int GetOffset(string offsetString)
			{
				// Splits at the first operator only. For example, "payloadEnd-16" gives
				// {"payloadEnd", "16"} and the result is payloadEnd minus 16. An unknown name
				// starts from 0.
				String[] offsets = offsetString.Split(new char[] { '+', '-', '*', '/' }, 2);
				if (offsets.Length == 0)
					return 0;
				int retVal = 0;
				switch (offsets[0])
				{
					case "payloadEnd":
						retVal = m_payloadEnd;
						break;
					case "payloadBegin":
						retVal = m_payloadBegin;
						break;
					case "protocolBegin":
						retVal = m_protocolBegin;
						break;
					case "protocolEnd":
						retVal = m_protocolEnd;
						break;
				}

				int tmpInt;
				// A right-hand side that is not a plain integer, such as "8*2" in
				// "payloadEnd+8*2", is ignored and the bare base offset is returned.
				if (offsets.Length == 2 && int.TryParse(offsets[1], out tmpInt))
				{
					// The operator is the character right after the first token, which is the one
					// Split removed.
					switch (offsetString[offsets[0].Length])
					{
						case '+': retVal += tmpInt;
							break;
						case '-': retVal -= tmpInt;
							break;
						case '*': retVal *= tmpInt;
							break;
						// A zero or negative divisor leaves the value unchanged.
						case '/': if (tmpInt > 0)
								retVal /= tmpInt;
							break;
					}
				}

				return retVal;
			}
		} // end of class OffsetCalculator

		private int m_wordSize = 8;
		private string m_endOffset;
		private string m_startOffset;

		/// <summary>
		/// Initializes a new instance of the <see cref="WordCountFunc"/> class.
		/// </summary>
		/// <param name="node">The node.</param>
		/// <param name="protType">Type of the prot.</param>
		/// <param name="fieldInfo">The field info.</param>
		public WordCountFunc(XmlNode node, ProtocolType protType, FieldInfo fieldInfo)
		{
			string wordSizeString = string.Empty;
			XmlElement element = node as XmlElement;
			if (element != null)
			{
				m_startOffset = IxXmlNode.Intern(element.GetAttribute("startOffset"));
				m_endOffset = IxXmlNode.Intern(element.GetAttribute("endOffset"));
				wordSizeString = IxXmlNode.Intern(element.GetAttribute("wordSize"));
			}

			// A missing or non-numeric wordSize parses to 0, the same as an explicit "0". Both are
			// replaced by 8 with a warning. Negative sizes are kept.
			int.TryParse(wordSizeString, out m_wordSize);
			if (m_wordSize == 0)
			{
				m_wordSize = 8;
				Log.Warning("Wordsize is being corrected to 8 for field {0} in protocol {1}", fieldInfo.Name, protType.Name);
			}
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		/// <param name="field">The field.</param>
		/// <returns></returns>
		public override MVValueSequence GetValue(Field field)
		{
			OffsetCalculator offsetCalculator = new OffsetCalculator(field);
			int endOffset = offsetCalculator.GetOffset(m_endOffset);
			int startOffset = offsetCalculator.GetOffset(m_startOffset);
			
			// Partial words are rounded up. For example, with offsets 14 and 54 and a word size of
			// 4, 40 / 4 = 10 words; an end of 56 gives 10.5, which rounds to 11.
			double val = (endOffset - startOffset) / (double)m_wordSize;
			string retVal = Math.Ceiling(val).ToString();
			return field.GetMVValueSequence(retVal);
		}

		/// <summary>
		/// Gets the function node.
		/// </summary>
		/// <returns></returns>
		public override IxXmlNode GetFunctionNode()
		{
			IxXmlNode wordCountElement = IxXmlNode.Create("wordCount");
			wordCountElement.SetAttribute("startOffset", m_startOffset);
			wordCountElement.SetAttribute("endOffset", m_endOffset);
			wordCountElement.SetAttribute("wordSize", m_wordSize.ToString());
			return wordCountElement;
		}
	} // end of class WordCountFunc
}
