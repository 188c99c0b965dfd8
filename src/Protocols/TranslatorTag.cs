/*
 * Holds a live translator tag, made of child fields or, when it has none, a detached XML subtree,
 * along with the element's attributes. Its state starts from a TranslatorTagInfo, is refilled by
 * _Load, written by both Save methods and duplicated by Copy. Each of these runs under SyncRoot:
 * changes take the writer lock and reads take the reader lock. The inner XML only counts while
 * Fields is empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using DortaVo.Shared;

namespace DortaVo.Traffic.Middleware.Protocols
{
	public class TranslatorTag : FieldStruct
	{
		private TmpGUILib.IxXmlNode m_innerXml = null;
		private Dictionary<string, string> m_attributes = new Dictionary<string,string>();

		public TranslatorTag(TranslatorTagInfo type, ProtocolPacket protocol, FieldBase parent)
			: base(type, protocol, parent)
		{
			m_innerXml = type.InnerXml;
			// type.Attributes hands back a fresh copy, so this tag's dictionary is its own.
			m_attributes = type.Attributes;
		}

		internal override string XmlTagName
		{
			get { return XmlConstants.TagTranslatorTag; }
		}

		public Dictionary<string, string> Attributes
		{
			// Unlike the type's Attributes, this returns the live dictionary, so changes go
			// straight into what Save writes.
			get { return m_attributes; }
		}

        public TranslatorTagInfo Type
        {
            get { return base.Type as TranslatorTagInfo; }
        }

		internal override void _Load(TmpGUILib.IxXmlNode root, eSerializationOptions options)
		{
			using (new WriterLock(SyncRoot))
			{
				// Cleared first so that a node which now has child fields leaves no stale subtree
				// behind.
				m_innerXml = null;
				base._Load(root, options);
				m_attributes.Clear();
				foreach (DictionaryEntry attribute in root.Attributes)
					m_attributes[(string)attribute.Key] = (string)attribute.Value;

				if (Fields.Count == 0 && root.FirstChild != null)
				{
					m_innerXml = root.FirstChild.Clone();
					// Cloned and then detached from its parent, so the stored node is not tied to
					// the tree being loaded.
					m_innerXml.Parent = null;
				}
			}
		}

		public override TmpGUILib.IxXmlNode Save(eSerializationOptions options)
		{
			using (new ReaderLock(SyncRoot))
			{
				TmpGUILib.IxXmlNode ret = TmpGUILib.IxXmlNode.Create(XmlConstants.TagTranslatorTag);
				foreach (KeyValuePair<string, string> attr in m_attributes)
				{
					ret.SetAttribute(attr.Key, attr.Value);
				}
                if (Type.Name.Length > 0)
                    ret.SetAttribute(XmlConstants.AttrName, Type.Name);

                ret.SetAttribute(XmlConstants.AttrNodeId, XmlConvert.ToString(Id));

				foreach (FieldBase field in Fields)
				{
					ret.AddChildInBack(field.Save(options));
				}

				if (Fields.Count == 0 && m_innerXml != null)
					ret.AddChildInBack(m_innerXml.Clone());
				return ret;
			}
		}

		public override void Save(BinaryWriter writer, eSerializationOptions options)
		{
			using (new ReaderLock(SyncRoot))
			{
				base.Save(writer, options);
				if (Fields.Count == 0 && m_innerXml != null)
					writer.Write(m_innerXml.Dump());
			}
		}

		public override void Copy(FieldBase other)
		{
			using (new WriterLock(SyncRoot))
			{
				base.Copy(other);
				TranslatorTag otherTag = (TranslatorTag)other;
				// The other's reference is taken first and then replaced by a clone when there is
				// one, so a null stays null.
				m_innerXml = otherTag.m_innerXml;
				if (otherTag.m_innerXml != null)
					m_innerXml = otherTag.m_innerXml.Clone();
				m_attributes = new Dictionary<string, string>(otherTag.m_attributes);
			}
		}

		public TmpGUILib.IxXmlNode GetInnerXml()
		{
			using (new ReaderLock(SyncRoot))
			{
				// Child fields take priority, and only the first of them is returned, saved with
				// multi-values included.
				if (Fields.Count > 0)
					return Fields[0].Save(eSerializationOptions.kIncludeMultiValues);

				if (m_innerXml != null)
					return m_innerXml.Clone();
				return null;
			}
		}
	};
}
