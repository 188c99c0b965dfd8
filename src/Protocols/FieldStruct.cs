/*
 * Models a compound protocol field that holds an ordered list of subfields, built from the
 * definitions in its FieldStructInfo. The constructor creates every non-optional subfield up
 * front. Loading from XML rebuilds the list by matching XML children against the definitions in
 * order. Length, reset, post-load, save and traversal all walk the children in list order. Bulk
 * rebuilds in Copy and _LoadChildren detach the change handler, so they raise no "Fields"
 * notifications. Read paths take a reader lock and mutating paths take a writer lock on SyncRoot.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Generic;

using MultiValue;
using TmpGUILib;

using DortaVo.Shared;
using DortaVo.Shared.Wrappers;
using Ixlevik.RpFramework;
using Ixlevik.RpFramework.Customization;

namespace DortaVo.Traffic.Middleware.Protocols
{
    public class FieldStruct : FieldBase, IFieldContainer
    {
        internal override string XmlTagName { get { return "fieldHolder"; } }

        private FieldCollection m_fields = new FieldCollection();

        /// <summary>
        /// Cached bit length, -1 until CalculateLength stores the sum of the children's lengths.
        /// </summary>
        private int m_length = -1;

        /// <summary>
        /// Creates the fieldholder according to the id.
        /// </summary>
        public FieldStruct(FieldStructInfo type, ProtocolPacket protocol, FieldBase parent)
            : base(type, protocol, parent)
        {
            // Definitions are walked in order, so the initial subfields follow the definition
            // order; optional ones appear only when XML loading supplies them.
            foreach (FieldBaseInfo i in this.Type.Fields)
            {
                if (!i.Optional)
                    m_fields.Add(FieldBase.Create(i, this.Protocol, this));
            }
            // Subscribed only after the initial fields are added, so construction raises no change
            // notification.
            m_fields.CollectionChangedEvent += new SyncList<FieldBase>.CollectionChangedHandler(FieldsChangedEvent);
        }

        void FieldsChangedEvent(object sender, EventArgs arg)
        {
            // Any add, remove or clear on the collection is reported as a change of the Fields
            // property.
            NotifyChanged("Fields");
        }

        /// <summary>
        /// The field info.
        /// </summary>
        public new FieldStructInfo Type { get { return base.Type as FieldStructInfo; } }

        /// <summary>
        /// The subfields.
        /// </summary>
        public FieldCollection Fields
        {
            get { return m_fields; }
            private set
            {
                // The handler is moved from the old collection to the new one, so the replaced
                // collection no longer raises notifications through this field.
                m_fields.CollectionChangedEvent -= new SyncList<FieldBase>.CollectionChangedHandler(FieldsChangedEvent);
                m_fields = value;
                m_fields.CollectionChangedEvent += new SyncList<FieldBase>.CollectionChangedHandler(FieldsChangedEvent);
            }
        }

        /// <summary>
        /// Chooses a value for this field, given as a dot-separated path of subfield names.
        /// </summary>
        public override void Choose(string path)
        {
            // Only the first path segment is resolved here and the rest is delegated. For "a.b.c",
            // name is "a" and "b.c" goes to subfield a's Choose. A path without a dot only checks
            // that the subfield exists.
            using (ReaderLock cs = new ReaderLock(this.SyncRoot))
            {
                string name = path;
                int i = path.IndexOf('.');
                if (i != -1)
                {
                    name = path.Substring(0, i);
                    path = path.Substring(i + 1);
                }
                FieldBase field = this.Find(name);
                if (field == null)
                    throw new ArgumentException(string.Format("{0} is not defined for struct field {1}", name, this.Type));
                // The child is called only when a dot was found; otherwise path still equals name.
                if (i != -1)
                    field.Choose(path);
            }
        }

        /// <summary>
        /// Linear search by definition name that returns the first match, or null when no subfield
        /// has that name.
        /// </summary>
        public FieldBase Find(string name)
        {
            using (ReaderLock cs = new ReaderLock(this.SyncRoot))
            {
                foreach (FieldBase i in m_fields)
                {
                    if (i.Type.Name == name)
                        return i;
                }
                return null;
            }
        }

        /// <summary>
        /// Linear search by instance Id, returning null when nothing matches.
        /// </summary>
        public FieldBase Find(Guid id)
        {
            using (ReaderLock cs = new ReaderLock(this.SyncRoot))
            {
                foreach (FieldBase i in m_fields)
                {
                    if (i.Id == id)
                        return i;
                }
                return null;
            }
        }

        /// <summary>
        /// Compares by identity, not equality, so an equal copy of a subfield is not found; returns
        /// -1 when absent.
        /// </summary>
        public int FindIndexByRefEquals(FieldBase fieldToFind)
        {
            using (ReaderLock cs = new ReaderLock(this.SyncRoot))
            {
                int res = 0;
                foreach (FieldBase i in m_fields)
                {
                    if (object.ReferenceEquals(i, fieldToFind))
                        return res;
                    ++res;
                }
                return -1;
            }
        }

        public override void ResetToDefault()
        {
            using (WriterLock cs = new WriterLock(this.SyncRoot))
            {
                // The struct's own state is reset first, then each subfield resets itself and its
                // own children.
                base.ResetToDefault();

                foreach (FieldBase i in m_fields)
                    i.ResetToDefault();
            }
        }


        /// <summary>
        /// The length of the field in bits.
        /// </summary>
        public override int Length
        {
            get
            {
                ProtocolPacket rootProt;
                int x;
                using (ReaderLock cs = new ReaderLock(this.SyncRoot))
                {
                    // Ensure that when the user calls the Length property, the field length is actually calculated.
                    rootProt = Protocol.GetRootProtocol();
                    // The whole root protocol is recalculated when its length is stale. This field
                    // then returns the m_length that its last CalculateLength stored.
                    if (!rootProt.LengthValid)
                        rootProt.CalculateLength();
                    x = m_length;
                }
                return x;
            }
        }

        /// <summary>
        /// Sums the children recursively and caches the result. For example, children of 4, 4 and 8
        /// bits give m_length = 16; nested structs refresh their own cache on the way.
        /// </summary>
        internal override int CalculateLength()
        {
            int i;
            using (WriterLock cs = new WriterLock(this.SyncRoot))
            {
                // Intialize and compute the contained fields
                m_length = 0;
                foreach (FieldBase field in m_fields)
                    m_length += field.CalculateLength();

                i = m_length;
            }
            return i;
        }

        public override int OffsetFromRoot
        {
            get
            {
                // The struct has no bits of its own, so it starts where its first child starts; an
                // empty struct reports 0.
                using (new ReaderLock(SyncRoot))
                    return (m_fields.Count == 0) ? 0 : Fields[0].OffsetFromRoot;
            }
        }

        public override void Copy(FieldBase other)
        {
            using (WriterLock cs = new WriterLock(this.SyncRoot))
            {
                base.Copy(other);
                // Detached during the rebuild, so clearing and re-adding raise no Fields
                // notifications.
                m_fields.CollectionChangedEvent -= new SyncList<FieldBase>.CollectionChangedHandler(FieldsChangedEvent);
                m_fields.Clear();
                FieldStruct fieldStruct = other as FieldStruct;
                // The source's child list is read under the collection's own lock, separate from
                // this struct's SyncRoot.
                using (ReaderLock cs2 = new ReaderLock(fieldStruct.m_fields.SyncRoot))
                {
                    foreach (FieldBase i in fieldStruct.m_fields)
                    {
                        // Each child is recreated from the source child's type and added before
                        // its state is copied into it.
                        FieldBase newField = Create(i.Type);
                        m_fields.Add(newField);
                        newField.Copy(i);
                    }
                }
                m_fields.CollectionChangedEvent += new SyncList<FieldBase>.CollectionChangedHandler(FieldsChangedEvent);
            }
        }

        /// <summary>
        /// Post-load runs depth-first: this field first, then each subfield in list order.
        /// </summary>
        internal override void _PostLoad()
        {
            base._PostLoad();
            foreach (FieldBase i in m_fields)
                i._PostLoad();
        }

        internal override void _Load(IxXmlNode root, eSerializationOptions options)
        {
            // The tracked flag is read from the node before the base load and is only used if an
            // override element is present.
            bool tracked = root.GetAttribute("tracked") == "true";
            base._Load(root, options);
            _LoadChildren(root.ChildrenSafe, options, tracked);
        }

        /// <summary>
        /// Loads the children nodes of a compound field.
        /// The logic is the following:
        /// - if the node doesn't contain an override, for each field defined in the definitions (StackFieldInfo)
        ///    1) if there's a field defined in the xml node which is of the required type, then use this field and
        ///       continue with the next defined field
        ///    2) if there's no required field defined, then create a new field of the required type (unless it is optional)
        ///    3) if possibly more fields of the same type are defined in the XML node, then repeat the last field from the definitions
        ///       by moving one step back in the definitions. On the second run steps 1 or 2 will apply. This step enables loading
        ///       sequences of fields without actually having a sequence node.
        ///       Extra fields defined in the XML node that don't match the definitions won't be loaded.
        /// - otherwise the override is processed.
        /// </summary>
        internal void _LoadChildren(IEnumerable children, eSerializationOptions options, bool trackingEnabled)
        {
            // myChildren and myChildrenNodes stay parallel: entry k in each comes from the same
            // XML child.
            List<FieldBase> myChildren = new List<FieldBase>();
            MVValueSequence overrideSequence = null;
            List<IxXmlNode> myChildrenNodes = new List<IxXmlNode>();

            using (new WriterLock(SyncRoot))
            {

                m_fields.CollectionChangedEvent -= new SyncList<FieldBase>.CollectionChangedHandler(FieldsChangedEvent);
                foreach (IxXmlNode child in children)
                {
                    if (FieldBaseInfo.IsFieldBaseNode(child.NodeName))
                    {
                        // A node that FieldBase.Create cannot turn into a field is dropped and
                        // never matched.
                        FieldBase field = FieldBase.Create(this, child);
                        if (field != null)
                        {
                            myChildren.Add(field);
                            myChildrenNodes.Add(child);
                        }
                    }
                    else if (child.NodeName == "override")
                        overrideSequence = GetMVValue(child);
                }

                // Matching trace: with definitions [A, B optional, C] and XML children [A, A, C],
                // A matches child 0 and repeats for child 1; B finds C, so it is skipped as
                // optional; C then matches child 2, giving A, A, C. With definitions [A, C] and
                // XML [C, A], a default A is created, C takes child 0, and the XML A is never
                // loaded.
                if (overrideSequence == null)
                {
                    // Fields present before loading are discarded; only matched XML fields and
                    // defaults for missing required definitions remain.
                    m_fields.Clear();
                    int childIndex = 0;
                    for (int structIndex = 0; structIndex < this.Type.Fields.Count; structIndex++)
                    {
                        FieldBaseInfo structChild = Type.Fields[structIndex];

                        // created from the actual xml.
                        if (childIndex < myChildren.Count && myChildren[childIndex].Type == structChild)
                        {
                            FieldBase field = myChildren[childIndex];
                            m_fields.Add(field);
                            field._Load(myChildrenNodes[childIndex], options);
                            childIndex++;
                            // A field of the same type can be repeated.
                            if (childIndex < myChildren.Count && myChildren[childIndex].Type == structChild)
                                structIndex--;
                        }
                        else if (!structChild.Optional)
                        {
                            // not optional, we create a default one
                            m_fields.Add(Create(structChild));
                        }
                    }
                }
                else
                {
                    // With an override element, the definition-matching pass is skipped entirely
                    // and the override is applied with the tracking flag.
                    ProcessOverride(overrideSequence, trackingEnabled);
                }
                m_fields.CollectionChangedEvent += new SyncList<FieldBase>.CollectionChangedHandler(FieldsChangedEvent);
            }
        }

        public override IxXmlNode Save(eSerializationOptions options)
        {
            using (new ReaderLock(SyncRoot))
            {
                IxXmlNode result = base.Save(options);
                // Marks the node so its children are read back as an ordered sequence of
                // subfields.
                result.SetAttribute("subfields", "sequence");
                foreach (FieldBase i in m_fields)
                    result.AddChildInBack(i.Save(options));
                return result;
            }
        }

        public override void Save(System.IO.BinaryWriter writer, eSerializationOptions options)
        {
            using (new ReaderLock(SyncRoot))
            {
                // The binary form is the base data followed by each child's data, with no count or
                // separators.
                base.Save(writer, options);
                foreach (FieldBase i in m_fields)
                    i.Save(writer, options);
            }
        }


        /// <summary>
        /// Pre-order traversal. If the callback returns false for a field, that field's descendants
        /// are skipped and the walk stops. Returns false when stopped early, and true otherwise,
        /// including for an empty struct.
        /// </summary>
        public override bool ForeachFieldBase(ForeachFieldHandler callback)
        {
            using (new ReaderLock(this.SyncRoot))
            {
                bool goNext = true;

                foreach (FieldBase f in this.Fields)
                {
                    goNext = callback(f);
                    if (goNext)
                        goNext = f.ForeachFieldBase(callback);

                    if (!goNext)
                        break;
                }

                return goNext;
            }
        }
    }
    /// <summary>
    /// Definition of a struct field whose subfield definitions are inherited from
    /// FieldContainerInfo.
    /// </summary>
    public class FieldStructInfo : FieldContainerInfo
    {
        internal FieldStructInfo(int index, ProtocolType protocol, FieldContainerInfo parent)
            : base(index, protocol, parent) { }

        /// <summary>
        /// Builds a top-level definition with index 0 and no parent; the TCL name is the same as
        /// the given name.
        /// </summary>
        internal FieldStructInfo(ProtocolType protocol, string name, string displayName)
            : base(0, protocol, null)
        {
            m_name = name;
            m_dispName = displayName;
            m_tclName = name;
        }

        /// <summary>
        /// Adds one length per definition, optional ones included. It can differ from an instance's
        /// Length, whose fields may repeat or leave out optional definitions.
        /// </summary>
        public override int GetFieldLength()
        {
            int length = 0;
            foreach (FieldBaseInfo field in Fields)
            {
                length += field.GetFieldLength();
            }

            return length;
        }

        private void Parse(XmlElement field)
        {
            base.Parse(field);
        }

        /// <summary>
        /// Factory that creates the definition and then fills it from the XML element through the
        /// base parser.
        /// </summary>
        internal static FieldStructInfo Parse(int index, ProtocolType type, FieldContainerInfo parent, XmlElement field)
        {
            FieldStructInfo info = new FieldStructInfo(index, type, parent);
            info.Parse(field);
            return info;
        }
    }
}
