/*
 * Extracts a bit range from multi-value field sequences and looks up protocol fields by
 * hierarchical id. SplitMV builds a ShiftAndMask visitor from the offset and width, then converts
 * a constant sequence directly or remaps every sequence through the visitor. The visitor's
 * DescentInfo_* calls decide whether ShouldDescend lets it reach nested sequences, and Postmap
 * rebuilds each sequence value by value. The FindField/FindFieldInfo searches prune by id prefix;
 * GetAvailable* then collect the configurable leaf fields under the match. GetIndexToInsertField
 * finds the position that keeps a field collection ordered by type index.
 */
using CommonTools;
using System.Text;
using Ixia.RpFramework.SerialLib;
using System.Collections.Generic;
using Ixia.RpFramework.Metaschema.Deprecated;
using System;
using System.Windows.Forms;
using TmpGUILib;
using DortaVo.Traffic.Middleware;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;
using DortaVo.Shared;
namespace DortaVo.Traffic2
{
    /// <summary>
    /// Remap visitor that shifts each value right by a fixed count and keeps only the low mask
    /// bits, so a value keeps a sub-range of its bits.
    /// </summary>
    class ShiftAndMask : MVRemapSequencesVisitor
    {
        /// <summary>
        /// Set by DescentInfo_Reset and cleared by the other DescentInfo_* calls; ShouldDescend
        /// returns it.
        /// </summary>
        private bool m_enter;
        private int m_shift;
        /// <summary>
        /// Used only for values that are not MVInt32/48/64, which go through BigInteger.
        /// </summary>
        private BigInteger m_bigMask;
        private ulong m_mask;
        private MVConfig m_cfg;
        public ShiftAndMask(int shiftBits, int maskBits, MVConfig cfg)
        {
            this.m_shift = shiftBits;
            // A width of 64 or more is special-cased because C# masks a ulong shift count to six
            // bits, so 1 << 64 would give 1 and the mask would become 0. Example: maskBits 8 gives
            // 0xFF.
            this.m_mask = maskBits >= 64 ? ulong.MaxValue : (((ulong)1) << maskBits) - 1;
            this.m_cfg = cfg;
            // Built as (1 << maskBits) - 1 so it holds masks of any width, not only those up to 64
            // bits.
            this.m_bigMask = new BigInteger(1);
            m_bigMask <<= maskBits;
            --m_bigMask;
        }

        public override void DescentInfo_Reset()
        {
            this.m_enter = true;
        }

        public override void DescentInfo_Parent(MVValueSequence parentSeq)
        {
            // Descent stops below MVNest and MVLimit parents; Postmap handles those sequences
            // itself.
            if (parentSeq is MVNest || parentSeq is MVLimit)
            {
                this.m_enter = false;
            }
        }

        public override void DescentInfo_IsIdSeq(bool isIdSeq)
        {
            if (isIdSeq)
            {
                this.m_enter = false;
            }
        }

        public override bool ShouldDescend()
        {
            return this.m_enter;
        }
        /// <summary>
        /// For MVInt32 the result is always MVInt32, with the mask cut to its low 32 bits. For
        /// MVInt48/64 the result type follows cfg.length. Any other type is shifted and masked as a
        /// BigInteger and converted by MVConvert.ToMVValue.
        /// </summary>
        public MVValue Convert(MVValue val)
        {
            if (val is MVInt32)
            {
                uint v = (val as MVInt32).GetAsUInt();
                v >>= this.m_shift;
                v &= (uint)this.m_mask;
                return new MVInt32(v);
            }
            else
            {
                ulong v;
                if (val is MVInt48)
                {
                    v = (val as MVInt48).GetAsULong();
                }
                else if (val is MVInt64)
                {
                    v = (val as MVInt64).GetAsULong();
                }
                else
                {
                    BigInteger valObj = MVConvert.ToBigInteger(val);
                    return MVConvert.ToMVValue((valObj >> this.m_shift) & this.m_bigMask, this.m_cfg.length);
                }
                v >>= this.m_shift;
                v &= this.m_mask;
                if (this.m_cfg.length <= 32)
                {
                    return new MVInt32((uint)v);
                }
                else if (this.m_cfg.length <= 48)
                {
                    return new MVInt48(v);
                }
                else
                {
                    return new MVInt64(v);
                }
            }
        }
        /// <summary>
        /// Only arrays, counters, nests and limits are rebuilt; any other sequence is returned as
        /// is.
        /// </summary>
        public override MVValueSequence Postmap(MVValueSequence seq)
        {
            if(!(seq is MVArray || seq is MVCounter ||
                seq is MVNest || seq is MVLimit))
            {
                return seq;
            }
            // A constant sequence becomes a counter with a zero step that repeats the converted
            // value GetCount times and keeps the first id.
            if(seq.IsConst())
            {
                MVValue value = this.Convert(seq.GetValue(0));
                return new MVCounter(value, value.GetZero(), seq.GetCount(), seq.GetId(0), this.m_cfg);
            }
            // Otherwise each value is converted in order and re-added with its traffic id, so the
            // builder can regroup the results.
            MVValueSequenceEnumerator enumerator = seq.GetSubsetEnumerator(0, seq.GetCount());
            MVSequenceBuilder builder = new MVSequenceBuilder(this.m_cfg);
            while (enumerator.MoveNext())
            {
                builder.Add(this.Convert(enumerator.Current), enumerator.TrafficId);
            }
            return builder.Get();
        }
    }

    public class ProtocolFieldUtil
	{
        /// <summary>
        /// Depth-first search that relies on a child's id starting with its parent's id. Any
        /// subtree whose id is not a prefix of the target is skipped. A FieldStruct is searched
        /// under a reader lock. A FieldChoice is followed only through its current Child.
        /// </summary>
        public static FieldBase FindField(FieldBase field, string id)
        {
            if (field == null)
            {
                return null;
            }
            if (field.Type.Id == id)
            {
                return field;
            }
            if (!id.StartsWith(field.Type.Id))
            {
                return null;
            }
            if (field is FieldStruct)
            {
                FieldStruct fieldStruct = field as FieldStruct;
                using (new ReaderLock(fieldStruct))
                {
                    foreach (FieldBase fieldBase in fieldStruct.Fields)
                    {
                        FieldBase found = FindField(fieldBase, id);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
            }
            if (field is FieldChoice)
            {
                return FindField((field as FieldChoice).Child, id);
            }
            return null;
        }
		/// <summary>
		/// If the id names a Field, that field is returned whether or not it is configurable. If it
		/// names a FieldStruct, only its direct Field children whose type is Configurable are
		/// returned. Otherwise the array is empty.
		/// </summary>
		public static Field[] GetAvailableFields(FieldBase root, string id)
		{
			List<Field> list = new List<Field>();
			FieldBase fieldBase = ProtocolFieldUtil.FindField(root, id);
			if (fieldBase is Field)
			{
				list.Add(fieldBase as Field);
			}
			if (fieldBase is FieldStruct)
			{
				FieldStruct fieldStruct = fieldBase as FieldStruct;
				using (new ReaderLock(fieldStruct.Fields.SyncRoot))
				{
					foreach (FieldBase child in fieldStruct.Fields)
					{
						Field fld = child as Field;
						if (fld != null)
						{
							if (fld.Type.Configurable)
							{
								list.Add(fld);
							}
						}
					}
				}
			}
			return list.ToArray();
		}
        /// <summary>
        /// Same prefix-pruned search as FindField, applied to the FieldBaseInfo description tree;
        /// no lock is taken.
        /// </summary>
        public static FieldBaseInfo FindFieldInfo(FieldBaseInfo field, string id)
        {
            if (field == null)
            {
                return null;
            }
            if (field.Id == id)
            {
                return field;
            }
            if (!id.StartsWith(field.Id))
            {
                return null;
            }
            if (field is FieldContainerInfo)
            {
                FieldContainerInfo fieldContainerInfo = field as FieldContainerInfo;
                foreach (FieldBaseInfo fieldBaseInfo in fieldContainerInfo.Fields)
                {
                    FieldBaseInfo found = FindFieldInfo(fieldBaseInfo, id);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Unlike GetAvailableFields, a FieldInfo matched directly is returned only when it is
        /// Configurable.
        /// </summary>
        public static FieldInfo[] GetAvailableFieldInfos(FieldBaseInfo root, string id)
        {
            List<FieldInfo> fieldInfos = new List<FieldInfo>();
            FieldBaseInfo fieldBaseInfo = FindFieldInfo(root, id);
            if (fieldBaseInfo is FieldInfo)
            {
                FieldInfo fieldInfo = fieldBaseInfo as FieldInfo;
                if (fieldInfo != null)
                {
                    if (fieldInfo.Configurable)
                    {
                        fieldInfos.Add(fieldInfo);
                    }
                }
            }
            if (fieldBaseInfo is FieldContainerInfo)
            {
                foreach (FieldBaseInfo child in (fieldBaseInfo as FieldContainerInfo).Fields)
                {
                    FieldInfo fieldInfo = child as FieldInfo;
                    if (fieldInfo != null)
                    {
                        if (fieldInfo.Configurable)
                        {
                            fieldInfos.Add(fieldInfo);
                        }
                    }
                }
            }
            return fieldInfos.ToArray();
        }
        /// <summary>
        /// Looks only at direct header fields of protocols named IPv4. When nothing matches, both
        /// the result and foundProtocol are null.
        /// </summary>
        public static FieldBaseInfo GetIPv4PriorityField(out ProtocolType foundProtocol)
        {
            foundProtocol = null;
            IList<ProtocolType> allProtocols = ProtocolType.GetAllProtocols();
            foreach (ProtocolType p in allProtocols)
            {
                if (p.Name == "IPv4")
                {
                    foreach (FieldBaseInfo fieldBaseInfo in p.Header.Fields)
                    {
                        if (fieldBaseInfo.Id == "IPv4.header.priority")
                        {
                            foundProtocol = p;
                            return fieldBaseInfo;
                        }
                    }
                }
            }
            return null;
        }

		/// <summary>
		/// Only the kUseFunction command is acted on, and only when the field type has a function;
		/// other commands do nothing.
		/// </summary>
		public static void ExecuteFieldCommand(Field field, ValueInfo value)
		{
			if (!value.Properties.IsCommand)
			{
				return;
			}
			switch (value.Properties.Command.CommandType)
			{
				case ValueInfoCommand.eCommandType.kUseFunction:
					if(field.Type.HasFunction)
					{
						field.SetUseFunction();
					}
					break;
			}
		}
        /// <summary>
        /// Non-Field inputs leave info unchanged.
        /// </summary>
        public static void SetProperties(ValueInfo info, FieldBase ifield)
        {
            Field field = ifield as Field;
            if (field == null)
            {
                return;
            }
            info.Properties.ReadOnly = field.ReadOnly;
            info.Properties.IsAuto = field.IsAuto;
            info.Properties.SupportAuto = field.Type.HasFunction;
        }

        /// <summary>
        /// A field whose parent is not a FieldStruct always gets index 0.
        /// </summary>
        public static int GetIndexToInsertField(FieldBase fld)
        {
            FieldStruct rs = fld.Parent as FieldStruct;
            if (rs == null)
            {
                return 0;
            }
            FieldCollection fldColl = rs.Fields;
            return GetIndexToInsertField(fldColl, fld);
        }
        /// <summary>
        /// Returns the slot that keeps coll sorted by Type.Index, placing the field after any
        /// entries with an equal index. Example: indexes [1,3,5] and a field index of 3 give i=1
        /// (3&lt;=3, 5&gt;3), so the result is 2. A field index equal to the last entry reaches the
        /// final iteration and returns Count. The lookup runs under a reader lock on the
        /// collection.
        /// </summary>
        public static int GetIndexToInsertField(FieldCollection coll, FieldBase fld)
        {
            using (new ReaderLock(coll.SyncRoot))
            {
                if (coll.Count == 0)
                {
                    return 0;
                }
                if (fld.Type.Index < coll[0].Type.Index)
                {
                    return 0;
                }
                if (fld.Type.Index > coll[coll.Count - 1].Type.Index)
                {
                    return coll.Count;
                }
                for (int i = 0; i <= coll.Count - 1; i++)
                {
                    if (i == coll.Count - 1)
                    {
                        if (coll[i].Type.Index <= fld.Type.Index)
                        {
                            return i + 1;
                        }
                        else
                        {
                            return 0;
                        }
                    }
                    else
                    {
                        if (coll[i].Type.Index <= fld.Type.Index && coll[i + 1].Type.Index > fld.Type.Index)
                        {
                            return i + 1;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Takes destLength bits starting offset bits below the top of a length-bit value. Example:
        /// length 16, offset 4 and destLength 8 give shift 4 and mask 0xFF, so 0xABCD becomes 0xABC
        /// and then 0xBC.
        /// </summary>
        public static MVValueSequence SplitMV(MVValueSequence seq, MVConfig cfg, int offset,
            int length, int destLength)
		{
           	ShiftAndMask shiftAndMask = new ShiftAndMask(length - destLength - offset, destLength, cfg);
            // A constant input becomes a single-entry counter with an empty id, so the remap is
            // skipped.
            if (seq.IsConst())
            {
                MVValue val = shiftAndMask.Convert(seq.GetValue(0));
                return new MVCounter(val, val.GetZero(), 1, "", cfg);
            }
            seq = seq.RemapSequences(shiftAndMask);
            // The remap can leave a constant sequence; it is collapsed the same way.
            if (seq.IsConst())
            {
                MVValue val = seq.GetValue(0);
                return new MVCounter(val, val.GetZero(), 1, "", cfg);
            }
            return seq;
		}
	}
}
