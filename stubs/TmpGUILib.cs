// Stand-in for the host application's TmpGUILib library: the light XML tree (IxXmlNode),
// its reader, the multi-value XML reader and writer over it, list cloning helpers and the
// in-memory serialization property bag (TmpGUILib.SerializeUtil).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Linq;
using MultiValue;

namespace TmpGUILib
{
    public class IxXmlNode
    {
        private string m_name = string.Empty;
        private string m_text = string.Empty;
        private readonly OrderedDictionary m_attributes = new OrderedDictionary();
        private readonly List<IxXmlNode> m_children = new List<IxXmlNode>();

        /// <summary>Creates a node; it joins the parent's children when the parent builds a tree.</summary>
        public IxXmlNode(IxXmlNode parent)
        {
            if (parent != null && parent.BuildTree)
                parent.AddChildInBack(this);
        }

        public static IxXmlNode Create(string name)
        {
            IxXmlNode node = new IxXmlNode(null);
            node.NodeName = name;
            return node;
        }

        public static string Intern(string text)
        {
            return text == null ? null : string.Intern(text);
        }

        public bool BuildTree { get; set; }

        public IxXmlNode Parent { get; set; }

        public string NodeName { get { return m_name; } set { m_name = value; } }

        public string Text { get { return m_text; } set { m_text = value ?? string.Empty; } }

        public IDictionary Attributes { get { return m_attributes.AsReadOnly(); } }

        public string GetAttribute(string name)
        {
            return GetAttributeOrNull(name) ?? string.Empty;
        }

        public string GetAttributeOrNull(string name)
        {
            return (string)m_attributes[name];
        }

        public bool HasAttribute(string name)
        {
            return m_attributes.Contains(name);
        }

        /// <summary>Sets the attribute; a null value leaves the node without it.</summary>
        public void SetAttribute(string name, string value)
        {
            if (value == null)
                m_attributes.Remove(name);
            else
                m_attributes[name] = value;
        }

        public IxXmlNode FirstChild { get { return m_children.Count > 0 ? m_children[0] : null; } }

        public IxXmlNode[] ChildrenSafe { get { return m_children.ToArray(); } }

        public bool HasChildren { get { return m_children.Count > 0; } }

        public void AddChildInBack(IxXmlNode child)
        {
            child.Parent = this;
            m_children.Add(child);
        }

        public void RemoveChild(IxXmlNode child)
        {
            if (m_children.Remove(child))
                child.Parent = null;
        }

        public IxXmlNode FindChild(string name)
        {
            return m_children.Find(child => child.NodeName == name);
        }

        public IxXmlNode Clone()
        {
            return FromXElement(ToXElement());
        }

        public string Dump()
        {
            return ToXElement().ToString();
        }

        public void Write(XmlWriter writer)
        {
            ToXElement().WriteTo(writer);
        }

        internal XElement ToXElement()
        {
            XElement element = new XElement(m_name);
            foreach (DictionaryEntry attribute in m_attributes)
                element.SetAttributeValue((string)attribute.Key, attribute.Value);
            if (m_text.Length != 0)
                element.Add(m_text);
            foreach (IxXmlNode child in m_children)
                element.Add(child.ToXElement());
            return element;
        }

        internal static IxXmlNode FromXElement(XElement element)
        {
            IxXmlNode node = Create(Intern(element.Name.LocalName));
            foreach (XAttribute attribute in element.Attributes())
                node.SetAttribute(Intern(attribute.Name.LocalName), attribute.Value);
            foreach (XNode child in element.Nodes())
            {
                if (child is XElement)
                    node.AddChildInBack(FromXElement((XElement)child));
                else if (child is XText)
                    node.m_text += ((XText)child).Value;
            }
            if (node.HasChildren)
                node.m_text = node.m_text.Trim();
            return node;
        }
    }

    public static class IxXmlReader
    {
        /// <summary>The tree of the first element in the text, or null when the text holds none.</summary>
        public static IxXmlNode CreateTreeFromString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            XmlReaderSettings settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment };
            using (XmlReader reader = XmlReader.Create(new StringReader(text), settings))
            {
                if (reader.MoveToContent() != XmlNodeType.Element)
                    return null;
                return IxXmlNode.FromXElement((XElement)XNode.ReadFrom(reader));
            }
        }

        public static IxXmlNode CreateTreeFromStream(Stream stream)
        {
            return IxXmlNode.FromXElement(XElement.Load(stream));
        }
    }

    /// <summary>Collects the multiValue element that MVXml.GenerateXml writes.</summary>
    public class IxXmlMVWriter
    {
        internal XElement Result;

        public IxXmlNode GetResult()
        {
            return Result == null ? null : IxXmlNode.FromXElement(Result);
        }
    }

    public class IxXmlMVReader : MVXmlReader
    {
        private readonly IxXmlNode m_node;

        public IxXmlMVReader(IxXmlNode node)
        {
            m_node = node;
        }

        internal override XElement GetElement()
        {
            return m_node.ToXElement();
        }
    }

    public static class MiscUtil
    {
        public static List<T> CloneList<T>(List<T> list) where T : ICloneable
        {
            if (list == null)
                return null;
            return list.ConvertAll(item => (T)item.Clone());
        }

        public static Dictionary<K, V> CloneDictionary<K, V>(Dictionary<K, V> dictionary) where V : ICloneable
        {
            Dictionary<K, V> result = new Dictionary<K, V>();
            foreach (KeyValuePair<K, V> pair in dictionary)
                result[pair.Key] = (V)pair.Value.Clone();
            return result;
        }
    }
}

namespace TmpGUILib.SerializeUtil
{
    public interface IxSerializable
    {
        void GetObjectData(IxSerializeOutInfo info, StreamingContext context);
    }

    public delegate object IxObjectFactory(IxSerializeInInfo info, StreamingContext context);

    /// <summary>The properties an object writes about itself, kept in memory.</summary>
    public class IxSerializeOutInfo
    {
        internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public void AddValue(string name, byte[] value) { m_values[name] = (byte[])value.Clone(); }

        public void AddValue(string name, int value) { m_values[name] = value; }

        public void AddValue(string name, Guid value) { m_values[name] = value; }

        public void AddValue(string name, string value) { m_values[name] = value; }

        /// <summary>Writes the object's own properties in a nested bag.</summary>
        public void AddObject(string name, IxSerializable value, Type type)
        {
            IxSerializeOutInfo nested = new IxSerializeOutInfo();
            value.GetObjectData(nested, new StreamingContext(StreamingContextStates.All));
            m_values[name] = nested;
        }

        public Stream AddStream(string name)
        {
            MemoryStream stream = new MemoryStream();
            m_values[name] = stream;
            return stream;
        }
    }

    /// <summary>Reads back the properties that an IxSerializeOutInfo holds.</summary>
    public class IxSerializeInInfo
    {
        private readonly IxSerializeOutInfo m_out;

        public IxSerializeInInfo(IxSerializeOutInfo written)
        {
            m_out = written;
        }

        public byte[] GetByteArray(string name) { return (byte[])((byte[])m_out.m_values[name]).Clone(); }

        public int GetInt32(string name) { return (int)m_out.m_values[name]; }

        public Guid GetGuid(string name) { return (Guid)m_out.m_values[name]; }

        public bool GetString(string name, out string value)
        {
            object stored;
            m_out.m_values.TryGetValue(name, out stored);
            value = stored as string;
            return value != null;
        }

        public Stream GetStream(string name)
        {
            object stored;
            m_out.m_values.TryGetValue(name, out stored);
            MemoryStream written = stored as MemoryStream;
            return written == null ? null : new MemoryStream(written.ToArray());
        }

        public object GetObject(string name, StreamingContext context, IxObjectFactory factory)
        {
            return factory(new IxSerializeInInfo((IxSerializeOutInfo)m_out.m_values[name]), context);
        }
    }
}
