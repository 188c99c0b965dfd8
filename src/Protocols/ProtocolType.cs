/*
 * Keeps a process-wide registry of protocol templates. Each instance is stored in ms_loadedTypes
 * under its lowercased template file name and, once known, its lowercased protocol name, so both
 * keys can lead to the same object. Instances are made only through the GetProtocolType overloads.
 * Most properties call Load on first use, which parses the template XML into a header structure,
 * an optional footer, leading translator tags and named lookup values. Static lists of griddable
 * and writeable fields are built from every registered protocol on demand and discarded by UnLoad.
 * A separate group of static check methods validates names and default values and appends findings
 * to one text file, keeping per-template and running error counts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Ixlevik.RpFramework.Logging;
using DortaVo.TrafficShared;
using DortaVo.Shared;

using TmpGUILib;
using MultiValue;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public sealed class ProtocolType
    {
        /// <summary>
        /// Every check and logging method appends to this single file; StreamWriter's append mode
        /// creates it if absent.
        /// </summary>
        private const string checkFileName = "C:/templateCheck.txt";

        /// <summary>
        /// Keys are lowercase; one instance may be stored under both its template name and its
        /// protocol name.
        /// </summary>
        private static Dictionary<String, ProtocolType> ms_loadedTypes = new Dictionary<String, ProtocolType>();
        /// <summary>
        /// Load looks in the installation template directory first and falls back to the user
        /// template directory.
        /// </summary>
        internal static String ms_templateDirectory = Path.Combine(ResourceAccess.Instance.DataPath(false), "protocoltemplates");
        internal static String ms_userTemplateDirectory = AppConfig.Instance.UserTemplatePath;
        /// <summary>
        /// Lazily built caches that UnLoad sets back to null.
        /// </summary>
        private static IList<FieldBaseInfo> ms_griddableFields = null;
        private static IList<FieldBaseInfo> ms_writeableFields = null;
        private static object ms_lock = new object();

        /// <summary>
        /// Counts errors found for the current template. The count is folded into totalErrorCount
        /// and zeroed when the three-argument CheckName announces a new template or when
        /// LogTotalErrorCount runs.
        /// </summary>
        private static int validatorErrorCount = 0;
        private static int totalErrorCount = 0;
        /// <summary>
        /// Template file name written as the first column of each check record.
        /// </summary>
        private static string currentTemplateFile = null;

        /// <summary>
        /// Set only after Load succeeds; UnLoad clears it so the next property access rereads the
        /// template.
        /// </summary>
        private bool m_loaded = false;
        private String m_name;
        private String m_dispName;
        private String m_tclName;
        private String m_templateName;
        private String m_standard = String.Empty;
        private String m_payloadName = String.Empty;
        private String m_payloadDisplayName = String.Empty;
        private FieldStructInfo m_header;
        private FieldBaseInfo m_footer;
        private int m_optimalFrameSize = 0;
        private List<TranslatorTagInfo> m_translatorTags = new List<TranslatorTagInfo>();
        /// <summary>
        /// Filled from &lt;lookup&gt; elements; keys compare case-sensitively with the default
        /// comparer.
        /// </summary>
        private Dictionary<String, Int32> m_lookupValues = new Dictionary<String, Int32>();
        /// <summary>
        /// Filled only through AddAncestor and AddSuccessor, without duplicates, or replaced by
        /// UnLoad.
        /// </summary>
        private List<ProtocolType> m_ancestors = new List<ProtocolType>();
        private List<ProtocolType> m_successors = new List<ProtocolType>();

        public static void ResetCustomTemplates()
        {
        }

        /// <summary>
        /// Finds a registered type by lowercased name. If none exists and create is true, a new
        /// unloaded instance is made, but only for names ending in ".xml"; the name becomes its
        /// template name, and it has no protocol, display or TCL name yet. In every other case the
        /// result is null, and name must be non-null.
        /// </summary>
        internal static ProtocolType GetProtocolType(String name, Boolean create)
        {
            ProtocolType result;
            lock (ms_lock)
            {
                // Lowercasing first means "IP.XML" and "ip.xml" resolve to the same entry and
                // makes the .xml test case-insensitive.
                name = name.ToLower();

                result = null;
                ms_loadedTypes.TryGetValue(name, out result);
                if (result == null && name.EndsWith(".xml"))
                {
                    if (create)
                    {
                        // The constructor registers the new instance under the template key, so a
                        // second call returns the same object.
                        result = new ProtocolType(null, null, null, name);
                    }
                }
            }
            return result;
        }

        public static ProtocolType GetProtocolType(String name)
        {
            return GetProtocolType(name, true);
        }

        /**
         * Return all the protocols that have ever been loaded as part of this
         * runtime.
         * @return A collection of loaded protocols.
         */
        public static IList<ProtocolType> GetAllProtocols()
        {
            IList<LayerInfo> temp = LayerInfo.Layers;

            // ms_loadedTypes can hold one instance under two keys, so this set makes each instance
            // appear once, in the order first met.
            Dictionary<ProtocolType, ProtocolType> cachedTypes = new Dictionary<ProtocolType, ProtocolType>();
            List<ProtocolType> result = new List<ProtocolType>();
            // The lock covers only the foreach below; the returned read-only list is a snapshot
            // built under it.
            lock (ms_lock)
            foreach (ProtocolType type in ms_loadedTypes.Values)
            {
                if (!cachedTypes.ContainsKey(type))
                {
                    result.Add(type);
                    cachedTypes[type] = type;
                }
            }

            return result.AsReadOnly();
        }

        /**
         * Return the griddable fields in all protocols
         */
        public static IList<FieldBaseInfo> GetAllGriddableFields()
        {
            // The cache is built once from the protocols registered at that moment and reused
            // until UnLoad sets it back to null. ms_lock is re-entrant, so the nested locks in
            // GetAllProtocols, and in the Load calls triggered by GetAllFields, do not block this
            // thread.
            lock (ms_lock)
            {
                if (ms_griddableFields == null)
                {
                    IList<ProtocolType> allProtocols = GetAllProtocols();
                    List<FieldBaseInfo> griddableFields = new List<FieldBaseInfo>();
                    foreach (ProtocolType type in allProtocols)
                    {
                        // GetAllFields reads Header and Footer, so this loads every registered
                        // template not yet loaded; a template that fails to load throws out of
                        // this method.
                        FieldBaseInfo[] allFields = type.GetAllFields();
                        foreach (FieldBaseInfo field in allFields)
                        {
                            if (field.Griddable)
                            {
                                griddableFields.Add(field);
                            }
                        }
                    }

                    ms_griddableFields = griddableFields.AsReadOnly();
                }
                return ms_griddableFields;
            }
        }

        /**
         * Return the fields in all protocols that are Writeable
         */
        public static IList<FieldBaseInfo> GetAllWriteableFields()
        {
            lock (ms_lock)
            {
                if (ms_writeableFields == null)
                {
                    IList<ProtocolType> allProtocols = GetAllProtocols();
                    List<FieldBaseInfo> writeableFields = new List<FieldBaseInfo>();
                    foreach (ProtocolType type in allProtocols)
                    {
                        FieldBaseInfo[] allFields = type.GetAllFields();
                        foreach (FieldBaseInfo field in allFields)
                        {
                            // A FieldInfo counts only when it is not ReadOnly, while every
                            // FieldChoiceInfo is included.
                            FieldInfo fieldInfo = field as FieldInfo;
                            if (fieldInfo != null && !fieldInfo.ReadOnly)
                            {
                                writeableFields.Add(fieldInfo);
                            }
                            FieldChoiceInfo fieldChoiceInfo = field as FieldChoiceInfo;
                            if (fieldChoiceInfo != null)
                            {
                                writeableFields.Add(fieldChoiceInfo);
                            }
                        }
                    }

                    ms_writeableFields = writeableFields.AsReadOnly();
                }
                return ms_writeableFields;
            }
        }

        public static bool IsNameCheckRun()
        {
            return false;
        }
        
        /// <summary>
        /// Log the errors found in the current template
        /// </summary>
        private static void LogValidatorErrorCount()
        {
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(checkFileName, true))
            {
                file.WriteLine("----------------------------------------------------");
                file.WriteLine("Errors: {0}", validatorErrorCount);
                file.WriteLine("----------------------------------------------------");
                file.Flush();
            }
        }

        /// <summary>
        /// Log the total errors for all templates
        /// </summary>
        public static void LogTotalErrorCount()
        {
            // The current template's count is rolled into the total and reset before the total is
            // written, so a second call in a row adds nothing.
            ProtocolType.totalErrorCount += ProtocolType.validatorErrorCount;
            ProtocolType.validatorErrorCount = 0;
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(checkFileName, true))
            {
                file.WriteLine("-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x");
                file.WriteLine("Total Errors: {0}", totalErrorCount);
                file.WriteLine("-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x-x");
                file.Flush();
            }
        }

        /// <summary>
        /// Log a new template file that is about to be config checked
        /// </summary>
        /// <param name="file"></param>
        public static void LogTemplateFile(string file)
        {
            using (System.IO.StreamWriter outfile = new System.IO.StreamWriter(checkFileName, true))
            {
                outfile.WriteLine("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
                // A null file name still produces a framed entry in the file.
                if (file == null)
                {
                    outfile.WriteLine("file name is empty, WTF?");
                }
                else
                {
                    outfile.WriteLine(file);
                }
                outfile.WriteLine("xxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxxx");
                outfile.Flush();
            }   
        }

        /// <summary>
        /// Starts checking a new template: rolls the previous template's error count into the
        /// total, then tags later records with templateFile.
        /// </summary>
        public static void CheckName(string dname, string name, string templateFile)
        {
            ProtocolType.totalErrorCount += ProtocolType.validatorErrorCount;
            ProtocolType.validatorErrorCount = 0;
            currentTemplateFile = templateFile;
            CheckName(dname, name);
        }

        public static void CheckName(string dname, string name)
        {
            // A null display name is noted, but the name check below still runs.
            if (dname == null)
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(checkFileName, true))
                {
                    file.WriteLine("displayName is empty!!!");
                    file.Flush();
                }
            }

            // DoCheck returns null for a valid name and an error message otherwise; each message
            // becomes one tab-separated line: template, display name, name, message.
            string check = ProtocolType.DoCheck(name);

            if (check == null)
                return; //this is valid name :)

            ProtocolType.validatorErrorCount++;
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(checkFileName, true))
            {
                file.WriteLine("{0}\t{1}\t{2}\t{3}", currentTemplateFile, dname, name, check);
                file.Flush();
            }
        }

        /// <summary>
        /// Same flow as CheckName, but the value column holds the default value and the format name
        /// joined by a colon, e.g. "1.2.3:vfIPv4".
        /// </summary>
        public static void CheckDefVal(string dname, string defVal, MVValueFormat format)
        {
            if (dname == null)
            {
                using (System.IO.StreamWriter file = new System.IO.StreamWriter(checkFileName, true))
                {
                    file.WriteLine("displayName is empty!!!");
                    file.Flush();
                }
            }

            string check = ProtocolType.DoDefValCheck(defVal, format);

            if (check == null)
                return; //this is valid value :)

            ProtocolType.validatorErrorCount++;
            using (System.IO.StreamWriter file = new System.IO.StreamWriter(checkFileName, true))
            {
                file.WriteLine("{0}\t{1}\t{2}\t{3}", currentTemplateFile, dname, defVal + ":" + format.ToString(), check);
                file.Flush();
            }
        }

        /// <summary>
        /// Checks only the shape of a default value by counting separators, not the numbers in it,
        /// and defVal must be non-null. Any format not listed here returns "Unexpected format".
        /// </summary>
        private static string DoDefValCheck(string defVal, MVValueFormat format)
        {
            switch (format)
            {
                case MVValueFormat.vfUnsignedInt:
                case MVValueFormat.vfUnsignedInt10:
                    {
                        // For example, "10" passes, while "1.0" or "0:1" is rejected.
                        if (defVal.Contains(":") || defVal.Contains("."))
                        {
                            return "Incorrect format";
                        }
                        break;
                    }
                case MVValueFormat.vfIPv4:
                case MVValueFormat.vfSubnetMask:
                    {
                        if (defVal.Split('.').Length != 4 && defVal != "0")
                        {
                            return "Incorrect format";
                        }
                        break;
                    }
                case MVValueFormat.vfIPv6:
                    {
                        // Accepted if there are 8 colon-separated groups, if "::" occurs exactly
                        // once ("fe80::1" splits into 2), or if the value is "0"; "1:2:3" fails
                        // all three tests.
                        if (defVal.Split(':').Length != 8 && defVal.Split(new string[] { "::" }, StringSplitOptions.None).Length != 2 && defVal != "0")
                        {
                            return "Incorrect format";
                        }
                        break;
                    }
                case MVValueFormat.vfMac:
                case MVValueFormat.vfOctetString:
                case MVValueFormat.vfMplsHex:
                case MVValueFormat.vfTimeStamp:
                    {
                        // All four formats expect six colon-separated parts, as in
                        // "00:11:22:33:44:55", or the value "0".
                        if (defVal.Split(':').Length != 6 && defVal != "0")
                        {
                            return "Incorrect format";
                        }
                        break;
                    }
                default:
                    return "Unexpected format";
            }

            //if we get here that means we got this format right :)

            return null;
        }

        /// <summary>
        /// Check the tcl name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static string DoCheck(string name)
        {
            // Rules are applied in order and the first failure is returned: non-null, non-empty,
            // first character not upper case, first character a letter, then every character a
            // letter or digit. "ipv4Src" passes, "Ipv4" fails the case rule, "4ip" fails the
            // letter rule and "ip_src" fails the last rule.
            if (name == null)
            {
                return "tclName passed is null";
            }
            if (name.Length == 0)
            {
                return "tclName passed is empty";
            }
            if (char.IsUpper(name[0]))
            {
                return "Name can't be starting with upper case";
            }
            if (!char.IsLetter(name[0]))
            {
                return "Name has to start with letter";
            }

            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c))
                {
                    return "Only letters and digits are allowed in name";
                }
            }

            //if we are here we are OK
            return null;
        }

        /// <summary>
        /// Flattens a protocol's header fields and footer into a map from field Id to field info;
        /// reading Fields and Footer loads the template if needed. A later field whose Id is
        /// already present replaces the earlier one.
        /// </summary>
        public static Dictionary<string, FieldBaseInfo> GetFields(ProtocolType type)
        {
            Dictionary<string, FieldBaseInfo> fl = new Dictionary<string, FieldBaseInfo>();
            foreach (FieldBaseInfo fb in type.Fields)
            {
                EnumerateFields(fl, fb);
            }
            EnumerateFields(fl, type.Footer);

            return fl;
        }

        //Enumerate fields organised in a list (Id, FieldBase) and returns a bool
        private static Boolean EnumerateFields(Dictionary<string, FieldBaseInfo> fieldList, FieldBaseInfo fieldBase)
        {
            if (fieldBase != null)
            {
                if (fieldBase.GetType() == typeof(FieldContainerInfo))
                {
                    foreach (FieldBaseInfo child in ((FieldContainerInfo)fieldBase).Fields)
                    {
                        EnumerateFields(fieldList, child);
                    }
                }
                else if (fieldBase.GetType() == typeof(TranslatorTagInfo))
                {
                    foreach (FieldBaseInfo child in ((TranslatorTagInfo)fieldBase).Fields)
                    {
                        EnumerateFields(fieldList, child);
                    }
                }
                else if (fieldBase.GetType() == typeof(FieldStructInfo))
                {
                    foreach (FieldBaseInfo child in ((FieldStructInfo)fieldBase).Fields)
                    {
                        EnumerateFields(fieldList, child);
                    }
                }
                else if (fieldBase.GetType() == typeof(FieldChoiceInfo))
                {
                    foreach (FieldBaseInfo child in ((FieldChoiceInfo)fieldBase).Fields)
                    {
                        EnumerateFields(fieldList, child);
                    }
                }
                else if (fieldBase.GetType() == typeof(AtmL2HeaderInfo))
                {
                    foreach (FieldBaseInfo child in ((AtmL2HeaderInfo)fieldBase).Fields)
                    {
                        EnumerateFields(fieldList, child);
                    }
                }
                else
                {
                    for (FieldBaseInfo temp = fieldBase; temp != null; temp = temp.Parent)
                    {
                        fieldList[temp.Id] = temp;
                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Looks up or creates the type for a template, then fills in any of its names that are
        /// still null; names already set are never overwritten. Empty strings count as null, and
        /// template must be non-null. The lookup tries the lowercased template first, then the
        /// lowercased name.
        /// </summary>
        internal static ProtocolType GetProtocolType(String name, String dname, String tclName, String template)
        {
            lock (ms_lock)
            {
                // Do Null checks first
                if (null != name && name.Length == 0)
                {
                    name = null;
                }

                if (null != dname && dname.Length == 0)
                {
                    dname = null;
                }

                if (null != tclName)
                {
                    if (tclName.Length == 0)
                    {
                        tclName = null;
                    }
                }

                template = template.ToLower();
                ProtocolType result = null;
                ms_loadedTypes.TryGetValue(template, out result);

                // If the template is not registered, an instance already registered under the same
                // protocol name is reused, and the template key is not added for it.
                if (null == result && null != name)
                {
                    ms_loadedTypes.TryGetValue(name.ToLower(), out result);
                }

                if (null == result)
                {
                    result = new ProtocolType(name, dname, tclName, template);
                }

                // Example: a type first created by GetProtocolType("ip.xml") has no names, and a
                // later call with name "IPv4" sets m_name here. The registry key for a name is
                // added only by the constructor or by Load.
                if (null == result.m_name && null != name)
                {
                    result.m_name = name;
                }

                if (null == result.m_dispName && null != dname)
                {
                    result.m_dispName = dname;
                }

                if (null == result.m_tclName && null != tclName)
                {
                    result.m_tclName = tclName;
                }

                return result;
            }
        }

        /// <summary>
        /// Private, so every instance is created under ms_lock by a GetProtocolType overload and
        /// registered at once; an existing entry under the same key is replaced.
        /// </summary>
        private ProtocolType(String name, String dname, String tclName, String template)
        {
            m_name = name;
            m_dispName = dname;
            m_tclName = tclName;
            m_templateName = template;
            ms_loadedTypes[m_templateName] = this;
            if (null != m_name)
            {
                ms_loadedTypes[m_name.ToLower()] = this;
            }
        }


        /**
         * Return a header object which is an empty Field with the appropriate
         * sub-fields.
         * @throws ProtocolTemplateFileNotFound
         * @return The header
         */
        public FieldStructInfo Header
        {
            get
            {
                // Loading on first access means this and most properties below can throw if the
                // template file is missing or malformed.
                if (!m_loaded)
                {
                    Load();
                }
                return m_header;
            }
        }

        /**
         * Return a footer object which is an empty Field with the appropriate
         * sub-fields.
         * @throws ProtocolTemplateFileNotFound
         * @return The footer
         */
        public FieldBaseInfo Footer
        {
            get
            {
                if (!m_loaded)
                {
                    Load();
                }
                return m_footer;
            }
        }

        public int OptimalFrameSize
        {
            get
            {
                if (!m_loaded)
                {
                    Load();
                }
                return m_optimalFrameSize;
            }
        }

        public IList<TranslatorTagInfo> TranslatorTags
        {
            get
            {
                if (!m_loaded)
                {
                    Load();
                }
                // A read-only view over the live list, not a copy.
                return m_translatorTags.AsReadOnly();
            }
        }

        /// <summary>
        /// Returns the first tag whose Name matches case-insensitively, or null if none matches.
        /// </summary>
        public TranslatorTagInfo FindTranslatorTag(String name)
        {
            if (!m_loaded)
            {
                Load();
            }
            foreach (TranslatorTagInfo tag in m_translatorTags)
            {
                if (tag.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return tag;
                }
            }
            return null;
        }

        public IList<FieldBaseInfo> Fields
        {
            get
            {
                // Going through Header triggers Load if needed.
                return Header.Fields;
            }
        }

        /**
         * The name of this protocol.
         */
        public String Name
        {
            get
            {
                // Must be done after load to handle <alias>
                if (null == m_name)
                {
                    // Loads only while m_name is null, not based on m_loaded, so a name supplied
                    // to GetProtocolType is returned without reading the template; Load replaces
                    // it with the template's name attribute.
                    Load();
                }
                return m_name;
            }
        }

        public String Standard
        {
            get
            {
                if (!m_loaded)
                {
                    Load();
                }
                return m_standard;
            }
        }

        /**
         * Get the display name of this protocol.
         * Can be used to identify protocols (like client side GUIs) and should
         * appear this way on GUIs.
         */
        public String DisplayName
        {
            get
            {
                // Must be done after load to handle <alias>
                if (null == m_dispName)
                {
                    // Same rule as Name: a display name already supplied is returned without
                    // loading.
                    Load();
                }

                return m_dispName;
            }
        }

        public String TCLName
        {
            get
            {
                // Must be done after load to handle <alias>
                if (null == m_tclName)
                {
                    Load();
                }

                return m_tclName;
            }
        }

        /**
         * @return The name of the template that this is loaded from
         */
        public String TemplateName
        {
            get
            {
                return m_templateName;
            }
        }

        /**
         * @return The name of the payload fields placement holder
         */
        public String PayloadName
        {
            get
            {
                if (!m_loaded)
                {
                    Load();
                }

                return m_payloadName;
            }
        }

        public String PayloadDisplayName
        {
            get
            {
                if (!m_loaded)
                {
                    Load();
                }

                return m_payloadDisplayName;
            }
        }

        public LayerInfo Layer
        {
            get
            {
                return LayerInfo.GetLayer(this);
            }
        }

        public string LayerName
        {
            get
            {
                LayerInfo layer = Layer;
                if (null == layer)
                {
                    // No layer gives an empty string rather than null.
                    return string.Empty;
                }
                return layer.Name;
            }
        }

        public IList<ProtocolType> Ancestors
        {
            get
            {
                // EnsureLoaded runs before the list is read, and the caller gets a read-only view
                // rather than a copy.
                LayerInfo.EnsureLoaded();
                return m_ancestors.AsReadOnly();
            }
        }

        public IList<ProtocolType> Successors
        {
            get
            {
                LayerInfo.EnsureLoaded();
                return m_successors.AsReadOnly();
            }
        }

        internal void AddSuccessor(ProtocolType successor)
        {
            // Contains keeps each successor at most once.
            if (!m_successors.Contains(successor))
            {
                m_successors.Add(successor);
            }
        }

        internal void AddAncestor(ProtocolType ancestor)
        {
            if (!m_ancestors.Contains(ancestor))
            {
                m_ancestors.Add(ancestor);
            }
        }

        /// <summary>
        /// Returns a pre-order list of the header and its descendants, then the footer and its
        /// descendants. Unlike GetFields, containers themselves are included, and because of the
        /// as-cast the recursion follows any FieldContainerInfo, including subclasses.
        /// </summary>
        public FieldBaseInfo[] GetAllFields()
        {
            List<FieldBaseInfo> result = new List<FieldBaseInfo>();
            GetAllFields(Header, result);
            GetAllFields(Footer, result);
            return result.ToArray();
        }

        private static void GetAllFields(FieldBaseInfo field, List<FieldBaseInfo> result)
        {
            if (null != field)
            {
                result.Add(field);
                FieldContainerInfo container = field as FieldContainerInfo;
                if (null != container)
                {
                    foreach (FieldBaseInfo child in container.Fields)
                    {
                        GetAllFields(child, result);
                    }
                }
            }
        }

        /// <summary>
        /// Loads if needed, then matches the name exactly (case-sensitive); an unknown name returns
        /// false with result 0.
        /// </summary>
        public bool GetLookupValue(String name, out Int32 result)
        {
            if (!m_loaded)
            {
                Load();
            }
            return m_lookupValues.TryGetValue(name, out result);
        }

        /// <summary>
        /// Returns the instance to the unloaded state so the next property access rereads the
        /// template. This instance's registry entries are kept. The shared griddable and writeable
        /// caches are dropped because they may hold this protocol's fields.
        /// </summary>
        internal void UnLoad()
        {
            lock (ms_lock)
            {
                m_loaded = false;
                m_name = null;
                m_tclName = null;
                m_standard = String.Empty;
                m_dispName = null;
                m_payloadName = String.Empty;
                m_payloadDisplayName = String.Empty;
                m_header = null;
                m_footer = null;
                m_translatorTags = new List<TranslatorTagInfo>();
                m_lookupValues = new Dictionary<String, Int32>();
                m_ancestors = new List<ProtocolType>();
                m_successors = new List<ProtocolType>();
                ms_griddableFields = null;
                ms_writeableFields = null;
            }
        }

        /// <summary>
        /// Reads and parses the template once under ms_lock: concurrent callers wait, and later
        /// callers return at the m_loaded check. On any failure the error is logged, the template
        /// key is removed from the registry and the exception is rethrown. As a result, a later
        /// lookup by template name makes a new instance instead of returning this one.
        /// </summary>
        internal void Load()
        {
            lock (ms_lock)
            {
                if (m_loaded)
                {
                    return;
                }
                try
                {
                    // Load template path from installation tree first.
                    String filePath = Path.GetFullPath(Path.Combine(ms_templateDirectory, m_templateName));
                    if (!File.Exists(filePath))
                    {
                        // If it's not there, then try to load it from the user's custom template directory.
                        filePath = Path.GetFullPath(Path.Combine(ms_userTemplateDirectory, m_templateName));
                    }

                    if (!File.Exists(filePath))
                    {
                        // The exception carries the user-directory path, since that was the last
                        // one tried.
                        throw new Shared.TrafficUtils.ProtocolTemplateFileNotFound(filePath);
                    }

                    XmlDocument doc = new XmlDocument();
                    doc.Load(filePath);

                    if ((null == doc.DocumentElement) || (doc.DocumentElement.Name != "protocol"))
                    {
                        throw new ParsingException("Template must start with <protocol> node");
                    }

                    // GetAttribute yields an empty string for a missing attribute, so these fields
                    // are never null after this point.
                    m_standard = TmpGUILib.IxXmlNode.Intern(doc.DocumentElement.GetAttribute("standard"));
                    m_dispName = TmpGUILib.IxXmlNode.Intern(doc.DocumentElement.GetAttribute("displayName"));
                    m_name = TmpGUILib.IxXmlNode.Intern(doc.DocumentElement.GetAttribute("name"));
                    m_tclName = TmpGUILib.IxXmlNode.Intern(doc.DocumentElement.GetAttribute("tclName"));

                    String optimalFrameSize = TmpGUILib.IxXmlNode.Intern(doc.DocumentElement.GetAttribute("optimalFrameSize"));
                    // A missing or non-numeric optimalFrameSize leaves the value at 0, since
                    // TryParse writes 0 on failure.
                    Int32.TryParse(optimalFrameSize, out m_optimalFrameSize);

                    if (m_name.Length == 0)
                    {
                        throw new ParsingException("Protocol \"name\" attribute is required");
                    }

                    // Add this protocol to our collection.

                    ms_loadedTypes[m_name.ToLower()] = this;

                    List<XmlElement> headerNodes = new List<XmlElement>();
                    List<XmlElement> footerNodes = new List<XmlElement>();

                    // Field elements before the <payload> element belong to the header and those
                    // after it to the footer; <payload> also supplies the payload name and display
                    // name.
                    bool footer = false;
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (null == node)
                            continue;

                        if (node.NodeType != XmlNodeType.Element)
                            continue;

                        XmlElement element = node as XmlElement;

                        if (FieldBaseInfo.IsFieldBaseNode(element.Name))
                        {
                            if (footer)
                            {
                                footerNodes.Add(element);
                            }
                            else
                            {
                                headerNodes.Add(element);
                            }
                        }
                        else if (element.Name == "payload")
                        {
                            m_payloadName = TmpGUILib.IxXmlNode.Intern(element.GetAttribute("name"));
                            m_payloadDisplayName = TmpGUILib.IxXmlNode.Intern(element.GetAttribute("displayName"));
                            footer = true;
                        }

                        /**
                         * <lookup
                         *     value="5"
                         *     lookupName="Ipmv4"/>
                         * causes the name "Ipmv4" to return 5.
                         */
                        if (element.Name == "lookup")
                        {
                            String valString = TmpGUILib.IxXmlNode.Intern(element.GetAttribute("value"));
                            if (valString != String.Empty)
                            {
                                int val = 0;
                                bool parseResult = false;
                                // A value starting with "0x" in any case is parsed as hex from the
                                // remaining digits, so "0x1F" gives 31; anything else is parsed as
                                // decimal. Values that are empty or cannot be parsed are skipped.
                                if (valString.ToLower().IndexOf("0x") == 0)
                                {
                                    parseResult = Int32.TryParse(valString.Substring(2, valString.Length - 2), System.Globalization.NumberStyles.HexNumber, null, out val);
                                }
                                else
                                {
                                    parseResult = Int32.TryParse(valString, out val);
                                }
                                if (true == parseResult)
                                {
                                    // Add throws on a repeated lookupName, which sends the whole
                                    // load to the catch below.
                                    m_lookupValues.Add(TmpGUILib.IxXmlNode.Intern(element.GetAttribute("lookupName")), val);
                                }
                            }
                        }
                    }

                    // With no footer nodes m_footer stays null; a single node becomes the footer
                    // directly; several are wrapped in a struct named "footer".
                    if (footerNodes.Count == 1)
                    {
                        m_footer = FieldBaseInfo.Create(0, this, null, footerNodes[0]);
                    }
                    else if (footerNodes.Count > 1)
                    {
                        // We need a container to hold the footer
                        FieldStructInfo container = new FieldStructInfo(this, "footer", DisplayName + " Footer");
                        container.ParseChildren(footerNodes);
                        m_footer = container;
                    }

                    // Leading translatorTag elements without child fields are moved into
                    // m_translatorTags. The first non-tag element, or a tag that has fields, stops
                    // the loop and stays in the header list.
                    while (headerNodes.Count > 0)
                    {
                        if (headerNodes[0].Name != "translatorTag")
                        {
                            break;
                        }

                        TranslatorTagInfo tag = TranslatorTagInfo.Parse(0, this, null, headerNodes[0]);
                        if (tag.Fields.Count > 0)
                        {
                            break;
                        }

                        m_translatorTags.Add(tag);
                        headerNodes.RemoveAt(0);
                    }

                    // A single remaining node is used as the header only if it yields a
                    // FieldStructInfo. Otherwise, and with zero or several nodes, the nodes are
                    // parsed into a new struct named "header".
                    if (headerNodes.Count == 1)
                    {
                        m_header = FieldBaseInfo.Create(0, this, null, headerNodes[0]) as FieldStructInfo;
                    }
                    if (null == m_header)
                    {
                        m_header = new FieldStructInfo(this, "header", DisplayName + " Header");
                        m_header.ParseChildren(headerNodes);
                    }

                    // Set last, so a failure anywhere above leaves the instance unloaded, and the
                    // next access on it tries again.
                    m_loaded = true;
                }
                catch (Exception ioe)
                {
                    Log.Error(ioe);
                    ms_loadedTypes.Remove(TemplateName);
                    throw;
                }
            }
        }
    }
}
