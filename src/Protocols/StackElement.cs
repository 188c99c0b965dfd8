/*
 * Holds the name and display name shared by stack element descriptions; a subclass calls Parse
 * with its XML element to fill both, and until then both are empty strings.
 */
using System;
using System.Xml;
using Ixlevik.RpFramework.Logging;
using DortaVo.Shared;

using MultiValue;
using TmpGUILib;

namespace DortaVo.Traffic.Middleware.Protocols
{
    internal class StackElement
    {
    }

    public abstract class StackElementInfo
    {
        public String Name
        {
            get
            {
                return m_name;
            }
        }

        public String DisplayName
        {
            get
            {
                return m_dispName;
            }
        }

        /// <summary>
        /// A missing or empty displayName falls back to name, since GetAttribute returns an empty
        /// string for an absent attribute.
        /// </summary>
        protected void Parse(XmlElement field)
        {
            m_name = field.GetAttribute("name");
            m_dispName = field.GetAttribute("displayName");
            if (m_dispName.Length == 0)
            {
                m_dispName = m_name;
            }
        }

        protected string m_name = String.Empty;
        protected string m_dispName = String.Empty;
    }
}
