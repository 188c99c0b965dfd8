using System;
using System.Collections;
using System.Xml;
using Ixlevik.RpFramework.Metaschema;
using MultiValue;
using DortaVo.Shared;
using TmpGUILib;

namespace DortaVo.Traffic.Middleware.Protocols
{
	/// <summary>
	/// Represents a <code>EtherealEntry</code> instance.
	/// </summary>
	public class EtherealEntry
	{
		private string m_arguments = string.Empty;
		/// <summary>
		/// At most one argument string per protocol. Adding the same protocol again replaces its
		/// arguments.
		/// </summary>
		private System.Collections.Generic.Dictionary<ProtocolType, string> m_protocols = new System.Collections.Generic.Dictionary<ProtocolType, string>();

		/// <summary>
		/// Gets or sets the available arguments of this ethereal. This is the template of arguments.
		/// For a commom protocol, it represents the arguments of the protocol; 
		/// but for others, it represents arguments of all protocols.
		/// </summary>
		/// <value>The available arguments.</value>
		public string AvailableArguments
		{
			get { return m_arguments; }
			set { m_arguments = value; }

		}

		/// <summary>
		/// Adds the protocol arguments.
		/// </summary>
		/// <param name="protocol">The protocol.</param>
		/// <param name="arguments">The arguments.</param>
		public void AddProtocolArguments(ProtocolType protocol, string arguments)
		{
			m_protocols[protocol] = arguments;
		}

		/// <summary>
		/// Gets a value indicating whether this entry has arguments.
		/// </summary>
		/// <value><c>true</c> if this entry has arguments; otherwise, <c>false</c>.</value>
		public bool HasArguments
		{
			// A null or an empty template both count as having no arguments.
			get { return m_arguments != null && m_arguments != string.Empty; }
		}

		/// <summary>
		/// Gets the protocol arguments.
		/// </summary>
		/// <param name="protocol">The protocol.</param>
		/// <returns></returns>
		public string GetProtocolArguments(ProtocolType protocol)
		{
			// An unknown protocol gives an empty string, not null.
			return m_protocols.ContainsKey(protocol) ? m_protocols[protocol] : string.Empty;
		}

		/// <summary>
		/// Finds the protocol.
		/// </summary>
		/// <param name="queryParams">The query params.</param>
		/// <returns></returns>
		public ProtocolType FindProtocol(string queryParams)
		{
			// An empty query matches only when exactly one protocol is registered. That protocol
			// is returned whatever its arguments are.
			if ("" == queryParams)
			{
				// only used for the "custom" frame type
				// only one protocol for "custom" frame type
				// for each protocol, the 'arguments' will be ""
				if (1 != m_protocols.Keys.Count)
					return null;

				foreach (ProtocolType protocol in m_protocols.Keys)
					return protocol;
			}
			else  // find argument by query params
			{
				// The first protocol in dictionary enumeration order wins. Dictionary does not
				// define that order when several protocols match.
				foreach (ProtocolType protocol in m_protocols.Keys)
				{
					if (IsProtocolMatch(m_protocols[protocol], queryParams))
						return protocol;
				}
			}

			return null;
		}

		/// <summary>
		/// Determines whether the specified protocol is match.
		/// </summary>
		/// <param name="protocolArgs">The protocol args.</param>
		/// <param name="queryParams">The query params.</param>
		/// <returns></returns>
		public bool IsProtocolMatch(string protocolArgs, string queryParams)
		{
			// LoadXml throws on text that is not well-formed XML. Nothing here catches it, so the
			// exception reaches the caller of FindProtocol.
			XmlElement protElem = GetXmlElement(protocolArgs);
			XmlElement paramElem = GetXmlElement(queryParams);

			if (protElem == null || protElem.ChildNodes == null || paramElem == null || paramElem.ChildNodes == null)
				return false;

			IEnumerator paramItr = paramElem.ChildNodes.GetEnumerator();

			// Children are compared pairwise in order. Both lists must have the same length and
			// contain only elements, so a comment node on either side fails the match.
			foreach (XmlNode protArg in protElem.ChildNodes)
			{
				// makes sure the Arguments are consistent
				if (!paramItr.MoveNext())
					return false;

				if (XmlNodeType.Element != protArg.NodeType || XmlNodeType.Element != ((XmlNode)(paramItr.Current)).NodeType)
					return false;

				XmlElement protArgElem = protArg as XmlElement;
				XmlElement queryArgElem = paramItr.Current as XmlElement;
				// A missing or unknown valuemode is compared like "simple".
				switch (protArgElem.GetAttribute("valuemode"))
				{   // simple, enum, range
					// The valuemode must be "simple", "enum", or "range".
					case "simple":
						if (!IsValueMatch(protArgElem.InnerText, queryArgElem.InnerText))
							return false;
						break;
					case "enum":
					case "range":
						if (!IsValueMatch(protArgElem, queryArgElem.InnerText))
							return false;
						break;
					default:
						if (!IsValueMatch(protArgElem.InnerText, queryArgElem.InnerText))
							return false;
						break;
				}
			}
			if (paramItr.MoveNext())
				return false;

			return true;
		}

		/// <summary>
		/// Compares numerically, so "0x10" matches "16". Text that does not parse as a number never
		/// matches, even when both sides are identical.
		/// </summary>
		private bool IsValueMatch(string arg, string param)
		{
			int protArg = 0, queryArg = 0;
			if (ConvertToInt(arg, ref protArg)
				&& ConvertToInt(param, ref queryArg)
				&& protArg == queryArg)
				return true;

			return false;
		}

		/// <summary>
		/// An enum matches when any value child matches, but a child not named "value" met before a
		/// match rejects it. A range is inclusive at both ends. A missing startvalue or endvalue
		/// throws inside the try and gives false.
		/// </summary>
		private bool IsValueMatch(XmlElement protElem, string param)
		{
			try
			{
				if (protElem.GetAttribute("valuemode") == "enum")
				{
					foreach (XmlNode value in protElem.ChildNodes)
					{
						if (value.Name != "value")
							return false;

						if (IsValueMatch(value.InnerText, param))
							return true;
					}
				}
				else if (protElem.GetAttribute("valuemode") == "range")
				{
					XmlNode startValue = protElem["startvalue"];
					XmlNode endValue = protElem["endvalue"];
					int startValueInt = 0, endValueInt = 0, paramInt = 0;
					if (ConvertToInt(startValue.InnerText, ref startValueInt)
						&& ConvertToInt(endValue.InnerText, ref endValueInt)
						&& ConvertToInt(param, ref paramInt)
						&& paramInt >= startValueInt
						&& paramInt <= endValueInt)
						return true;
				}
			}
			catch
			{
			}

			return false;
		}

		private static XmlElement GetXmlElement(string txt)
		{
			XmlDocument doc = new XmlDocument();
			// Without a resolver, DTDs and external entities in the text are not fetched.
			doc.XmlResolver = null;
			doc.LoadXml(txt);
			return doc.DocumentElement;
		}

		private static bool ConvertToInt(string srcValue, ref int retValue)
		{
			if (srcValue == null)
				return false;

			string clearString = srcValue.Trim();
			if (clearString.Length == 0)
				return false;

			try
			{
				// Splits at the first 'x' or 'X'. The text after it is read as hex ("0x1A" gives
				// 26); without an x the text is read as decimal. A parse failure returns false.
				string[] parts = clearString.Split(new char[] { 'x', 'X' }, 2);

				if (parts.Length > 1)
				{
					if (parts[1].Length > 0)
						retValue = Convert.ToInt32(parts[1], 16);
				}
				else
					retValue = Convert.ToInt32(parts[0], 10);
			}
			catch
			{
				return false;
			}
			return true;
		}

	} // end of class EtherealEntry
}
