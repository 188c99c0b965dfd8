using System.Xml;
using Ixlevik.RpFramework.Metaschema;
using MultiValue;
using DortaVo.Shared;
using System.Collections.Generic;

namespace DortaVo.Traffic.Middleware.Protocols
{
	/// <summary>
	/// Manages the mapping from an etherealID to the arguments of this frame, and the related protocols.
	/// </summary>
	public static class EtherealMap
	{
		static Dictionary<string, EtherealEntry> m_etherealEntries = new Dictionary<string, EtherealEntry>();

		/// <summary> Used to add selected arguments to the globol map, specified by etherealID.
		/// </summary>
		/// <param name="node">The node need to be added to the map.</param>
		private static void AddEtherealIDArguments(XmlElement node)
		{
			string etherealID = node.Name;
			string etherealArgs = string.Empty;
			if (node.ChildNodes != null)
				etherealArgs = node.OuterXml;
			if (etherealID.Length != 0 && node.InnerXml != string.Empty)
			{
				// Entries are shared with templates under the same id, so the AllTemplates and
				// AllEtherealID sections may come in either order.
				if (!m_etherealEntries.ContainsKey(etherealID))
					m_etherealEntries[etherealID] = new EtherealEntry();

				// A later element with the same name replaces the earlier argument list.
				m_etherealEntries[etherealID].AvailableArguments = etherealArgs;
			}
		}

		/// <summary> Used to add a template (a frameType with default value) to the map with etherealID key.
		/// </summary>
		/// <param name="node">The xml element of a template.</param>
		private static void AddEtherealIDTemplate(XmlElement node)
		{
			string templateID = node.GetAttribute("name");
			string templateArgs = string.Empty;
			string etherealID = string.Empty;
			foreach (XmlNode subNode in node.ChildNodes)
			{
				XmlElement subElement = subNode as XmlElement;
				if (subElement != null && subElement.Name == "EtherealID")
				{
					etherealID = subElement.GetAttribute("name");
					if (subElement.InnerXml != string.Empty)
						templateArgs = subElement.OuterXml;
					// Only the first EtherealID child of a template is used.
					break;
				}
			}


			ProtocolType protType = ProtocolType.GetProtocolType(templateID);
			// Templates whose name is not a known protocol type, or that have no EtherealID, are
			// skipped.
			if (protType != null && etherealID.Length != 0)
			{
				if (!m_etherealEntries.ContainsKey(etherealID))
					m_etherealEntries[etherealID] = new EtherealEntry();

				m_etherealEntries[etherealID].AddProtocolArguments(protType, templateArgs);
			}
		}

		/// <summary>
		/// An unknown id falls back to the "custom" entry when one is loaded; the ref parameter
		/// carries the substituted key back to the caller.
		/// </summary>
		private static bool CheckEtherealId(ref string etherealId)
		{
			if (!m_etherealEntries.ContainsKey(etherealId))
			{
				if (!m_etherealEntries.ContainsKey("custom"))
					return false;
				etherealId = "custom";
			}
			return true;
		}

		/// <summary> Function used to fill the globol map from an xml file.
		/// </summary>
		/// <param name="node">An xmlElement loaded from <it>etherealMap.xml</it> file.</param>
		internal static void Load(XmlElement node)
		{
			foreach (XmlNode childNode in node.ChildNodes)
			{
				XmlElement element = childNode as XmlElement;

				if (element != null && element.Name == "AllTemplates")
				{
					foreach (XmlNode subNode in element.ChildNodes)
					{
						XmlElement subElement = subNode as XmlElement;
						if (subElement != null && subElement.Name == "TemplateName")
						{
							AddEtherealIDTemplate(subElement);
						}
					}
				}
				else if (element != null && element.Name == "AllEtherealID")
				{
					foreach (XmlNode subNode in element.ChildNodes)
					{
						XmlElement subElement = subNode as XmlElement;
						if (subElement != null)
						{
							AddEtherealIDArguments(subElement);
						}
					}
				}
			}
		}

		/// <summary>
		/// Gets the ethereal information.
		/// </summary>
		/// <param name="etherealId">The ethereal id.</param>
		/// <param name="queryParams">The query params.</param>
		/// <param name="prot">The prot.</param>
		/// <returns></returns>
		public static bool Get(string etherealId, ref string queryParams, ref ProtocolType prot)
		{
			LayerInfo.EnsureLoaded();
			// Cleared first so every false return leaves prot null.
			prot = null;
			if (!CheckEtherealId(ref etherealId))
				return false;

			// An empty query returns the entry's stored argument XML and true while prot stays
			// null; any other query is matched against the entry's protocols.
			if (queryParams == string.Empty && m_etherealEntries[etherealId].HasArguments)
			{
				queryParams = m_etherealEntries[etherealId].AvailableArguments;
				return true;
			}
			prot = m_etherealEntries[etherealId].FindProtocol(queryParams);
			if (prot == null)
				return false;
			return true;
		}
	}
}
