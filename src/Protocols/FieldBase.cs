/*
 * Base class for the fields of a protocol packet. Each field keeps its copy-from link and alias in
 * a FieldBaseData object that Copy can share between fields, with a reference count; Isolate gives
 * the field a private clone before any write. All access locks the owning protocol's SyncRoot.
 * Copy-from links form chains that are checked for cycles, and every change is reported to the
 * root protocol through NotifyChanged. The class also loads and saves fields as XML or binary,
 * builds the right subclass from a field info type, and spreads a multi-value sequence across leaf
 * Fields.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Text;

using TmpGUILib;
using Ixlevik.RpFramework.Metaschema;

using MultiValue;

using DortaVo.Shared;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public abstract class FieldBase : IRWLockable
    {
        private FieldBaseInfo m_type;
        private ProtocolPacket m_protocol;
        private FieldBase m_parent;
        /// <summary>
        /// A null value means every property is at its default. The object may be shared with other
        /// fields after Copy, and RefCount tells how many fields hold it.
        /// </summary>
        protected FieldBaseData m_data;
        /// <summary>
        /// Stored as a boxed Guid; Guid.Empty means no id has been given yet, and the Id getter
        /// then generates one.
        /// </summary>
        private object m_id = Guid.Empty;
        /// <summary>
        /// When false, NotifyChanged returns without raising anything.
        /// </summary>
        protected bool m_eventsEnabled = true;

        protected FieldBase(FieldBaseInfo type, ProtocolPacket protocol, FieldBase parent)
        {
            m_type = type;
            m_protocol = protocol;
            m_parent = parent;
        }

        // IRWLockable interface

        public RWLock SyncRoot
        {
            get
            {
                // A field with no protocol falls back to RWLock.Instance instead of a per-packet
                // lock.
                if (m_protocol != null)
                {
                    return m_protocol.SyncRoot;
                }
                return RWLock.Instance;
            }
        }

        public Guid Id
        {
            get
            {
                Guid result;
                // A writer lock is needed because the getter may assign a new id. Once generated,
                // the id stays fixed unless SetId, Copy or _Load replaces it.
                using (new WriterLock(SyncRoot))
                {
                    if ((Guid)m_id == Guid.Empty)
                    {
                        m_id = Guid.NewGuid();
                    }
                    result = (Guid)m_id;
                }
                return result;
            }
        }
        internal virtual string XmlTagName
        {
            get { return "field"; }
        }

        public FieldBaseInfo Type
        {
            get { return m_type; }
        }

        public FieldBase Parent
        {
            get { return m_parent; }
        }

        public ProtocolPacket Protocol
        {
            get { return m_protocol; }
        }

        protected virtual FieldBaseData CreateData()
        {
            return new FieldBaseData();
        }

        public void SetId(Guid id)
        {
            using (new WriterLock(SyncRoot))
            {
                m_id = id;
            }
        }

        // Make sure the Data fields is not shared with any other field
        protected void Isolate()
        {
            // With no data yet, the field gets fresh data that it alone holds, so nothing needs
            // cloning.
            if (m_data == null)
            {
                m_data = CreateData();
                return;
            }
            // When the data is shared, this field gives up its reference and takes a clone. For
            // example, after A.Copy(B) the count is 2; a write on A drops it to 1 and gives A its
            // own clone with count 1, so B sees no change.
            if (m_data.RefCount > 1)
            {
                m_data.UnRef();
                m_data = m_data.Clone();
            }
        }

        public FieldBase CopyFrom
        {
            get
            {
                using (new ReaderLock(SyncRoot))
                {
                    // The stored id is resolved by searching the whole root protocol, so the
                    // source may live in any protocol of the packet.
                    if (m_data == null || m_data.copyFromId == Guid.Empty)
                    {
                        return null;
                    }
                    return Protocol.GetRootProtocol().FindField(m_data.copyFromId);
                }
            }
            set
            {
                Guid oldId, newId;
                using (new WriterLock(SyncRoot))
                {
                    if (CopyFrom == value)
                    {
                        // unchanged
                        return;
                    }
                    if (!Type.Qos)
                    {
                        throw new InvalidOperationException(
                            string.Format("Field '{0}' is not a QOS field", Type.Id));
                    }
                    if (value != null && !value.Type.Qos)
                    {
                        throw new InvalidOperationException(
                            string.Format("Field '{0}' is not a QOS field", value.Type.Id));
                    }
                    // The walk goes from value along its CopyFrom chain. If B already copies from
                    // A, setting A.CopyFrom to B reaches A's own id and is rejected.
                    if (this.HasCircularDependency(value))
                    {
                        throw new InvalidOperationException(
                            "Circular dependency detected");
                    }
                    // The field must own its data before copyFromId is changed; otherwise other
                    // fields sharing the data would change too.
                    Isolate();
                    oldId = m_data.copyFromId;
                    if (value != null)
                    {
                        m_data.copyFromId = value.Id;
                    }
                    else
                    {
                        m_data.copyFromId = Guid.Empty;
                    }
                    newId = m_data.copyFromId;
                }
                // Raised after the lock is released, with the old and new source ids.
                NotifyChanged("CopyFrom", oldId, newId);
            }
        }

        public string TCLAlias
        {
            get
            {
                using (new ReaderLock(SyncRoot))
                {
                    if (m_data == null)
                    {
                        return string.Empty;
                    }
                    return m_data.TCLAlias;
                }
            }
            set
            {
                string oldName, newName;
                using (new WriterLock(SyncRoot))
                {
                    // Null becomes empty, so the getter, the equality check and Save see no
                    // difference between clearing and setting an empty alias.
                    if (value == null)
                    {
                        value = string.Empty;
                    }
                    if (TCLAlias == value)
                    {
                        return;
                    }
                    Isolate();
                    oldName = TCLAlias;
                    newName = value;
                    m_data.TCLAlias = value;
                }
                NotifyChanged("TCLAlias", oldName, newName);
            }
        }

        /// <summary>
        /// A raw setter used while loading. Unlike CopyFrom, it skips the QOS and cycle checks,
        /// accepts an id even if no field has it yet, and raises the change inside the lock.
        /// </summary>
        private Guid CopyFromId
        {
            get
            {
                using (new ReaderLock(SyncRoot))
                {
                    if (m_data == null)
                    {
                        return Guid.Empty;
                    }
                    return m_data.copyFromId;
                }
            }
            set
            {
                Guid oldCopyFromId;
                using (new WriterLock(SyncRoot))
                {
                    if (CopyFromId == value)
                    {
                        return;
                    }
                    Isolate();
                    oldCopyFromId = CopyFromId;
                    m_data.copyFromId = value;
                    NotifyChanged("CopyFrom", oldCopyFromId, m_data.copyFromId);
                }
            }
        }

        public virtual void ResetToDefault()
        {
            using (new WriterLock(SyncRoot))
            {
                // Dropping the data makes the getters return their defaults (empty alias, no copy
                // source) until a setter calls Isolate again.
                m_data = null;
            }
        }

        /// <summary>
        /// Non-QOS fields can't take a copy source, so they get an empty list.
        /// </summary>
        public FieldBase[] GetCopyFromChoices()
        {
            if (!this.Type.Qos)
            {
                return new FieldBase[] { };
            }
            // The collector scans every field of the root protocol. It keeps the QOS fields that
            // wouldn't close a cycle, and this excludes the field itself.
            CopyFromCollector cfc = new CopyFromCollector(this);
            return cfc.Fields.ToArray();
        }

        public virtual void Choose(String path)
        {
        }

        public virtual void Copy(FieldBase other)
        {
            using (new ReaderLock(other.SyncRoot))
            {
                using (new WriterLock(SyncRoot))
                {
                    if (this.Type != other.Type)
                    {
                        throw new ArgumentException("Incompatible type for copying");
                    }
                    // The copy takes the other field's identity (generating it if needed) and
                    // shares its data instead of cloning it. The extra Ref makes the next write on
                    // either field isolate first.
                    this.m_id = other.Id;
                    this.m_data = other.m_data;
                    if (this.m_data != null)
                    {
                        this.m_data.Ref();
                    }
                }
            }
        }

        public void Load(IxXmlNode root, eSerializationOptions options)
        {
            using (new WriterLock(SyncRoot))
            {
                // _PostLoad runs inside the same writer lock, after the attributes are read, so
                // subclasses can finish setting up with all values in place.
                _Load(root, options);
                _PostLoad();
            }
        }

        internal virtual void _PostLoad()
        {
        }

        internal virtual void _Load(IxXmlNode root, eSerializationOptions options)
        {
            using (new WriterLock(SyncRoot))
            {
                {
                    string s = root.GetAttribute("nodeId");
                    // Only a value with a hyphen is parsed as a Guid; any other value gives the
                    // field a fresh id.
                    if (s.IndexOf('-') != -1)
                    {
                        m_id = new Guid(s);
                    }
                    else
                    {
                        m_id = Guid.NewGuid();
                    }
                }
                {
                    // The attribute name "copyFormId" must match the one Save writes.
                    string s = root.GetAttribute("copyFormId");
                    if (s.IndexOf('-') != -1)
                    {
                        // Set through the raw setter, because the source field may not be loaded
                        // yet, so it can't be resolved.
                        CopyFromId = new Guid(s);
                    }
                    else
                    {
                        CopyFromId = Guid.Empty;
                    }
                }
                // Going through the setter normalizes null, isolates the data and raises a change
                // when the alias differs.
                TCLAlias = root.GetAttribute("TCLAlias");
            }
        }

        public virtual IxXmlNode Save(eSerializationOptions options)
        {
            using (new ReaderLock(SyncRoot))
            {
                IxXmlNode result = IxXmlNode.Create(XmlTagName);
                result.SetAttribute("name", Type.Name);
                result.SetAttribute("displayName", Type.DisplayName);

                // The kExcludeIds option bit drops nodeId, so a reloaded field gets a fresh id.
                if ((options & eSerializationOptions.kExcludeIds) == 0)
                {
                    result.SetAttribute("nodeId", XmlConvert.ToString(Id));
                }
                {
                    // Written only when the source resolves to an existing field, so a dangling
                    // copy-from id isn't saved to XML.
                    if (CopyFrom != null)
                    {
                        result.SetAttribute("copyFormId", XmlConvert.ToString(CopyFrom.Id));
                    }
                }
                if (TCLAlias.Length != 0)
                {
                    result.SetAttribute("TCLAlias", TCLAlias);
                }

                if (Type.TagName != string.Empty)
                {
                    result.SetAttribute("tagName", Type.TagName);
                }
                return result;
            }
        }

        public virtual void Save(System.IO.BinaryWriter writer, eSerializationOptions options)
        {
            using (new ReaderLock(SyncRoot))
            {
                // Order is fixed: name, the 16 bytes of the copy-from id, then the alias. A reader
                // must consume them in the same order.
                writer.Write(Type.Name);
                writer.Write(CopyFromId.ToByteArray());
                writer.Write(TCLAlias);
            }
        }

        /// <summary>
        /// Two fields are equal when they have the same runtime class, the same Type and the same
        /// copy-from id. Node id and alias are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (this.GetType() != obj.GetType())
            {
                return false;
            }
            FieldBase fb = obj as FieldBase;
            if (this.Type != fb.Type)
            {
                return false;
            }
            return CopyFromId == fb.CopyFromId;
        }

        public override int GetHashCode()
        {
            // Hashing only Type is consistent with Equals, because equal fields always share Type.
            return Type.GetHashCode();
        }

        /// <summary>
        /// The base field has no children to visit, so it invokes nothing and reports true.
        /// </summary>
        public virtual bool ForeachFieldBase(ForeachFieldHandler callback)
        {
            return true;
        }

        public string GetFullIndex()
        {
            StringBuilder sb = new StringBuilder();
            FieldBase fb = this;
            FieldStruct fs;
            // Walks up through FieldStruct parents and appends the field's index in each,
            // innermost first. A field at index 2 in a struct at index 1 of another struct gives
            // "2.1". A field with no struct parent gives "0".
            while ((fs = fb.Parent as FieldStruct) != null)
            {
                sb.AppendFormat("{0}{1}", sb.Length != 0 ? "." : string.Empty, fs.FindIndexByRefEquals(fb));
                fb = fs;
            }
            string result = sb.ToString();
            if (result.Length == 0)
            {
                return "0";
            }
            return result;
        }

        public string EncapsulationId
        {
            get
            {
                // Format is "<type id>:<protocol index>", which tells apart the same field type in
                // different protocols of one packet.
                if (Protocol != null)
                {
                    return string.Format("{0}:{1}",
                        Type.Id, Protocol.GetProtocolIndex());
                }
                return Type.Id;
            }
        }

        internal virtual int CalculateLength()
        {
            return 0;
        }

        public int Offset
        {
            get
            {
                // Converts an offset from the root into one from this protocol's start.
                // OffsetFromRoot 30 with Protocol.Offset 14 gives 16.
                return OffsetFromRoot - Protocol.Offset;
            }
        }

        public static FieldBase Create(FieldBaseInfo type, ProtocolPacket protocol, FieldBase parent)
        {
            // The tests run in order, so an info type that matches more than one gets the first
            // matching subclass. Anything unmatched is cast to FieldInfo, and that cast throws if
            // it isn't one.
            if (type is TranslatorTagInfo)
            {
                return new TranslatorTag((TranslatorTagInfo)type, protocol, parent);
            }
            else if (type is AtmL2HeaderInfo)
            {
                return new AtmL2Header((AtmL2HeaderInfo)type, protocol, parent);
            }
            else if (type is FieldStructInfo)
            {
                return new FieldStruct((FieldStructInfo)type, protocol, parent);
            }
            else if (type is FieldChoiceInfo)
            {
                return new FieldChoice((FieldChoiceInfo)type, protocol, parent);
            }
            else if (type is VpiVciInfo)
            {
                return new VpiVci((VpiVciInfo)type, protocol, parent);
            }
            else if (type is InstanceLookupInfo)
            {
                return new InstanceLookup((InstanceLookupInfo)type, protocol, parent);
            }
            else
            {
                return new Field((FieldInfo)type, protocol, parent);
            }
        }

        public FieldBase Create(FieldBaseInfo type)
        {
            // Builds a child in the same protocol with this field as its parent.
            return Create(type, Protocol, this);
        }

        public static FieldBase Create(FieldBase parent, IxXmlNode childElement)
        {
            FieldContainerInfo fci = parent.Type as FieldContainerInfo;
            if (fci == null)
            {
                throw new ParsingException("Parent is not container");
            }

            string name = childElement.GetAttribute("name");
            // Falls back to the element's own name when there is no "name" attribute.
            if (name == string.Empty)
            {
                name = childElement.NodeName;
            }

            FieldBaseInfo fi = fci.GetFieldInfo(name);
            // A name the container doesn't define gives null, and the caller must skip that
            // element.
            if (fi == null)
            {
                // we probably read an upper layer field
                return null;
            }

            return parent.Create(fi);
        }

        private class CopyFromCollector
        {
            private FieldBase m_startField;

            public readonly List<FieldBase> Fields = new List<FieldBase>();

            public CopyFromCollector(FieldBase startField)
            {
                m_startField = startField;
                m_startField.Protocol.GetRootProtocol().ForeachFieldBase(FieldFinder);
            }

            private bool FieldFinder(FieldBase i_field)
            {
                if (!i_field.Type.Qos)
                {
                    return true;
                }
                if (m_startField.HasCircularDependency(i_field))
                {
                    return true;
                }
                Fields.Add(i_field);
                return true;
            }
        }

        private bool HasCircularDependency(FieldBase candidate)
        {
            using (new ReaderLock(SyncRoot))
            {
                // Follows candidate, then its source, and so on until the chain ends, looking for
                // this field's id.
                for (; candidate != null; candidate = candidate.CopyFrom)
                {
                    if (candidate.Id == this.Id)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        class FieldCollector
        {
            internal List<Field> Fields = new List<Field>();

            internal FieldCollector(FieldBase root)
            {
                // Gathers only concrete Field leaves, in the order ForeachFieldBase visits them.
                root.ForeachFieldBase(_FieldFinder);
            }

            private bool _FieldFinder(FieldBase i_obj)
            {
                Field f = i_obj as Field;
                if (f != null)
                {
                    Fields.Add(f);
                }
                return true;
            }
        }

        public void NotifyChanged(string propertyName)
        {
            NotifyChanged(propertyName, null, null);
        }

        public void NotifyChanged(string propertyName, object oldValue, object newValue)
        {
            if (!m_eventsEnabled)
            {
                return;
            }
            // The change is sent to the root protocol, so a field needs a protocol before any
            // setter that notifies.
            EncapsulationChangedArg arg = new EncapsulationChangedArg(this,
                eEncapsulationChangeType.kChangeValue, propertyName, oldValue, newValue);
            ProtocolPacket rootProtocol = Protocol.GetRootProtocol();
            rootProtocol.OnEncapsulationChanged(this, arg);
        }

        public FieldBase GetCopyFromRoot()
        {
            using (new ReaderLock(SyncRoot))
            {
                // Follows the chain to its last link. It returns null when the field has no
                // source.
                FieldBase ret = this.CopyFrom;
                while (ret != null && ret.CopyFrom != null)
                {
                    ret = ret.CopyFrom;
                }
                return ret;
            }
        }

        public abstract int Length { get; }
        public abstract int OffsetFromRoot { get; }

        public virtual void ProcessOverride(MVValueSequence seq, bool trackingEnabled)
        {
            List<Field> fields = new FieldBase.FieldCollector(this).Fields;
            int start = 0, totalLength = 0;
            Field firstReadOnly = null;
            foreach (Field f in fields)
            {
                // Sums the leaf lengths and picks the longest read-only leaf. Because the test is
                // strict, the earlier one wins a tie.
                totalLength += f.Length;
                if (f.ReadOnly)
                {
                    if (firstReadOnly == null || firstReadOnly.Length < f.Length)
                    {
                        firstReadOnly = f;
                    }
                }
            }
            if (trackingEnabled)
            {
                // Tracking goes only to that read-only leaf; when there is none, every leaf
                // tracks.
                if (firstReadOnly != null)
                {
                    firstReadOnly.TrackingEnabled = true;
                }
                else
                {
                    foreach (Field f in fields)
                    {
                        f.TrackingEnabled = true;
                    }
                }
            }
            if (seq != null)
            {
                foreach (Field f in fields)
                {
                    // Each leaf reads its slice of the sequence at a running start offset. Lengths
                    // 4, 2 and 6 give starts 0, 4 and 6 within a total of 12.
                    f.TranslateValue(seq, start, totalLength);
                    start += f.Length;
                }
            }
        }

        internal static MVValueSequence GetMVValue(IxXmlNode root)
        {
            MVValueSequence mvValue = null;
            // Parses only the first "multiValue" child and ignores the rest. It returns null when
            // there is none.
            foreach (IxXmlNode child in root.ChildrenSafe)
            {
                if (child.NodeName == "multiValue")
                {
                    MVXmlReader reader = new IxXmlMVReader(child);
                    mvValue = MVXml.ParseMultiValue(reader);
                    break;
                }
            }
            return mvValue;
        }

        /// <summary>
        /// The count starts at 1 for the field that creates the data. Ref and UnRef track fields
        /// that share it through Copy.
        /// </summary>
        protected class FieldBaseData
        {
            internal int RefCount
            {
                get { return m_refCount; }
            }
            internal void Ref()
            {
                ++m_refCount;
            }
            internal void UnRef()
            {
                // The count never drops below 1, so the holder that remains keeps a valid count.
                if (m_refCount > 1)
                {
                    --m_refCount;
                }
            }

            internal Guid copyFromId = Guid.Empty;
            internal string TCLAlias = string.Empty;
            private int m_refCount = 1;

            public virtual bool NeedIsolate
            {
                get
                {
                    // True when the data is shared or has a copy source.
                    return this.m_refCount > 1 || this.copyFromId != Guid.Empty;
                }
            }

            protected void Copy(FieldBaseData other)
            {
                copyFromId = other.copyFromId;
                this.TCLAlias = other.TCLAlias;
            }

            public virtual FieldBaseData Clone()
            {
                // The clone copies the values but starts with count 1, owned only by the field
                // that asked for it. Subclasses override it to also copy their own state.
                FieldBaseData result = new FieldBaseData();
                result.Copy(this);
                return result;
            }
        }
    }
}
