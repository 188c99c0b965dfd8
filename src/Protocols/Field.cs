/*
 * Models one leaf field of a protocol packet. Its settings live in a FieldData record reached
 * through Data. Getters read that record under a ReaderLock and fall back to a default when there
 * is none. Most setters compare first, call Isolate(), write under a WriterLock and raise
 * NotifyChanged after the lock is released. The effective value comes, in order, from a linked
 * source for MSBPartOfQos types, the explicitly stored sequence, the type's function, or the
 * type's default. PacketValue then picks the entry for the protocol's current packet index, and
 * lengths come from the type, a stored override, a padding function, or the preceding sibling for
 * variable-length types. _Load reads XML into locals and applies them in a fixed order with events
 * off, _PostLoad resolves legacy primary/secondary links, and the two Save methods write the
 * settings back as XML or as a fixed binary sequence.
 */
namespace DortaVo.Traffic.Middleware.Protocols {
    using System;
    using System.IO;
    using System.Xml;
    using TmpGUILib;
    using MultiValue;
    using DortaVo.Shared;
    using DortaVo.Traffic.Middleware;
    using DortaVo.Traffic2;
    using CommonTools.Util;

    /// <summary>
    /// All per-instance settings except m_offsetFromRoot live in the FieldData record behind Data;
    /// the properties below are locked accessors over that record plus the values derived from it.
    /// </summary>
    public class Field : FieldBase {

        //Used algorithmically.
        internal int m_offsetFromRoot;

        public Field(FieldInfo type, ProtocolPacket protocol, FieldBase parent)
            : base(type, protocol, parent) {
        }

        /// <summary>
        /// Provides access to the field information including it's name, id
        /// type, format, etc.
        /// </summary>
        public FieldInfo Type {
            // Narrows the base type with an as cast, which yields null if the base holds another
            // type; nearly every member here dereferences Type, so it must be a FieldInfo.
            get { return base.Type as FieldInfo; }
        }

        public string DynamicFieldId {
            get { 
                // Returns an empty string, not null, when no record exists; Save compares against
                // String.Empty before writing the attribute.
                using(ReaderLock r = new ReaderLock(SyncRoot)){
                    if (this.Data != null)
                        return this.Data.dynamicFieldId;
                    else
                        return "";
                }
            }
            set {
                string old;
                using (WriterLock w = new WriterLock(SyncRoot)) { 
                
                    // The getter is read again inside the writer lock, so assigning the current
                    // value does nothing: no Isolate and no change event.
                    if(DynamicFieldId == value) return;

                    // Isolate runs before the first write to Data, as in every setter of this
                    // class.
                    Isolate(); 

                    old = this.Data.dynamicFieldId;
                    this.Data.dynamicFieldId = value;
                }
                // The event is raised after the lock is released, with the old and new ids.
                NotifyChanged("DynamicFieldId",old,value);
            }
        }
        /// <summary>
        /// Indicates if a value of zero in this field will randomly fill this
        /// field.
        /// When this is true, UseFunction will assumed to be false as well
        /// as Value
        /// </summary>
        public bool IsRandom {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null)
                        return this.Data.isRandom;
                    else
                        return false;
                }
            }
            set {
                bool oldVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (IsRandom == value)
                        return;
                    Isolate();
                    oldVal = this.Data.isRandom;
                    this.Data.isRandom = value;
                    // Turning random on resets the competing value sources: the function flag, the
                    // stored sequence and the input style, and re-validates the stored mask
                    // against the current MVLength. Turning it off restores none of them.
                    if (value) {
                        this.Data.useFunction = false;
                        this.Data.value = null;
                        this.Data.prefType = ePreferredUserInputTypes.kSingleValue;
                        this.Data.randomMask = CommonTools.ValueInfo.RandomInfo.ValidateMask(this.Data.randomMask, this.MVLength);
                    }
                }
                this.NotifyChanged("IsRandom", oldVal, value);
            }
        }

        /// <summary>
        /// Empty when no record exists; the mask is saved on the random element of the XML form and
        /// in the binary form.
        /// </summary>
        public string RandomMask {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null)
                        return this.Data.randomMask;
                    else
                        return String.Empty;
                }
            }
            set {
                String oldVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.RandomMask == value) return;
                    this.Isolate();
                    oldVal = this.Data.randomMask;
                    // The mask is passed through ValidateMask with the field's MVLength before it
                    // is stored, the same check IsRandom applies when random is switched on.
                    this.Data.randomMask = CommonTools.ValueInfo.RandomInfo.ValidateMask(value, this.MVLength);
                }
                this.NotifyChanged("RandomMask", oldVal, value);
            }
        }

        /// <summary>
        /// Value for the packet currently being built: the function result when the type has a
        /// function and UseFunction is set, otherwise the effective Value, indexed by
        /// Protocol.PacketIndex.
        /// </summary>
        public MVValue PacketValue {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    MVValueSequence seq = this.Value;
                    if (this.Type.HasFunction && UseFunction) {
                        seq = this.Type.GetFunctionValue(this);
                    }
                    ulong count = seq.GetCount();
                    // An empty sequence yields the type's null default, parsed at this field's
                    // MVLength.
                    if (count == 0) {
                        return this.GetMVValue(this.Type.GetNullDefault());
                    } else {
                        ulong packetIndex = Protocol.PacketIndex;
                        // Indexes past the end reuse the last entry: with 3 values and packet
                        // index 5, the value at index 2 is returned.
                        if (packetIndex >= count) {
                            packetIndex = count - 1;
                        }
                        return seq.GetValue(packetIndex);
                    }
                }
            }
        }

        /// <summary>
        /// True when the value set for the current packet removes this protocol from the packet.
        /// Only a set value can be special, so no function is evaluated here.
        /// </summary>
        public bool IsRemoveProtocolValue {
            get { return MultiValueSet && MVSpecial.RemoveProtocol.Equals(PacketValue); }
        }

        /// <summary>
        /// True when the value set for the current packet removes the whole packet.
        /// </summary>
        public bool IsRemovePacketValue {
            // As with IsRemoveProtocolValue, only an explicitly stored sequence can match, and the
            // comparison uses the value for the current packet index.
            get { return MultiValueSet && MVSpecial.RemovePacket.Equals(PacketValue); }
        }

        /// <summary>
        /// Widens the current packet value to 64 bits for the three integer types; any other value
        /// type gives 0. Length reads the preceding field through this property for variable-length
        /// types.
        /// </summary>
        public ulong ULongPacketValue {
            get {
                ulong ret = 0;
                MVValue val = this.PacketValue;
                if (val is MVInt32) {
                    ret = (val as MVInt32).GetAsUInt();
                }
                else if (val is MVInt48) {
                    ret = (val as MVInt48).GetAsULong();
                }
                else if (val is MVInt64) {
                    ret = (val as MVInt64).GetAsULong();
                }
                return ret;
            }
        }

        internal override string XmlTagName {
            get { return "field"; }
        }

        /// <summary>
        /// Stored input style, adjusted to fit the actual sequence: stored kSingleValue with more
        /// than one value reports kArray, and stored kCounter whose sequence is not an MVCounter
        /// reports kArray; with no sequence or a single value the stored style is returned
        /// unchanged.
        /// </summary>
        public ePreferredUserInputTypes PreferredUserInputType {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    ePreferredUserInputTypes ret = ePreferredUserInputTypes.kSingleValue;
                    if (this.Data != null) {
                        ret = this.Data.prefType;
                    }
                    if (this.InternalValueSequence == null || this.InternalValueSequence.GetCount() <= 1) {
                        return ret;
                    } else if (ret == ePreferredUserInputTypes.kSingleValue && this.InternalValueSequence.GetCount() > 1) {
                        return ePreferredUserInputTypes.kArray;
                    } else if (ret == ePreferredUserInputTypes.kCounter && !(this.InternalValueSequence is MVCounter)) {
                        return ePreferredUserInputTypes.kArray;
                    }
                    return ret;
                }
            }
            set {
                ePreferredUserInputTypes old;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    // Compares against the adjusted getter, so with kSingleValue stored and three
                    // values set, assigning kArray is a no-op and kSingleValue stays stored.
                    if (this.PreferredUserInputType == value){
                        return;
                    }

                    this.Isolate();
                    old = this.Data.prefType;
                    this.Data.prefType = value;
                }
                NotifyChanged("PreferredUserInputType", old, value);
            }
        }

        #region Linked Field Support

        /// <summary>
        /// If true, the value for this field should be derived from
        /// the value of another field in another protocol.
        /// </summary>
        public bool IsCopiedFrom {
            // Only MSBPartOfQos types can copy; for them this is true when this field or an
            // ancestor has a CopyFrom source. While true, the Value setter drops assignments and
            // the getter returns the linked value.
            get {
                if (!this.Type.MSBPartOfQos) return false;
                return (this.GetCopyFromRoot() != null);
            }
        }

        #endregion Linked Field Support

        /// <summary>
        /// Uses the LinkId and LinkType that _Load stores: a field whose link type is primary is
        /// chained to the field in the same root protocol that has the same link id and type
        /// secondary. If no such field exists, FoundField is null and the chain id becomes
        /// Guid.Empty.
        /// </summary>
        internal override void _PostLoad() {
            base._PostLoad();

            if (this.LinkId.Length != 0 && this.LinkType == ("primary")) {
                ProtocolPacket packet = Protocol.GetRootProtocol();
                LegacyLinkedFieldFinder finder = new LegacyLinkedFieldFinder(packet, this.LinkId);
                this.ChainFromField = finder.FoundField;                
            }
        }

        /// <summary>
        /// Does its whole search in the constructor by passing _FieldFinder to ForeachFieldBase of
        /// the given protocol; the caller reads the result from FoundField afterwards.
        /// </summary>
        private class LegacyLinkedFieldFinder {
            public Field FoundField;
            private string m_linkId;

            public LegacyLinkedFieldFinder(ProtocolPacket protocol, string linkId) {
                this.m_linkId = linkId;
                protocol.ForeachFieldBase(this._FieldFinder);
            }

            /// <summary>
            /// Records a Field whose link id matches and whose link type is secondary, returning
            /// false for that match; every other node, including nodes that are not a Field,
            /// returns true.
            /// </summary>
            private bool _FieldFinder(FieldBase i_obj) {
                Field f = i_obj as Field;
                if (f != null && f.LinkId == m_linkId && f.LinkType == "secondary") {
                    FoundField = f;
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Effective sequence, resolved in order: the linked source for copied QoS fields, the
        /// stored sequence, the function result when the type has one and UseFunction is set, the
        /// fixed type default, or, for variable-length types, a default built for the current
        /// MVLength.
        /// </summary>
        public MVValueSequence Value {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    MVValueSequence seq = this.GetValueFromLinked();
                    if (seq == null) {
                        seq = this.InternalValueSequence;
                        if (seq == null) {
                            if (this.Type.HasFunction && this.UseFunction) {
                                seq = this.Type.GetFunctionValue(this);
                            } else if (!this.Type.VariableLength) {
                                seq = this.Type.MVSequenceDefaultValue;
                            } else {
                                seq = this.Type.GetDefaultValue(this.MVLength);
                            }
                        } else if (this.MVLength != 0) {
                            seq = MVConvert.ConvertSequence(this.InternalValueSequence,
                                                            new MVConfig(this.Type.MVFormat, this.MVLength));
                            if (this.InternalValueSequence != seq) {
                                this.InternalValueSequence = seq;
                            }
                        }
                    }

                    return seq;
                }
            }
            set {
                MVValueSequence oldSeq = null;
                MVValueSequence newSeq = null;

                using (WriterLock w = new WriterLock(SyncRoot)) {
                    // Reference comparison only: assigning an equal but distinct sequence proceeds
                    // and raises an event.
                    if (value == this.InternalValueSequence) {
                        return;
                    }
                    // Copied fields keep their linked value; assignments are silently dropped,
                    // with no event.
                    if (IsCopiedFrom) {
                        return;
                    }

                    // Old and new values are read through the getter, so the event reports
                    // effective values, which may be function or default values when null is
                    // assigned.
                    oldSeq = this.Value;
                    if (value != null) {
                        // A non-null value turns the function off, and the UseFunction setter also
                        // clears IsRandom, so an explicit value takes precedence; assigning null
                        // leaves both flags as they were.
                        this.UseFunction = false;
                    }
                    this.InternalValueSequence = value;
                    newSeq = this.Value;
                }
                NotifyChanged("Value", oldSeq, newSeq);
            }
        }

        /// <summary>
        /// True only for an explicitly stored sequence; linked, function and default values do not
        /// count.
        /// </summary>
        public bool MultiValueSet {
            get {
                return this.InternalValueSequence != null;
            }
        }

        /// <summary>
        /// Whether the value can be treated as one plain value: false when there is more than one
        /// entry, when EndPoint is Unknown, or when FullMesh is set.
        /// </summary>
        private bool SingleValue {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    // Don't serialize these as single values.
                    MVValueSequence seq = this.Value;
                    if (seq.GetCount() > 1) {
                        return false;
                    } else if (this.EndPoint == eEndpointType.Unknown) {
                        return false;
                    } else if (this.FullMesh) {
                        return false;
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// If true, this field represents a user defined fields.
        /// User Defined Fields have a special form of protocol logic where
        /// they can exceed the protocol's length.
        /// </summary>
        public bool UDF {
            // Written as a udf attribute on both the field node and the multiValue node, and part
            // of Equals.
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null)
                        return this.Data.udf;
                    else
                        return false;
                }
            }
            set {
                bool oldVal;
                bool newVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (UDF == value) {
                        return;
                    }
                    Isolate();
                    oldVal = this.Data.udf;
                    newVal = value;
                    Data.udf = value;
                }
                NotifyChanged("UDF", oldVal, newVal);
            }
        }

        /// <summary>
        /// Indicates that the are more sequence items for this field than
        /// endpoints.
        /// </summary>
        public bool FullMesh {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (this.Data != null) {
                        return this.Data.fullMesh;
                    } else {
                        return false;
                    }
                }
            }
            set {
                bool oldVal;
                bool newVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.FullMesh == value) return;
                    this.Isolate();
                    oldVal = this.Data.fullMesh;
                    newVal = value;
                    this.Data.fullMesh = value;
                }
                NotifyChanged("FullMesh", oldVal, newVal);
            }
        }

        /// <summary>
        /// Loaded from meshed attributes and written on both the field node and the multiValue node
        /// by Save; when set it also forces the multi-value XML form.
        /// </summary>
        public bool Meshed {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null) {
                        return Data.meshed;
                    } else {
                        return false;
                    }
                }
            }
            set {
                bool oldVal;
                bool newVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.Meshed == value) {
                        return;
                    }
                    this.Isolate();
                    oldVal = this.Data.meshed;
                    newVal = value;
                    Data.meshed = value;
                }
                NotifyChanged("Meshed", oldVal, newVal);
            }
        }

        /// <summary>
        /// Determines differences in value behavior with respect to directions.
        /// If unknown, applies to both directions.
        /// If source or destination, applies only to that direction.
        /// </summary>
        public eEndpointType EndPoint {
            // Any value other than Unknown forces Save to write the multi-value XML form, even for
            // a single value.
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null) {
                        return Data.endpoint;
                    } else {
                        return eEndpointType.Unknown;
                    }
                }
            }
            set {
                eEndpointType oldVal;
                eEndpointType newVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.EndPoint == value) {
                        return;
                    }
                    this.Isolate();
                    oldVal = this.Data.endpoint;
                    newVal = value;
                    Data.endpoint = value;
                }
                NotifyChanged("EndPoint", oldVal, newVal);
            }
        }

        /// <summary>
        /// True if tracking data is being collected from the field.
        /// </summary>
        public bool TrackingEnabled {
            // Set on load from the tracked attribute or from the presence of instrumentOffset, and
            // forced on by ProcessOverride, which never turns it off.
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null) {
                        return this.Data.trackingEnabled;
                    } else {
                        return false;
                    }
                }
            }
            set {
                bool oldVal;
                bool newVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.TrackingEnabled == value) return;
                    this.Isolate();
                    oldVal = this.Data.trackingEnabled;
                    newVal = value;
                    this.Data.trackingEnabled = value;
                }
                NotifyChanged("TrackingEnabled", oldVal, newVal);
            }
        }

        #region Chain From Field
        /// <summary>
        /// Guid.Empty means no chain source. Only the id is stored, so ChainFromField looks the
        /// source up in the root protocol on each read.
        /// </summary>
        private Guid ChainFromFieldId {
            get {
                 using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (this.Data != null) {
                        return this.Data.chainFromFieldId;
                    }
                    else {
                        return Guid.Empty;
                    }
                }
            }
            set {
                Guid oldVal;
                Guid newVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.ChainFromFieldId == value) return;
                    this.Isolate();
                    oldVal = this.Data.chainFromFieldId;
                    this.Data.chainFromFieldId = value;
                    newVal = value;
                }
                this.NotifyChanged("ChainFromFieldId", oldVal, newVal);
            }
        }

        /// <summary>
        /// Resolves the id against the root protocol on every read; null when the id is empty, when
        /// no field has that id, or when the match is not a Field.
        /// </summary>
        public Field ChainFromField {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    Field field = null;
                    if (this.ChainFromFieldId != Guid.Empty) {
                        ProtocolPacket protocol = this.Protocol.GetRootProtocol();
                        field = protocol.FindField(this.ChainFromFieldId) as Field;
                    }
                    return field;
                }
            }
            set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    // Stores only the id; the change event comes from the ChainFromFieldId setter,
                    // and null clears the chain.
                    if (value != null) {
                        this.ChainFromFieldId = value.Id;
                    } else {
                        ChainFromFieldId = Guid.Empty;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Loaded from and saved as the rateVaried attribute, and part of Equals.
        /// </summary>
        public bool RateVaried {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (this.Data != null)
                        return this.Data.rateVaried;
                    else
                        return false;
                }
            }
            set {
                bool oldVal;
                bool newVal;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.RateVaried == value) return;
                    this.Isolate();
                    oldVal = this.Data.rateVaried;
                    newVal = value;
                    this.Data.rateVaried = value;
                }
                this.NotifyChanged("RateVaried", oldVal, newVal);
            }
        }

        /// <summary>
        /// True when either this instance or its type is read-only, so an instance can add
        /// read-only but never remove it from a read-only type.
        /// </summary>
        public bool ReadOnly {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    bool result = false;
                    if (this.Data != null) {
                        result = this.Data.readOnly;
                    }
                    return (result || this.Type.ReadOnly);
                }
            }
            internal set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.ReadOnly == value)
                        return;
                    // The type's flag wins, so nothing is stored for read-only types; unlike most
                    // setters, this one raises no change event.
                    if (Type.ReadOnly) {
                        return;
                    }
                    Isolate();
                    this.Data.readOnly = value;
                }
            }
        }

        //Used for // Setanddata serialization.
        protected string MultiValueId {
            // Id written as a multiValuePlaceHolder child by Save and read back from that child by
            // _Load; empty means no placeholder is written.
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (this.Data != null)
                        return this.Data.multiValueId;
                    else
                        return String.Empty;
                }
            }
            set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.MultiValueId == value) return;
                    this.Isolate();
                    this.Data.multiValueId = value;
                }
            }
        }

        //Used for // Setanddata serialization.
        internal string ContainerRef {
            // Holds the refId read from an EncapsulationContainerRef child; Save writes that child
            // from the field's own Id, not from this value.
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null)
                        return this.Data.containerRef;
                    else
                        return String.Empty;
                }
            }
            private set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.ContainerRef == value) return;
                    this.Isolate();
                    this.Data.containerRef = value;
                }
            }
        }

        /// <summary>
        /// Legacy link key read from a value or multiValue child; _PostLoad and
        /// LegacyLinkedFieldFinder read it together with LinkType.
        /// </summary>
        private string LinkId {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null)
                        return Data.linkId;
                    else
                        return String.Empty;
                }
            }
            set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.LinkId == value)
                        return;
                    this.Isolate();
                    this.Data.linkId = value;
                }
            }
        }

        /// <summary>
        /// Primary for a field that takes its chain source, secondary for the field that serves as
        /// that source; _PostLoad acts only on primary.
        /// </summary>
        private string LinkType {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (Data != null)
                        return this.Data.linkType;
                    else
                        return String.Empty;
                }
            }
            set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.LinkType == value)
                        return;
                    this.Isolate();
                    this.Data.linkType = value;
                }
            }
        }

        /// <summary>
        /// Strictly speaking, the length of a field is not known. The logic of the Multi
        /// Value, the function, variable length,... Any of these things could affect
        /// the length that will be produced when all of the logic is taken into account.
        /// Length returns the length of a field as it would appear by symmitrical 
        /// inspection. It will take into account the kind of logic that we currently
        /// support, which are function padding and variable length fields.
        /// </summary>
        private int InternalLength{
            // -1 means no per-instance length, so Length falls back to the type length; _Load
            // stores -1 when the saved length equals Type.Length.
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (this.Data != null)
                        return this.Data.length;
                    else
                        return -1;
                }
            }
            set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.InternalLength == value) return;
                    this.Isolate();
                    this.Data.length = value;
                }
            }
        }

        // In order to access a data sequence it should be done in the context of a reader lock.
        internal MVValueSequence InternalValueSequence {
            // Raw stored sequence with no linking, conversion or defaults applied; null means no
            // value is set.
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (this.Data != null)
                        return this.Data.value;
                    else
                        return null;
                }
            }
            set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    // Only a null-to-null assignment is skipped; any other assignment isolates the
                    // record even if the reference is unchanged. No event is raised here, since
                    // the Value setter does that.
                    if (this.InternalValueSequence == null && value == null) return;
                    this.Isolate();
                    this.Data.value = value;
                }
            }
        }

        /// <summary>
        /// Without a record, a function is in use exactly when the type has one; a new FieldData
        /// also starts with useFunction true.
        /// </summary>
        public bool UseFunction {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    if (this.Data != null) {
                        return this.Data.useFunction;
                    } else {
                        return this.Type.HasFunction;
                    }
                }
            }
            set {
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    if (this.UseFunction == value)
                        return;

                    Isolate();
                    this.Data.useFunction = value;
                    // Any change to the function flag clears random mode, which is why _Load sets
                    // UseFunction before IsRandom.
                    this.IsRandom = false;
                }
            }
        }

        /// <summary>
        /// Both flags are needed: UseFunction can be true on a type with no function, since it
        /// defaults to true.
        /// </summary>
        public bool IsAuto {
            get {
                return (this.UseFunction && this.Type.HasFunction);
            }
        }

        /// <summary>
        /// Switches to an edited value by clearing both generated sources; the stored sequence is
        /// kept.
        /// </summary>
        public void SetUseEdit() {
            this.UseFunction = false;
            this.IsRandom = false;
        }

        /// <summary>
        /// Order matters: UseFunction is set first, then Value = null clears the stored sequence.
        /// Assigning null does not touch UseFunction, so the function stays on. The null assignment
        /// is dropped for copied fields.
        /// </summary>
        public void SetUseFunction() {
            this.UseFunction = true;
            this.IsRandom = false;
            this.Value = null;
        }

        /// <summary>
        /// Compares effective values and Length on top of the base comparison, so fields with
        /// different stored data are equal when they resolve to the same values; TrackingEnabled,
        /// IsRandom and UseFunction are not compared.
        /// </summary>
        public override bool Equals(Object obj) {
            if (!base.Equals(obj))
                return false;
            Field other = obj as Field;
            if (this.Value != other.Value && !this.Value.Equals(other.Value))
                return false;
            if (this.RateVaried != other.RateVaried)
                return false;
            if (this.ReadOnly != other.ReadOnly)
                return false;
            if (this.UDF != other.UDF)
                return false;
            if (this.FullMesh != other.FullMesh)
                return false;
            if (this.EndPoint != other.EndPoint)
                return false;
            if (this.Length != other.Length)
                return false;
            if (this.Meshed != other.Meshed)
                return false;
            return true;
        }

        /// <summary>
        /// Uses only the base hash; Equals requires base.Equals first, so equal fields hash alike.
        /// </summary>
        public override int GetHashCode() {
            return base.GetHashCode();
        }

        /// <summary>
        /// Bit length used to build and convert values. A variable-length type or a positive stored
        /// length defers to Length; otherwise a padding function decides; otherwise the type's
        /// MVLength is used.
        /// </summary>
        public int MVLength {
            get {
                if (Type.VariableLength || this.InternalLength > 0) {
                    return Length;
                }
                if (Type.HasFunction && Type.Function is PaddingFunc) {
                    return (Type.Function as PaddingFunc).GetPadLengthInBits(this);
                }
                return Type.MVLength;
            }
        }

        /// <summary>
        /// Returns the Length of this field. For fields that have Length dependent upon
        /// functions, this will evaulate the function and return the result of that
        /// evaluation under the given parameters.
        /// </summary>
        public override int Length {
            // Variable-length fields take their size from the value of the field just before them
            // in the parent struct, at Type.Index - 1.
            get {
                if (Type.VariableLength) {
                    using (ReaderLock r = new ReaderLock(this)) {
                        FieldStruct parent = (FieldStruct)this.Parent;
                        // When the type's index is at or past the number of sibling fields, the
                        // length is 0.
                        if (Type.Index >= parent.Fields.Count) {
                            return 0;
                        }
                        else {
                            // Example: a previous field value of 5, WordSize 8 and
                            // VariableLengthAdjust -4 give 5 * 8 - 4 = 36; a negative result is
                            // clamped to 0.
                            Field prevField = (Field)parent.Fields[Type.Index - 1];
                            int keyVal = (int)prevField.ULongPacketValue;

                            keyVal *= Type.WordSize;
                            keyVal += Type.VariableLengthAdjust;
                            if (keyVal < 0) {
                                keyVal = 0;
                            }
                            return keyVal;
                        }
                    }
                }
                else {
                    // For fixed-length types, a padding function takes priority over a stored
                    // length, which takes priority over the type's length.
                    if (Type.HasFunction && Type.Function is PaddingFunc) {
                        return (Type.Function as PaddingFunc).GetPadLengthInBits(this);
                    } else 
                        if (InternalLength != -1) {
                            return InternalLength;
                        } else {
                            return Type.Length;
                        }
                }
            }
        }

        /// <summary>
        /// A protocol removed from the packet contributes no bits, whatever its fields' lengths.
        /// </summary>
        internal override int CalculateLength() {
            if (Protocol.ProtocolRemovedFromPacket) {
                return 0;
            }
            return Length;
        }

        /// <summary>
        /// When the root reports its offsets invalid, the whole tree is recalculated from the root
        /// at offset 0, so the first read after a change may walk every field.
        /// </summary>
        public override int OffsetFromRoot {
            get {
                using (ReaderLock r = new ReaderLock(SyncRoot)) {
                    ProtocolPacket root = Protocol.GetRootProtocol();
                    if (!root.OffsetValid) {
                        root.CalculateOffsets(0);
                    }                
                    return m_offsetFromRoot;
                }
            }
        }

        /// <summary>
        /// Parses text at the current MVLength, so the result depends on any stored or variable
        /// length at the time of the call.
        /// </summary>
        public MVValue GetMVValue(String val) {
            return Type.GetMVValue(val, MVLength);
        }

        /// <summary>
        /// Sequence form of GetMVValue; _Load uses it for plain value children after it has stored
        /// InternalLength.
        /// </summary>
        public MVValueSequence GetMVValueSequence(String val) {
            return Type.GetMVValueSequence(val, MVLength);
        }

        internal override void _Load(IxXmlNode root, eSerializationOptions options) {
            try {
                // Events stay off for the whole load so that each property assignment raises no
                // change event; the finally block turns them back on even when parsing throws.
                m_eventsEnabled = false;
                using (WriterLock w = new WriterLock(SyncRoot)) {
                    base._Load(root, options);
                    MVValueSequence value = null;
                    String multiValueId = String.Empty;
                    String multiValuePath = String.Empty;
                    bool useFunction = false;
                    String linkId = String.Empty;
                    String linkType = String.Empty;
                    eEndpointType endpoint = eEndpointType.Unknown;
                    bool fullMesh = false;
                    bool udf = false;
                    bool isRandom = false;
                    String randomMask = String.Empty;
                    bool meshed = false;
                    String dynamicFieldId = String.Empty;

                    // Boolean attributes count as set only when their text is exactly true.
                    this.RateVaried = (root.GetAttribute("rateVaried") == "true");
                    this.TrackingEnabled = (root.GetAttribute("tracked") == "true");
                    // edit=false marks the field read-only unless the type is Qos, and also marks
                    // the protocol as not deletable.
                    bool editFlag = root.GetAttribute("edit") == "false";
                    // Qos types always store readOnly false here; ReadOnly can still report true
                    // when the type itself is read-only.
                    if (Type.Qos) {
                        this.ReadOnly = false;
                    } else {
                        if (editFlag) {
                            this.ReadOnly = true;
                        } else {
                            this.ReadOnly = (root.GetAttribute("readonly") == "true");
                        }
                    }

                    udf = (root.GetAttribute("udf") == "true");
                    fullMesh = (root.GetAttribute("fullyMeshed") == "true");
                    meshed = (root.GetAttribute("meshed") == "true");
                    if (root.GetAttribute("endpoint") == "source") {
                        endpoint = eEndpointType.Source;
                    } else if (root.GetAttribute("endpoint") == "destination") {
                        endpoint = eEndpointType.Destination;
                    }
                    // The presence of instrumentOffset enables tracking regardless of the tracked
                    // attribute.
                    if (root.HasAttribute("instrumentOffset")) {
                        this.TrackingEnabled = true;
                    }

                    // Don't delete PPPoE Fields explicitly, they are handled in multiN routines
                    if (editFlag) {
                        Protocol.m_canBeDeleted = false;
                    }
                    String linkString = root.GetAttribute("linkFromId");
                    // Only text containing a hyphen is parsed as a Guid; anything else clears the
                    // chain source.
                    if (linkString.IndexOf('-') == -1) {
                        this.ChainFromFieldId = Guid.Empty;
                    } else {
                        this.ChainFromFieldId = new Guid(linkString);
                    }
                    int length = -1;
                    // A saved length equal to the type length is stored as -1, so such fields keep
                    // following the type length. InternalLength is set before the children are
                    // parsed because GetMVValueSequence uses MVLength.
                    if (root.HasAttribute("length")) {
                        length = (int)FieldInfo.ParseUInt(root.GetAttribute("length"));
                        if (length == Type.Length) {
                            length = -1;
                        }
                    }
                    this.InternalLength = length;

                    String prefUserInput = root.GetAttribute("prefUserInput");
                    if (prefUserInput.Length != 0) {
                        // Parsing is case-insensitive, and an unknown name is ignored, keeping the
                        // current style.
                        try {
                            this.PreferredUserInputType = (ePreferredUserInputTypes)Enum.Parse(typeof(ePreferredUserInputTypes), prefUserInput, true);
                        }
                        catch { }
                    }
                    dynamicFieldId = root.GetAttribute("dynamicFieldId");

                    // The endPoint spelling is checked after endpoint, so when it holds source or
                    // destination it decides.
                    if (root.GetAttribute("endPoint") == "source") {
                        endpoint = eEndpointType.Source;
                    } else if (root.GetAttribute("endPoint") == "destination") {
                        endpoint = eEndpointType.Destination;
                    }

                    // Children are read into locals, and when the same kind appears more than once
                    // the last one wins; nothing is applied to the record until after the loop.
                    foreach (IxXmlNode child in root.ChildrenSafe) {
                        if (child.NodeName == "value") {
                            value = GetMVValueSequence(child.Text);
                            //We currently only support single links
                            linkId = child.GetAttribute("linkId");
                            linkType = child.GetAttribute("linkType");

                        }
                        else if (child.NodeName == "multiValue") {
                            // An empty multiValue element is skipped. Otherwise its attributes
                            // override those read from the field node, and the parsed sequence is
                            // converted to the type's format while keeping the length it was
                            // parsed with.
                            if (child.FirstChild != null) {
                                TmpGUILib.IxXmlMVReader reader = new TmpGUILib.IxXmlMVReader(child);
                                value = MultiValue.MVXml.ParseMultiValue(reader);
                                udf = (child.GetAttribute("udf") == "true");
                                fullMesh = (child.GetAttribute("fullyMeshed") == "true");
                                meshed = (child.GetAttribute("meshed") == "true");
                                if (child.GetAttribute("endpoint") == "source") {
                                    endpoint = eEndpointType.Source;
                                } else if (child.GetAttribute("endpoint") == "destination") {
                                    endpoint = eEndpointType.Destination;
                                }
                                //We currently only support single links
                                linkId = child.GetAttribute("linkId");
                                linkType = child.GetAttribute("linkType");
                                value = MVConvert.ConvertSequence(value, 
                                                                  new MVConfig(
                                                                    Type.MVFormat, value.GetConfig().length));
                            }
                        } else if (child.NodeName == "multiValuePlaceHolder") {
                            multiValueId = child.GetAttribute("id");
                        } else if (child.NodeName == "EncapsulationContainerRef") {
                            multiValuePath = child.GetAttribute("refId");
                        } else if (child.NodeName == "function") {
                            // Only the presence of a function element matters; its content is not
                            // read here.
                            useFunction = true;
                        } else if (child.NodeName == "random") {
                            isRandom = true;
                            randomMask = child.GetAttribute("randomMask");
                        }
                    }
                    // Order matters: UseFunction is applied before IsRandom because changing it
                    // clears random mode, and IsRandom before the stored value because turning
                    // random on clears that value and the function flag.
                    this.UDF = udf;
                    this.FullMesh = fullMesh;
                    this.MultiValueId = multiValueId;
                    this.ContainerRef = multiValuePath;
                    this.UseFunction = useFunction;
                    this.LinkId = linkId;
                    this.LinkType = linkType;
                    this.EndPoint = endpoint;
                    this.IsRandom = isRandom;
                    this.RandomMask = randomMask;
                    // The value is stored only when the options include multi-values; otherwise
                    // any sequence already in the record is kept.
                    if ((options & eSerializationOptions.kIncludeMultiValues) != 0) {
                        this.InternalValueSequence = value;
                    }
                    this.Meshed = meshed;
                    this.DynamicFieldId = dynamicFieldId;
                }
            } finally {
                m_eventsEnabled = true;
            }

            // explicit notification as dirty flag must be set
            if (root.HasAttribute("modifier")) {
                // Raised after events are turned back on, so the change is recorded.
                NotifyChanged("modifier", false, true);
            }
        }

        public override IxXmlNode Save(eSerializationOptions options) {
            using (ReaderLock r = new ReaderLock(SyncRoot)) {
                // The whole write runs under one reader lock, so every setting is read from the
                // same state.
                IxXmlNode ret = base.Save(options);

                // The computed Length is always written, even when it equals the type length;
                // _Load turns that case back into -1.
                ret.SetAttribute("length", XmlConvert.ToString(this.Length));

                if (Type.DefaultValue.Length != 0) {
                    ret.SetAttribute("defaultValue", Type.DefaultValue);
                }

                ret.SetAttribute("format", Type.GetStringFormat());

                if (ReadOnly) {
                    ret.SetAttribute("readonly", "true");
                }
                if (RateVaried) {
                    ret.SetAttribute("rateVaried", "true");
                }
                if (TrackingEnabled) {
                    ret.SetAttribute("tracked", "true");
                }
                if (this.ChainFromFieldId != Guid.Empty) {
                    ret.SetAttribute("linkFromId", XmlConvert.ToString(this.ChainFromFieldId));
                }
                // The stored style is written, not the adjusted one that PreferredUserInputType
                // returns.
                if (this.Data != null) {
                    ret.SetAttribute("prefUserInput", this.Data.prefType.ToString());
                } else {
                    ret.SetAttribute("prefUserInput", ePreferredUserInputTypes.kSingleValue.ToString());
                }
                if (this.UDF) {
                    ret.SetAttribute("udf", "true");
                }
                if (this.FullMesh) {
                    ret.SetAttribute("fullyMeshed", "true");
                }
                if (this.EndPoint == eEndpointType.Source) {
                    ret.SetAttribute("endpoint", "source");
                } else if (this.EndPoint == eEndpointType.Destination) {
                    ret.SetAttribute("endpoint", "destination");
                }
                if (Meshed) {
                    ret.SetAttribute("meshed", "true");
                }
                // DynamicFieldId is empty when there is no record, so Data is dereferenced only
                // when a record exists.
                if (this.DynamicFieldId != String.Empty) {
                    ret.SetAttribute("dynamicFieldId", Data.dynamicFieldId);
                }


                // Values are written only when the options ask for them and the field is not
                // function-driven.
                if ((options & eSerializationOptions.kIncludeMultiValues) != 0) {
                    if (!Type.HasFunction || !UseFunction) {
                        // Don't serialize these as single values.
                        MVValueSequence seq = this.Value;
                        if (seq != null) {
                            // The full multi-value XML form is used when the value cannot be one
                            // plain text value: several entries, a special first value, a counter,
                            // mesh or endpoint settings, or a stored value with no fixed MVLength.
                            if (seq.GetCount() > 1
                                || seq.GetValue(0) is MVSpecial
                                || seq is MVCounter
                                || this.FullMesh
                                || this.EndPoint != eEndpointType.Unknown
                                || Meshed
                                || (this.MVLength == 0 && this.MultiValueSet)) {
                                IxXmlMVWriter writer = new IxXmlMVWriter();
                                MVXml.GenerateXml(writer, seq);
                                IxXmlNode mvXmlNode = writer.GetResult();
                                ret.AddChildInBack(mvXmlNode);
                                // The flags are repeated on the multiValue node because _Load
                                // reads them from there as well and lets them override the field
                                // node's attributes.
                                if (UDF) {
                                    mvXmlNode.SetAttribute("udf", "true");
                                }
                                if (FullMesh) {
                                    mvXmlNode.SetAttribute("fullyMeshed", "true");
                                }
                                if (EndPoint == eEndpointType.Source) {
                                    mvXmlNode.SetAttribute("endpoint", "source");
                                } else if (EndPoint == eEndpointType.Destination) {
                                    mvXmlNode.SetAttribute("endpoint", "destination");
                                }
                                if (Meshed) {
                                    mvXmlNode.SetAttribute("meshed", "true");
                                }
                            } else {
                                // Only an explicitly stored single value is written, taken from
                                // InternalValueSequence rather than Value, so default and function
                                // values produce no value child; hex-byte formats get a 0x prefix.
                                if (InternalValueSequence != null && InternalValueSequence.GetCount() == 1) {
                                    String value = InternalValueSequence.GetValue(0).Format(Type.MVFormat);
                                    if (Type.MVFormat == MVValueFormat.eMvValueFormatHexBytes) {
                                        value = "0x" + value;
                                    }
                                    IxXmlNode textValue = IxXmlNode.Create("value");
                                    textValue.Text = value;
                                    ret.AddChildInBack(textValue);
                                }
                            }
                        }
                    }
                }

                // The function element is added only when the type returns a node for it; _Load
                // sets UseFunction from the element's presence alone.
                if (UseFunction && Type.HasFunction) {
                    IxXmlNode fn = IxXmlNode.Create("function");
                    IxXmlNode fnValue = Type.GetFunctionNode();
                    if (fnValue != null) {
                        fn.AddChildInBack(fnValue);
                        ret.AddChildInBack(fn);
                    }
                }

                if (MultiValueId != String.Empty) {
                    IxXmlNode mvp = IxXmlNode.Create("multiValuePlaceHolder");
                    mvp.SetAttribute("id", MultiValueId);
                    ret.AddChildInBack(mvp);
                }

                // The reference carries the field's own Id, not the ContainerRef that was loaded.
                if ((options & eSerializationOptions.kIncludeEncapsulationContainerRefs) != 0) {
                    if (MultiValueSet || Type.MSBPartOfQos) {
                        IxXmlNode containerRef = IxXmlNode.Create("EncapsulationContainerRef");
                        containerRef.SetAttribute("refId", XmlConvert.ToString(Id));
                        ret.AddChildInBack(containerRef);
                    }
                }

                if (this.IsRandom) {
                    IxXmlNode randomNode = IxXmlNode.Create("random");
                    randomNode.SetAttribute("randomMask", RandomMask);
                    ret.AddChildInBack(randomNode);
                }

                return ret;
            }
        }

        /// <summary>
        /// Writes the record fields after the base data in a fixed order, which is the binary
        /// layout. A missing record is written as a new FieldData with its defaults. The value
        /// sequence, container ref and link fields are not part of this form.
        /// </summary>
        public override void Save(BinaryWriter writer, eSerializationOptions options) {
            using (ReaderLock r = new ReaderLock(SyncRoot)) {
                base.Save(writer, options);
                FieldData data = this.Data;
                if (data == null) {
                    data = new FieldData();
                }
                writer.Write(data.readOnly);
                writer.Write(data.rateVaried);
                writer.Write(data.trackingEnabled);
                // The Guid is written in its 16-byte array form.
                writer.Write(data.chainFromFieldId.ToByteArray());
                writer.Write((Int32)data.prefType);
                writer.Write(data.useFunction);
                writer.Write(data.multiValueId);
                writer.Write(data.isRandom);
                writer.Write(data.randomMask);
                writer.Write(data.udf);
                writer.Write(data.fullMesh);
                writer.Write(data.meshed);
                writer.Write((Int32)data.endpoint);
                writer.Write(data.length);
                writer.Write(data.dynamicFieldId);
            }
        }

        /// <summary>
        /// Walks from this field up through its parents to the first node with CopyFrom set and
        /// returns that node's FieldBase GetCopyFromRoot result; null when no node on the path has
        /// a source.
        /// </summary>
        public FieldBase GetCopyFromRoot() {
            using (ReaderLock r = new ReaderLock(SyncRoot)) {
                for (FieldBase cur = this; cur != null; cur = cur.Parent) {
                    if (cur.CopyFrom != null) {
                        return cur.GetCopyFromRoot();
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Cuts the part of seq given by offset and length into this field's format and Length,
        /// then assigns it through the Value setter, so a change event follows and copied fields
        /// ignore it.
        /// </summary>
        internal void TranslateValue(MVValueSequence seq, int offset, int length) {
            MVConfig config = new MVConfig(Type.MVFormat, this.Length);

            Value = ProtocolFieldUtil.SplitMV(seq, config, offset, length,Length);
        }

        /// <summary>
        /// Merges bits from seq, which span offset to offset + length within the root, into this
        /// field's value at OffsetFromRoot, processing at most maxcnt entries.
        /// </summary>
        internal void TranslateUdfValue(MVValueSequence seq, int offset, int length, int maxcnt) {
            MVConfig config = new MVConfig(Type.MVFormat, this.MVLength);
            MVSequenceBuilder builder = new MVSequenceBuilder(config);
            ulong count = seq.GetCount();
            if (count > (ulong)maxcnt) {
                count = (ulong)maxcnt;
            }
            // When the source matches the field exactly, it is assigned whole with no bit work.
            if (offset == this.OffsetFromRoot && length == this.MVLength) {
                Value = seq;
                return;
            }
            for (ulong i = 0; i < count; ++i) {
                MVValue val = seq.GetValue(i);
                String id = seq.GetId(i);
                ulong uval = 0;
                if (val is MVInt32) {
                    uval = (val as MVInt32).GetAsUInt();
                }
                else if (val is MVInt48) {
                    uval = (val as MVInt48).GetAsULong();
                }
                else if (val is MVInt64) {
                    uval = (val as MVInt64).GetAsULong();
                }
                // Aligns the source bits so that bit 63 is the field's first bit. Example: a 4-bit
                // value 0xA placed 4 bits past the field start is shifted left 60 into the top
                // nibble, then right 4 into bits 59 to 56.
                uval <<= 64 - length;
                if (offset - OffsetFromRoot > 0) {
                    uval >>= offset - OffsetFromRoot;
                } else if(OffsetFromRoot - offset>0){
                    uval <<= OffsetFromRoot - offset;
                }
                // The mask selects which old bits to keep. shouldRetain is false when the source
                // runs past the field's end, or starts before the field and reaches or passes its
                // end; then no old bits are merged.
                bool shouldRetain = true;
                ulong mask = 0xFFFFFFFFFFFFFFFF;
                if (offset >= OffsetFromRoot) {
                    if (offset + length > OffsetFromRoot + this.Length) {
                        mask <<= 64 - this.Length;
                        mask >>= offset - OffsetFromRoot;
                        shouldRetain = false;
                    } else {
                        mask <<= OffsetFromRoot + this.Length - (offset + length);
                        mask >>= offset - OffsetFromRoot;
                        mask = ~mask | (0xFFFFFFFFFFFFFFFF << (OffsetFromRoot + this.Length - offset));
                    }
                } else {
                    if (OffsetFromRoot + this.Length > offset + length) {
                        mask >>= offset + length - OffsetFromRoot;
                    } else {
                        shouldRetain = false;
                    }
                }

                MVValue oldMVVal = null;
                // When the existing sequence is shorter than the source, entry 0 of the existing
                // value supplies the old bits.
                if (this.Value.GetCount() <= i) {
                    oldMVVal = this.Value.GetValue(0);
                } else {
                    oldMVVal = this.Value.GetValue(i);
                }
                ulong oldval = 0;
                // shift moves the old value into the top of the 64-bit word: 32 for MVInt32, 16
                // for MVInt48 and 0 for MVInt64. The merged result is shifted back down by the
                // same amount.
                int shift = 0;
                if (oldMVVal is MVInt32) {
                    oldval = (oldMVVal as MVInt32).GetAsUInt();
                    shift = 32;
                } else if (oldMVVal is MVInt48) {
                    oldval = (oldMVVal as MVInt48).GetAsULong();
                    shift = 16;
                } else if (oldMVVal is MVInt64) {
                    oldval = (oldMVVal as MVInt64).GetAsULong();
                }
                if (shouldRetain) {
                    oldval <<= shift;
                    oldval &= mask;
                    uval |= oldval;
                    uval >>= shift;
                } else {
                    uval &= mask;
                    if (offset >= OffsetFromRoot) {
                        uval >>= this.Length;
                    } else { 
                        uval >>= OffsetFromRoot-offset;
                    }
                    uval >>= shift;
                }
                // The output value type follows the field's MVLength: up to 32 bits gives MVInt32,
                // up to 48 gives MVInt48, and anything longer gives MVInt64.
                if (config.length <= 32) {
                    builder.Add(new MVInt32((UInt32)uval), id);
                } else if (config.length <= 48) {
                    builder.Add(new MVInt48(uval), id);
                } else {
                    builder.Add(new MVInt64(uval), id);
                }
                // A constant source produces a single entry.
                if (seq.IsConst())
                    break;
            }

            // Assigned through Value, so a change event follows and copied fields keep their
            // linked value.
            Value = builder.Get();
        }

        /// <summary>
        /// Tracking can only be switched on here, never off. A null sequence leaves the value
        /// alone; a non-null one is translated from bit 0 over the field's full Length.
        /// </summary>
        public override void ProcessOverride(MVValueSequence seq, bool trackingEnabled) {
            if (trackingEnabled) {
                this.TrackingEnabled = true;
            }
            if (seq != null) {
                this.TranslateValue(seq, 0, this.Length);
            }
        }

        private MVValueSequence GetValueFromLinked() {
            // Only MSBPartOfQos types link; for all others Value falls through to the stored
            // sequence.
            if (!Type.MSBPartOfQos) {
                return null;
            }
            FieldBase copyFrom = GetCopyFromRoot();
            if (copyFrom == null)
                return null;

            // gets to the root simple field. first item should be a struct, which is not a qos 
            // field, which may contain multiple non-simple fields. 
            while (copyFrom != null && !(copyFrom is Field)) {
                if (copyFrom is FieldChoice) {
                    copyFrom = (copyFrom as FieldChoice).Child;
                } else if (copyFrom is FieldStruct) {
                    copyFrom = (copyFrom as FieldStruct).Fields[0];
                }
            }

            // Reached when the descent hits a choice with no child.
            if (copyFrom == null) {
                throw new Exception("Copy from simple field not found!");
            }

            Field that = copyFrom as Field;
            MVValueSequence seq = that.Value;
            // When the lengths differ, each value is shifted by the difference. Example: an 8-bit
            // source 0x3 into a 12-bit field shifts left 4 to give 0x30; a 12-bit 0x345 into an
            // 8-bit field shifts right 4 to give 0x34. Entry ids are dropped.
            if (that.MVLength != this.MVLength) {
                MVConfig config = new MVConfig(Type.MVFormat, this.MVLength);
                MVSequenceBuilder builder = new MVSequenceBuilder(config);
                int bitDifference = this.MVLength - that.MVLength;
                for (ulong i = 0, iMax = seq.GetCount(); i < iMax; ++i) {
                    MVInt32 val = seq.GetValue(i) as MVInt32;
                    if (val == null) {
                        // Only MVInt32 values can be rescaled; any other value type throws.
                        throw new Exception("Only integer fields supported!");
                    }
                    uint ret = val.GetAsUInt();
                    if (bitDifference > 0) {
                        ret = ret << bitDifference;
                    }
                    else {
                        ret = ret >> (-bitDifference);
                    }
                    builder.Add(new MVInt32(ret), String.Empty);
                }

                return builder.Get();
            }

            return seq;
        }

        /// <summary>
        /// The record behind every property; null when m_data is null or not a FieldData, which is
        /// why each getter checks it.
        /// </summary>
        private Field.FieldData Data {
            get { return m_data as Field.FieldData; }
        }

        /// <summary>
        /// Makes FieldBase create the Field-specific record, so the cast in Data succeeds for
        /// records made here.
        /// </summary>
        protected override FieldBaseData CreateData() {
            return new FieldData();
        }

        /// <summary>
        /// Per-instance state of a field. Clone copies every member, and value is copied by
        /// reference, so the clone shares the same sequence object until one side assigns a new
        /// one.
        /// </summary>
        protected class FieldData : FieldBase.FieldBaseData {
            protected void Copy(Field.FieldData other) {
                base.Copy(other);
                this.value = other.value;
                this.rateVaried = other.rateVaried;
                this.trackingEnabled = other.trackingEnabled;
                this.readOnly = other.readOnly;
                this.udf = other.udf;
                this.fullMesh = other.fullMesh;
                this.meshed = other.meshed;
                this.endpoint = other.endpoint;
                this.multiValueId = other.multiValueId;
                this.containerRef = other.containerRef;
                this.useFunction = other.useFunction;
                this.chainFromFieldId = other.chainFromFieldId;
                this.linkId = other.linkId;
                this.linkType = other.linkType;
                this.length = other.length;
                this.isRandom = other.isRandom;
                this.randomMask = other.randomMask;

                this.prefType = other.prefType;
                this.dynamicFieldId = other.dynamicFieldId;
            }

            public override FieldBaseData Clone() {
                Field.FieldData copy = new Field.FieldData();
                copy.Copy(this);
                return copy;
            }
            internal String multiValueId = String.Empty;
            internal String containerRef = String.Empty;
            /// <summary>
            /// A new record starts with the function on and length -1, meaning no length override.
            /// </summary>
            internal bool useFunction = true;
            internal Guid chainFromFieldId = Guid.Empty;
            internal String linkId = String.Empty;
            internal String linkType = String.Empty;
            internal int length = -1;

            internal MVValueSequence value;
            internal bool rateVaried;
            internal bool trackingEnabled;
            internal bool readOnly;
            internal bool udf;
            internal bool fullMesh;
            internal bool meshed;
            internal bool isRandom;
            internal String randomMask = String.Empty;
            internal String dynamicFieldId = String.Empty;
            internal eEndpointType endpoint;
            internal ePreferredUserInputTypes prefType;
        }

        private delegate MVValueSequence ConvertLinkedValue(MVValueSequence from);
    }
}
