/*
 * Stores many protocol packets of the same shape as one shared, value-stripped skeleton plus a
 * short list of per-packet differences. ProtocolKey identifies a shape by an MD5 digest of the
 * packet saved without multivalues. GetSkeleton looks that key up in a weak-reference cache, and
 * optionally a strong one, under a single lock, and creates and registers a skeleton when none is
 * alive. GetDifferences walks a packet's fields in the skeleton's order and records every non-null
 * value sequence, plus the rx id, traffic group, flow descriptor value and first active tracker.
 * GetProtocol(diffs) clones the skeleton and writes those values back. Skeletons, keys and
 * differences serialize through IxSerializable, and static counters tally what a save wrote.
 */
using System;
using System.Collections.Generic;
using Ixlevik.Attribute;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using TmpGUILib.SerializeUtil;
using Ixlevik.RpFramework.Logging;
using DortaVo.Shared;
using System.Windows.Forms;
using MultiValue;

namespace DortaVo.Traffic.Middleware.Protocols {
    /// <summary>
    /// Skeleton of a basic protocol
    /// </summary>
    public class ProtocolSkeleton : IxSerializable {
        #region private members
        /// <summary>
        /// Private clone of the source packet with rx id, traffic group, flow descriptor value and
        /// field value sequences cleared; callers only ever receive clones of it.
        /// </summary>
        private ProtocolPacket m_protocol;
        /// <summary>
        /// Fields in expansion order; index i here is paired with index i of any packet passed to
        /// GetDifferences.
        /// </summary>
        private List<Field> m_fields;
        /// <summary>
        /// All ids of the stripped packet, compared position by position in GetIdDifferences.
        /// </summary>
        private List<Guid> m_ids;

        /// <summary>
        /// Entry names in the serialized form; renaming them stops previously saved data from being
        /// read back.
        /// </summary>
        private const string sKey = "m_key";
        private const string sEncapsulation = "m_encapsulationStream";
        #endregion

        /// <summary>
        /// A skeleton stays reachable through this map only while something else holds it; entries
        /// whose target was collected are kept and read as null.
        /// </summary>
        static Dictionary<ProtocolKey, WeakReference> ms_cache =
            new Dictionary<ProtocolKey, WeakReference>();
        /// <summary>
        /// Non-null only while CreateStrongReferences is true, and then it pins every skeleton
        /// added.
        /// </summary>
        static Dictionary<ProtocolKey, ProtocolSkeleton> ms_strongCache = null;

        // optimization counters
        internal static long ms_numberOfSkeletons = 0;
        /// <summary>
        /// Not changed anywhere in this file.
        /// </summary>
        internal static long ms_numberOfDifferences = 0;
        internal static long ms_numberOfMultivalues = 0;
        internal static long ms_totalLengthOfMultivalues = 0;
        /// <summary>
        /// Meant to be called before a save so that the next report covers that save alone.
        /// </summary>
        public static void ClearSaveConfigCounts() {
            ms_numberOfSkeletons = 0;
            ms_numberOfDifferences = 0;
            ms_numberOfMultivalues = 0;
            ms_totalLengthOfMultivalues = 0;
        }
        public static void ReportSaveConfigCounts() {
            // Nothing is logged when no skeleton was written since the counters were last cleared.
            if (ms_numberOfSkeletons != 0) {
                Log.Info("Traffic config report: skeletons: {0}, multivalues: {1}, total mv length: {2}", new object[] {
                    ms_numberOfSkeletons, ms_numberOfMultivalues, ms_totalLengthOfMultivalues});
            }
        }

        #region static members
        // static access

        static object ms_dataLock = new object();

        /// <summary>
        /// Returns null both when the key was never added and when its skeleton has been collected;
        /// it never creates one.
        /// </summary>
        public static ProtocolSkeleton GetSkeleton(ProtocolKey key) {
            lock (ms_dataLock) {
                ProtocolSkeleton ret = null;
                WeakReference weak = null;
                ms_cache.TryGetValue(key, out weak);
                if (weak != null) {
                    // Target becomes null once the garbage collector has reclaimed the skeleton.
                    ret = weak.Target as ProtocolSkeleton;
                }
                return ret;
            }
        }

        public static ProtocolSkeleton GetSkeleton(ProtocolPacket protocol) {
            // Hashes the packet, so packets whose multivalue-free serializations are
            // byte-identical share one skeleton.
            ProtocolKey key = new ProtocolKey(protocol);
            ProtocolSkeleton ret = GetSkeleton(key);
            if (ret == null) {
                // Built outside the lock, so two threads may both build one; AddSkeleton rechecks
                // and both end up with whichever was registered first.
                ret = new ProtocolSkeleton(key, protocol);
                ret = AddSkeleton(ret);
            }
            return ret;
        }
        static ProtocolSkeleton AddSkeleton(ProtocolSkeleton skeleton) {
            lock (ms_dataLock) {
                // GetSkeleton takes ms_dataLock again, which works because a C# lock is re-entrant
                // on the same thread.
                ProtocolSkeleton exist = GetSkeleton(skeleton.Key);
                if (exist != null) {
                    // let the orignal be destroyed
                    skeleton = exist;
                }

                // add the skeleton
                ms_cache[skeleton.Key] = new WeakReference(skeleton);
                // When strong references are on, the cached skeleton is also pinned so it cannot
                // be collected.
                if (ms_strongCache != null) {
                    ms_strongCache[skeleton.Key] = skeleton;
                }
                return skeleton;
            }
        }

        /// <summary>
        /// When enabled, the skeletons will not be freed. used
        /// for tuning.
        /// </summary>
        public static bool CreateStrongReferences {
            get {
                // Strong references are on exactly when the strong map exists.
                return ms_strongCache != null;
            }
            set {
                lock (ms_dataLock) {
                    if (value) {
                        // Turning the setting on again keeps the existing map and its pinned
                        // skeletons.
                        if (ms_strongCache == null) {
                            ms_strongCache = new Dictionary<ProtocolKey, ProtocolSkeleton>();
                        }
                    } else {
                        if (ms_strongCache != null) {
                            // dispose of references.
                            ms_strongCache.Clear();
                        }
                        // Dropping the map leaves only weak references, so skeletons nobody else
                        // holds may be collected.
                        ms_strongCache = null;
                    }
                }
            }
        }
        #endregion

        #region public members
        public ProtocolKey Key {
            get {
                return m_key;
            }
        }
        /// <summary>
        /// Frees all skeleton resources
        /// </summary>
        public static void ClearCache() {
            lock (ms_dataLock) {
                // Difference strings interned during loading are dropped together with the
                // skeletons.
                ProtocolDifference.ClearCache();
                ms_cache.Clear();
                // clearing the strong cache would not really free the references
                if (ms_strongCache != null) {
                    ms_strongCache.Clear();
                }
            }
        }
        #endregion

        #region private members
        ProtocolKey m_key = null;
        /// <summary>
        /// Takes a clone so the caller's packet is not altered by the clearing below.
        /// </summary>
        private ProtocolSkeleton(ProtocolKey key, ProtocolPacket protocol) {
            m_key = key;
            m_protocol = protocol.Clone() as ProtocolPacket;

            // init default trivial values
            m_protocol.RxIdValue = null;
            m_protocol.TrafficGroupValue = null;
            if (m_protocol.FlowDescriptor != null) {
                m_protocol.FlowDescriptor.Value = null;
            }
            // remove multivalues from skeleton
            m_protocol.ForeachFieldBase(RemoveMValues);

            // Read after stripping, so the field list and id list describe the skeleton's
            // structure rather than any packet's values.
            m_fields = m_protocol.GetFields();
            m_ids = m_protocol.GetAllIds();
        }
        /// <summary>
        /// Deserialization path: reads the key and the packet stream and builds the packet without
        /// multivalues.
        /// </summary>
        ProtocolSkeleton(IxSerializeInInfo info, System.Runtime.Serialization.StreamingContext context) {
            m_key = info.GetObject(sKey, context, ProtocolKey.Create) as ProtocolKey;
            Stream stream = info.GetStream(sEncapsulation);

            m_protocol = new ProtocolPacket(stream, eSerializationOptions.kNoMultiValues);
            m_fields = m_protocol.GetFields();
            m_ids = m_protocol.GetAllIds();
            // The return value is ignored: if a live skeleton with this key is already cached,
            // that one stays registered and this instance is not cached.
            AddSkeleton(this);
        }
        #endregion

        #region IxSerializable Members

        public void GetObjectData(IxSerializeOutInfo info, System.Runtime.Serialization.StreamingContext context) {
            info.AddObject(sKey, Key, typeof(ProtocolKey));
            Stream stream = info.AddStream(sEncapsulation);
            // When AddStream returns null the packet is neither written nor counted.
            if (stream != null) {
                ms_numberOfSkeletons++;
               m_protocol.Save(stream, eSerializationOptions.kIncludeMultiValues);
            }
        }

        public static object Create(IxSerializeInInfo info, System.Runtime.Serialization.StreamingContext context) {
            return new ProtocolSkeleton(info, context);
        }

        #endregion

        /// <summary>
        /// Extracts a list of ProtocolDifference between
        /// the stored skeleton protocol and a supplied protocol.
        /// </summary>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public List<ProtocolDifference> GetDifferences(ProtocolPacket protocol) {
            // The reader lock on the packet's SyncRoot is held for the whole comparison so its
            // fields and trackers are read as one consistent state.
            using (new ReaderLock(protocol.SyncRoot)) {         // Lock the whole method
                // compare counts
                List<Field> fields = protocol.GetFields();
                // Only the count is checked; field identity is not compared, so position i is
                // assumed to be the same field in both lists.
                if (fields.Count != m_fields.Count) {
                    throw new System.InvalidOperationException("protocol is different from skeleton");
                }
                List<ProtocolDifference> ret = new List<ProtocolDifference>();
                // difference rxid
                if (protocol.RxIdValue != null) {
                    // Special values are filed under fixed Guids, which is how GetProtocol tells
                    // them apart from field ids.
                    ret.Add(new ProtocolDifference(ProtocolDifference.RxId, protocol.RxIdValue));
                }
                // difference trafficgroup id
                if (protocol.TrafficGroupValue != null) {
                    ret.Add(new ProtocolDifference(ProtocolDifference.TgId, protocol.TrafficGroupValue));
                }
                // difference flowdescriptor values
                if (protocol.FlowDescriptor != null) {
                    if (protocol.FlowDescriptor.Value != null) {
                        ret.Add(new ProtocolDifference(ProtocolDifference.FdId, protocol.FlowDescriptor.Value));
                    }
                }
                // check for dynamic field trackers
                if (protocol.DynamicFieldTrackers != null) {
                    // Only the first tracker with a non-null m_tracker is recorded, with its
                    // dictionary key kept as the SubId; the break skips the rest.
                    foreach (KeyValuePair<string, DynamicFieldTracker> pair in protocol.DynamicFieldTrackers) {
                        if (pair.Value.m_tracker != null) {
                            ret.Add(new ProtocolDifference(ProtocolDifference.FieldTrackerId, pair.Key, pair.Value.m_tracker));
                            break;
                        }
                    }
                }
                // go by expansion order
                for (int i = 0; i < fields.Count; i++) {
                    Field f = fields[i];
                    if (f.InternalValueSequence != null) {
                        // The skeleton's field id is used, so FindField on a skeleton clone in
                        // GetProtocol resolves it.
                        ret.Add(new ProtocolDifference(m_fields[i].Id, f.InternalValueSequence));
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Extracts a set of Id difference between
        /// the stored skeleton protocol and the
        /// supplied protocol
        /// </summary>
        /// <param name="protocol"></param>
        /// <returns></returns>
        public List<IdDifference> GetIdDifferences(ProtocolPacket protocol) {
            using (new ReaderLock(protocol.SyncRoot)) {         // Lock the method
                List<Guid> ids = protocol.GetAllIds();
                // Sized for the worst case in which every id differs.
                List<IdDifference> ret = new List<IdDifference>(ids.Count);

                // Throws when the id lists differ in length; nothing is matched by content.
                if (ids.Count != m_ids.Count) {
                    throw new System.InvalidOperationException("protocol is different from skeleton by Ids count");
                }
                for (int i = 0; i < m_ids.Count; i++) {
                    // Old holds the packet's id and New the skeleton's id at that same position.
                    if (ids[i] != m_ids[i]) {
                        ret.Add(new IdDifference(ids[i], m_ids[i]));
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Computes a key from the stored skeleton protocol.
        /// </summary>
        /// <returns>the key of the stored protocol</returns>
        public ProtocolKey GetOwnKey() {
            // Hashes the stripped packet, whereas Key was hashed from the packet given to
            // GetSkeleton before its values were cleared.
            return new ProtocolKey(m_protocol);
        }

        /// <summary>
        /// Deserializes the ProtocolPacket holding this protocol
        /// skeleton.
        /// </summary>
        /// <returns>Clone of the ProtocolPacket</returns>
        public ProtocolPacket GetProtocol() {
            // A fresh clone on each call, so callers may modify it without touching the shared
            // skeleton.
            return (m_protocol.Clone() as ProtocolPacket);
        }

        /// <summary>
        /// Deserializes the ProtocolPacket belonging to the skeleton
        /// overlayed with the supplied protocol differences.
        ///  
        /// old skeleton + ( diffs ) = new protocol
        /// </summary>
        /// <param name="diffs">ieSuppied protocol differences</param>
        /// <returns>the new protocol</returns>
        public ProtocolPacket GetProtocol(List<ProtocolDifference> diffs) {
            // deserialize the skeleton
            ProtocolPacket ret = m_protocol.Clone() as ProtocolPacket;
            // Differences are applied in list order, so a later entry with the same id overwrites
            // an earlier one.
            foreach (ProtocolDifference diff in diffs) {
                // rx id
                if (diff.Id == ProtocolDifference.RxId) {
                    ret.RxIdValue = diff.Value;
                }
                // trafficgroup id
                else if (diff.Id == ProtocolDifference.TgId) {
                    ret.TrafficGroupValue = diff.Value;
                }
                // flow descriptor 
                else if (diff.Id == ProtocolDifference.FdId) {
                    ret.FlowDescriptor.Value = diff.Value;
                }
                // dynamic tracking
                else if (diff.Id == ProtocolDifference.FieldTrackerId) {
                    DynamicFieldTracker tracker;
                    // A tracker name absent from the clone is ignored.
                    if (ret.DynamicFieldTrackers.TryGetValue(diff.SubId, out tracker)) {
                        tracker.m_tracker = diff.Value;
                    }
                } else {
                    // field values
                    Field f = ret.FindField(diff.Id) as Field;
                    if (f != null) {
                        f.InternalValueSequence = diff.Value;
                    }
                }
            }
            return ret;
        }

        #region Foreach method
        /// <summary>
        /// Callback for ForeachFieldBase; it always returns true, leaves InstanceLookup nodes
        /// untouched and clears the value sequence of every other Field.
        /// </summary>
        bool RemoveMValues(FieldBase i_obj) {
            // Clear istances but not values
            if (i_obj is InstanceLookup)
                return true;

            Field field = i_obj as Field;
            if (field != null) {
                field.InternalValueSequence = null;
            }
            return true;
        }
        #endregion
    }

    /// <summary>
    /// Identifies a skeleton shape: equality compares digest bytes, and the hash code is a stored
    /// number.
    /// </summary>
    public class ProtocolKey : IxSerializable {
        byte[] m_key = null;
        int m_hashCode = 0;
        private const string sKeyBytes = "m_bytes";
        private const string sKeyHash = "m_hash";

        /// <summary>
        /// The hash is stored exactly as given, so dictionary lookups only match other keys if it
        /// agrees with how equal byte arrays were hashed elsewhere.
        /// </summary>
        public ProtocolKey(byte[] key, int hash) {
            m_key = key;
            m_hashCode = hash;
        }
        ProtocolKey(IxSerializeInInfo info, System.Runtime.Serialization.StreamingContext context) {
            // deserilaize the serialized key
            m_key = info.GetByteArray(sKeyBytes);
            // The stored hash is restored as saved rather than recomputed from the bytes.
            m_hashCode = info.GetInt32(sKeyHash);
        }

        public ProtocolKey(ProtocolPacket protocol) {
            MemoryStream memStream = new MemoryStream();
            BinaryWriter binaryStream = new BinaryWriter(memStream);
            // Multivalues are left out, so packets that differ only in value sequences produce the
            // same bytes.
            protocol.Save(binaryStream, eSerializationOptions.kNoMultiValues);
            byte[] packedData = memStream.ToArray();
            MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
            // MD5 gives a 16-byte digest of the serialized packet.
            m_key = md5.ComputeHash(packedData);
            // The digest is formatted as 16 hyphen-separated hex pairs, and that string's hash
            // becomes the key's hash code.
            String hash = BitConverter.ToString(m_key);
            m_hashCode = hash.GetHashCode();
        }

        #region IxSerializable Members

        public void GetObjectData(IxSerializeOutInfo info, System.Runtime.Serialization.StreamingContext context) {
            info.AddValue(sKeyBytes, m_key);
            info.AddValue(sKeyHash, m_hashCode);
        }

        public static object Create(IxSerializeInInfo info, System.Runtime.Serialization.StreamingContext context) {
            return new ProtocolKey(info, context);
        }

        #endregion

        public override int GetHashCode() {
            return m_hashCode;
        }
        /// <summary>
        /// Compares digest bytes one by one; the stored hash code takes no part.
        /// </summary>
        public override bool Equals(object obj) {
            ProtocolKey k = obj as ProtocolKey;
            if (k == null) {
                return false;
            }
            if (k.m_key.Length != m_key.Length) {
                return false;
            }
            for (int i = 0; i < m_key.Length; i++) {
                if (k.m_key[i] != m_key[i]) {
                    return false;
                }
            }
            return true;
        }

    }

    /// <summary>
    /// Pairs the id found in a packet (Old) with the skeleton's id at the same position (New).
    /// </summary>
    public class IdDifference {
        public readonly Guid Old;
        public readonly Guid New;

        public IdDifference(Guid _old, Guid _new) {
            Old = _old;
            New = _new;
        }
    }

    /// <summary>
    /// Represents a difference between two Protocol instances
    /// </summary>
    [IxSerializable]
    public class ProtocolDifference : IxSerializable {
        // global ids
        public static readonly Guid RxId = new Guid("9069FD81-9F0B-4657-9E2E-283E8421D6F0");

        /// <summary>
        /// These fixed ids are tested before the field lookup in GetProtocol, so a field carrying
        /// one of them would be treated as that special value.
        /// </summary>
        public static readonly Guid TgId = new Guid("5AB334AC-D1C7-4d69-827C-185F7AC80CB5");

        public static readonly Guid FdId = new Guid("D979B885-AEE9-459f-B49E-F2D642DC05D6");

        public static readonly Guid FieldTrackerId = new Guid("B73B252D-9978-4200-AF81-46241C16CC81");

        /// <summary>
        /// Shares one string instance per distinct SubId read during deserialization; created on
        /// first use and dropped by ClearCache.
        /// </summary>
        static Dictionary<string, string> ms_internPool;

        #region private members
        Guid m_id;
        string m_subId;
        MVValueSequence m_value;

        const string sId = "m_id";
        const string sSubId = "m_subId";
        const string sValue = "m_value";
        #endregion

        /// <summary>
        /// Called by ProtocolSkeleton.ClearCache while it holds the skeleton lock.
        /// </summary>
        internal static void ClearCache() {
            if (ms_internPool != null) {
                ms_internPool.Clear();
            }
            ms_internPool = null;
        }

        #region internal members
        /// <summary>
        /// Difference with no sub-id, used for rx id, traffic group, flow descriptor and field
        /// values.
        /// </summary>
        internal ProtocolDifference(Guid id, MVValueSequence value) {
            m_id = id;
            m_subId = null;
            m_value = value;
        }

        /// <summary>
        /// Difference with a sub-id, used for a dynamic tracker whose name is the sub-id.
        /// </summary>
        internal ProtocolDifference(Guid id, string subId, MVValueSequence value) {
            m_id = id;
            m_subId = subId;
            m_value = value;
        }
        #endregion

        #region public members
        public Guid Id {
            get {
                return m_id;
            }
        }
        public string SubId {
            get {
                return m_subId;
            }
        }
        #endregion

        #region MValue
        public MVValueSequence Value {
            get {
                return m_value;
            }
        }
        #endregion

        #region IxSerializable Members

        public void GetObjectData(IxSerializeOutInfo info, System.Runtime.Serialization.StreamingContext context) {
            info.AddValue(sId, m_id);
            // SubId is written only when present; the reader leaves it null when the entry is
            // missing.
            if (m_subId != null) {
                info.AddValue(sSubId, m_subId);
            }

            // massive values
            if (m_value != null) {
                // When AddStream returns null the value is neither written nor counted.
                Stream stream = info.AddStream(sValue);
                if (stream != null) {
                    ProtocolSkeleton.ms_numberOfMultivalues++;

                    // serialize the sequence
                    using (XmlTextWriter w = new XmlTextWriter(stream, null)) {
                        // Records the start position so the number of bytes the XML takes can be
                        // added to the running total.
                        long pos1 = stream.Position;
                        MVXml.GenerateXml(w, m_value);
                        // Flushing first makes buffered XML reach the stream before Position is
                        // read.
                        w.Flush();
                        ProtocolSkeleton.ms_totalLengthOfMultivalues += (stream.Position - pos1);
                    }
                }
            }
        }

        ProtocolDifference(IxSerializeInInfo info, System.Runtime.Serialization.StreamingContext context) {
            m_id = info.GetGuid(sId);

            // empty
            if (info.GetString(sSubId, out m_subId)) {
                m_subId = Intern(m_subId);
            }

            // optional stream
            Stream stream = info.GetStream(sValue);
            // A missing stream leaves m_value null, matching a difference saved without a value.
            if (stream != null) {
                // deserilaize
                using (XmlTextReader r = new XmlTextReader(stream)) {
                    m_value = MVXml.ParseMultiValue(r);
                }
            }
        }

        public static object Create(IxSerializeInInfo info, System.Runtime.Serialization.StreamingContext context) {
            return new ProtocolDifference(info, context);
        }
        #endregion

        /// <summary>
        /// Returns the first instance stored for an equal string, so repeated sub-ids share one
        /// object; null passes through unchanged.
        /// </summary>
        static string Intern(string str) {
            if (str == null) {
                return null;
            }
            if (ms_internPool == null) {
                ms_internPool = new Dictionary<string, string>();
            }
            string ret = null;
            if (!ms_internPool.TryGetValue(str, out ret)) {
                ms_internPool[str] = ret = str;
            }
            return ret;
        }
    }
}
