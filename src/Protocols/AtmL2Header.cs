/*
 * Represents an ATM layer-2 header field as a structure of child fields plus a free-form
 * string-to-string attribute map. The map starts from the info type's Attributes and is rebuilt
 * from the XML node's attributes by _Load. Both Save overloads write it out: as XML attributes
 * next to nodeId and the children's saved nodes, or as key/value string pairs after the base
 * binary data. Reads of the map take a reader lock on SyncRoot, and changes to it take a writer
 * lock.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.Xml;
using System.IO;
using TmpGUILib;
using DortaVo.Shared;


namespace DortaVo.Traffic.Middleware.Protocols
{
    public class AtmL2Header : FieldStruct
    {
        /// <summary>
        /// Maps attribute names to values; replaced in the constructor and in Copy, cleared and
        /// refilled in _Load.
        /// </summary>
        private Dictionary<String, String> m_attributes = new Dictionary<String, String>();

        public AtmL2Header(AtmL2HeaderInfo type, ProtocolPacket protocol, FieldBase parent)
            : base(type, protocol, parent)
        {
            m_attributes = type.Attributes;
        }

        internal override string XmlTagName
        {
            get
            {
                return "AtmL2Header";
            }
        }

        public Dictionary<String, String> Attributes
        {
            get
            {
                return m_attributes;
            }
        }

        public AtmL2HeaderInfo Type
        {
            get
            {
                return base.Type as AtmL2HeaderInfo;
            }
        }

        /**
         * Init this object by reading data from this node
         * @param root The node to init from
         */
        internal override void _Load(IxXmlNode root, eSerializationOptions options)
        {
            using (var writerLock = new WriterLock(SyncRoot))
            {
                base._Load(root, options);
                // Clearing first means attributes absent from the new node do not survive from an
                // earlier load.
                m_attributes.Clear();
                foreach (DictionaryEntry entry in root.Attributes)
                {
                    // Indexer assignment rather than Add, so a key already present is overwritten
                    // instead of throwing.
                    m_attributes[(String)entry.Key] = (String)entry.Value;
                }
            }
        }

        /**
	     * Save this field with the appropriate data
	     * @return The node we saved the data in
	     */
        public override IxXmlNode Save(eSerializationOptions options)
        {
            using (var readerLock = new ReaderLock(SyncRoot))
            {
                IxXmlNode result = IxXmlNode.Create("AtmL2Header");
                foreach (KeyValuePair<String, String> attribute in m_attributes)
                {
                    result.SetAttribute(attribute.Key, attribute.Value);
                }
                // nodeId is set after the stored attributes and carries this field's Id in
                // XML-safe text form.
                result.SetAttribute("nodeId", XmlConvert.ToString(this.Id));
                foreach (FieldBase field in Fields)
                {
                    // Children are appended in Fields order, each serialised with the same
                    // options.
                    result.AddChildInBack(field.Save(options));
                }
                return result;
            }
        }

        /**
         * Save this field with the appropriate data to the writer
         */
        public override void Save(BinaryWriter writer, eSerializationOptions options)
        {
            using (var readerLock = new ReaderLock(SyncRoot))
            {
                base.Save(writer, options);
                // Each pair is written as two length-prefixed strings, key then value, in the
                // dictionary's enumeration order, after the base class data.
                foreach (KeyValuePair<String, String> attribute in m_attributes)
                {
                    writer.Write(attribute.Key);
                    writer.Write(attribute.Value);
                }
            }
        }

        public override void Copy(FieldBase other)
        {
            using (WriterLock wLock = new WriterLock(SyncRoot))
            {
                base.Copy(other);
                // Throws InvalidCastException if other is not an AtmL2Header; by then the base
                // copy has already run.
                AtmL2Header otherField = (AtmL2Header)other;
                // A new dictionary is built so that later changes to either object's attributes do
                // not affect the other.
                m_attributes = new Dictionary<string, string>(otherField.m_attributes);
            }
        }
    }
}
