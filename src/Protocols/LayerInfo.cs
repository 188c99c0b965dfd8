/*
 * Keeps a process-wide registry of protocol layers read lazily from two XML templates, the user
 * template first and then the master template. Both loads append to one shared layer list and fill
 * a map from template name to owning layer. Loading runs once under a static lock until a file
 * watcher on the user template directory invalidates it. A change to user-template.xml discards
 * the registry so the next access reloads it. A change to any other XML file unloads the matching
 * protocol type. Template loading also registers valid ancestors and successors, and can
 * optionally run name and default-value checks.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

using Ixlevik.RpFramework.Logging;

namespace DortaVo.Traffic.Middleware.Protocols
{
    /// <summary>
    /// Represents a protocol layer loaded from the master templates.
    /// </summary>
    public class LayerInfo
    {
        /// <summary>
        /// Protocols listed in this layer's element, in document order.
        /// </summary>
        private List<ProtocolType> m_protocols = new List<ProtocolType>();
        private string m_name;

        /// <summary>
        /// Set only after both templates load; cleared by the watcher when the user template
        /// changes.
        /// </summary>
        private static bool ms_loaded = false;

        private static List<LayerInfo> ms_layers = new List<LayerInfo>();
        /// <summary>
        /// Maps a protocol template name to its layer; a later registration of the same name
        /// replaces the earlier one.
        /// </summary>
        private static Dictionary<string, LayerInfo> ms_protocolLayer = new Dictionary<string, LayerInfo>();

        /// <summary>
        /// Created once and kept even when the directory cannot be watched.
        /// </summary>
        private static FileSystemWatcher m_watcher = null;

        /// <summary>
        /// Guards loading, lookups and watcher-driven resets.
        /// </summary>
        private static object ms_lock = new object();
        /// <summary>
        /// Returns the layers loaded from the configuration file.
        /// </summary>
        public static IList<LayerInfo> Layers
        {
            get
            {
                if (!ms_loaded)
                    EnsureLoaded();

                // Returns a read-only view of the current list; after a reset, a view obtained
                // earlier still shows the old list.
                return ms_layers.AsReadOnly();
            }
        }

        /// <summary>
        /// The layer's name.
        /// </summary>
        public string Name { get { return m_name; } }
        /// <summary>
        /// The protocols this layer contains.
        /// </summary>
        public IList<ProtocolType> Protocols { get { return m_protocols.AsReadOnly(); } }

        /// <summary>
        /// Returns null when the protocol's template name was not listed in any layer.
        /// </summary>
        internal static LayerInfo GetLayer(ProtocolType protocol)
        {
            LayerInfo res = null;
            lock (ms_lock)
            {
                if (!ms_loaded)
                    EnsureLoaded();

                ms_protocolLayer.TryGetValue(protocol.TemplateName, out res);
            }
            return res;
        }

        internal static void EnsureLoaded()
        {
            lock (ms_lock)
            {
                // Checked again inside the lock, so concurrent callers load the templates only
                // once.
                if (ms_loaded) return;

                if (m_watcher == null)
                {
                    m_watcher = new FileSystemWatcher();

                    // The file name is combined and then stripped to get the full directory path
                    // of the user template.
                    string dirName = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(ProtocolType.ms_userTemplateDirectory, "user-template.xml")));

                    if (!Directory.Exists(dirName))
                    {
                        try
                        {
                            Directory.CreateDirectory(dirName);
                        }
                        catch (Exception ex)
                        {
                            // A failure is only logged; the check below then skips watching.
                            Log.Warning("Unable to create User template directory: {0}", ex.Message);
                        }
                    }

                    if (Directory.Exists(dirName))
                    {
                        m_watcher.Path = dirName;
                        // Only XML files in that directory raise Changed or Created events.
                        m_watcher.Filter = "*.xml";

                        m_watcher.Changed += new FileSystemEventHandler(OnCustomTemplateChanged);
                        m_watcher.Created += new FileSystemEventHandler(OnCustomTemplateChanged);
                        m_watcher.EnableRaisingEvents = true;
                    }
                }

                // First load user master template
                string fullName = Path.GetFullPath(Path.Combine(ProtocolType.ms_userTemplateDirectory, "user-template.xml"));
                // Loading order matters: layers from the user template come first in Layers, and
                // master-template layers overwrite the template-to-layer entries for the same
                // names.
                LoadMasterTemplate(fullName);

                // Then the default template
                fullName = Path.GetFullPath(Path.Combine(ProtocolType.ms_templateDirectory, "master-template.xml"));
                LoadMasterTemplate(fullName);

                // Set only after both files are processed.
                ms_loaded = true;
            }
        }

        /// <summary>
        /// Runs on the watcher's thread, so it takes the same lock as loading.
        /// </summary>
        private static void OnCustomTemplateChanged(object source, FileSystemEventArgs e)
        {
            lock (ms_lock)
            {
                // The file name is compared case-insensitively by lowering it.
                if (e.Name.ToLower() == "user-template.xml")
                {
                    // Master template changed:
                    ms_loaded = false;
                    // Fresh collections replace the old ones instead of clearing them, and
                    // ms_loaded is false, so the next access reloads both templates.
                    ms_layers = new List<LayerInfo>();
                    ms_protocolLayer = new Dictionary<string, LayerInfo>();
                }
                else
                {
                    // Any other changed XML file is treated as a protocol template and unloaded if
                    // a protocol type is found for its name.
                    ProtocolType pt = ProtocolType.GetProtocolType(e.Name, false);
                    if (pt != null)
                        pt.UnLoad();
                }
            }
        }

        private static void LoadMasterTemplate(string file)
        {
            // A missing template file is skipped silently.
            if (!File.Exists(file))
                return;

            XmlDocument doc = new XmlDocument();
            doc.Load(file);

            // Top-level elements are dispatched by name, and unrecognised elements are ignored.
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                if (el != null)
                {
                    if (el.Name == "protocolItems")
                        LoadLayers(el);
                    if (el.Name == "ValidEncapsupations")
                        LoadValidEncapsupations(el);
                    if (el.Name == "IxViewMappings")
                        EtherealMap.Load(el);
                }
            }

            // When name checking is enabled, each template name mapped to a layer is matched to
            // the protocol with that name in its layer, keeping the last match. The protocol's
            // names are checked, then each field's names, and the default values of FieldInfo
            // fields, before the total error count is logged.
            if (true == ProtocolType.IsNameCheckRun())
            {
                foreach (var layer in ms_protocolLayer)
                {
                    ProtocolType protocol = null;
                    foreach (var ptl in layer.Value.Protocols)
                    {
                        if (ptl.TemplateName != layer.Key)
                            continue;

                        protocol = ptl;
                    }

                    if (null != protocol)
                    {
                        ProtocolType.CheckName(protocol.DisplayName, protocol.TCLName, protocol.TemplateName);

                        Dictionary<string, FieldBaseInfo> fields = ProtocolType.GetFields(protocol);
                        foreach (var field in fields)
                        {
                            FieldBaseInfo info = field.Value;
                            ProtocolType.CheckName(info.DisplayName, info.TCLName);
                            if (info is FieldInfo)
                                ProtocolType.CheckDefVal(info.DisplayName, (info as FieldInfo).DefaultValue, (info as FieldInfo).MVFormat);
                        }
                    }
                }

                ProtocolType.LogTotalErrorCount();
            }
        }

        private static void LoadLayers(XmlElement node)
        {
            // Each layer element becomes a new LayerInfo appended to the shared list.
            foreach (XmlNode n in node.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                if (el != null && el.Name == "layer")
                    ms_layers.Add(new LayerInfo(el));
            }
        }

        private static void LoadValidEncapsupations(XmlElement node)
        {
            foreach (XmlNode n in node.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                if (el != null && el.Name == "protocolItem")
                    LoadValidEncapsupation(el);
            }
        }

        private static void LoadValidEncapsupation(XmlElement node)
        {
            string name = node.GetAttribute("name");
            string displayName = node.GetAttribute("displayName");
            string tclName = node.GetAttribute("tclName");
            string sourceTemplateId = node.GetAttribute("sourceTemplateId");

            // The protocol is looked up or created from the item's attributes before its
            // neighbours are attached.
            ProtocolType pt = ProtocolType.GetProtocolType(name, displayName, tclName, sourceTemplateId);

            foreach (XmlNode n in node.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                if (el != null)
                {
                    if (el.Name == "AncestorTemplateId")
                    {
                        // Ancestors and successors are resolved by template id alone, with the
                        // other identifying arguments null.
                        ProtocolType ancestor = ProtocolType.GetProtocolType(null, null, null, el.InnerText);
                        pt.AddAncestor(ancestor);
                    }
                    else if (el.Name == "SuccessorTemplateId")
                    {
                        ProtocolType successor = ProtocolType.GetProtocolType(null, null, null, el.InnerText);
                        pt.AddSuccessor(successor);
                    }
                }
            }
        }

        /// <summary>
        /// Each protocolItem child is resolved to a ProtocolType and recorded as belonging to this
        /// layer, replacing any earlier layer for the same template name.
        /// </summary>
        private LayerInfo(XmlElement node)
        {
            m_name = node.GetAttribute("name");
            foreach (XmlNode n in node.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                if (el != null && el.Name == "protocolItem")
                {
                    string name = el.GetAttribute("name");
                    string displayName = el.GetAttribute("displayName");
                    string tclName = el.GetAttribute("tclName");
                    string sourceTemplateId = el.GetAttribute("sourceTemplateId");
                    ProtocolType pt = ProtocolType.GetProtocolType(name, displayName, tclName, sourceTemplateId);
                    m_protocols.Add(pt);
                    ms_protocolLayer[pt.TemplateName] = this;
                }
            }
        }
    }
}
