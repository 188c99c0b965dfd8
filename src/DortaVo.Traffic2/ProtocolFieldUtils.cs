using CommonTools;
using System.Text;
using Ixia.RpFramework.SerialLib;
using System.Collections.Generic;
using Ixia.RpFramework.Metaschema.Deprecated;
using System;
using System.Windows.Forms;
using TmpGUILib;
using DortaVo.Traffic.Middleware;
using MultiValue;
using DortaVo.Shared;
namespace DortaVo.Traffic2
{
    class ShiftAndMask : MVRemapSequencesVisitor
    {
        private bool m_enter;
        private int m_shift;
        private DortaVo.Traffic.Middleware.BigInteger m_bigMask;
        private ulong m_mask;
        private MultiValue.MVConfig m_cfg;
        public ShiftAndMask(int shiftBits, int maskBits, MultiValue.MVConfig cfg)
        {
            this.m_shift = shiftBits;
            this.m_mask = maskBits >= 64 ? ulong.MaxValue : (((ulong)1) << maskBits) - 1;
            this.m_cfg = cfg;
            this.m_bigMask = new DortaVo.Traffic.Middleware.BigInteger(1);
            m_bigMask <<= maskBits;
            --m_bigMask;
        }

        public override void DescentInfo_Reset()
        {
            this.m_enter = true;
        }

        public override void DescentInfo_Parent(MultiValue.MVValueSequence parentSeq)
        {
            if (parentSeq is MultiValue.MVNest || parentSeq is MultiValue.MVLimit)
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
        public MultiValue.MVValue Convert(MultiValue.MVValue val)
        {
            if (val is MultiValue.MVInt32)
            {
                uint v = (val as MultiValue.MVInt32).GetAsUInt();
                v >>= this.m_shift;
                v &= (uint)this.m_mask;
                return new MultiValue.MVInt32(v);
            }
            else
            {
                ulong v;
                if (val is MultiValue.MVInt48)
                {
                    v = (val as MultiValue.MVInt48).GetAsULong();
                }
                else if (val is MultiValue.MVInt64)
                {
                    v = (val as MultiValue.MVInt64).GetAsULong();
                }
                else
                {
                    DortaVo.Traffic.Middleware.BigInteger valObj = MVConvert.ToBigInteger(val);
                    return MVConvert.ToMVValue((valObj >> this.m_shift) & this.m_bigMask, this.m_cfg.length);
                }
                v >>= this.m_shift;
                v &= this.m_mask;
                if (this.m_cfg.length <= 32)
                {
                    return new MultiValue.MVInt32((uint)v);
                }
                else if (this.m_cfg.length <= 48)
                {
                    return new MultiValue.MVInt48(v);
                }
                else
                {
                    return new MultiValue.MVInt64(v);
                }
            }
        }
        public override MultiValue.MVValueSequence Postmap(MultiValue.MVValueSequence seq)
        {
            if(!(seq is MultiValue.MVArray || seq is MultiValue.MVCounter ||
                seq is MultiValue.MVNest || seq is MultiValue.MVLimit))
            {
                return seq;
            }
            if(seq.IsConst())
            {
                MultiValue.MVValue value = this.Convert(seq.GetValue(0));
                return new MultiValue.MVCounter(value, value.GetZero(), seq.GetCount(), seq.GetId(0), this.m_cfg);
            }
            MultiValue.MVValueSequenceEnumerator enumerator = seq.GetSubsetEnumerator(0, seq.GetCount());
            MultiValue.MVSequenceBuilder builder = new MultiValue.MVSequenceBuilder(this.m_cfg);
            while (enumerator.MoveNext())
            {
                builder.Add(this.Convert(enumerator.Current), enumerator.TrafficId);
            }
            return builder.Get();
        }
    }

    public class ProtocolFieldUtil
	{
        public static DortaVo.Traffic.Middleware.Protocols.FieldBase FindField(DortaVo.Traffic.Middleware.Protocols.FieldBase field, string id)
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
            if (field is DortaVo.Traffic.Middleware.Protocols.FieldStruct)
            {
                DortaVo.Traffic.Middleware.Protocols.FieldStruct fieldStruct1 = field as DortaVo.Traffic.Middleware.Protocols.FieldStruct;
                using (new ReaderLock(fieldStruct1))
                {
                    foreach (DortaVo.Traffic.Middleware.Protocols.FieldBase fieldBase in fieldStruct1.Fields)
                    {
                        DortaVo.Traffic.Middleware.Protocols.FieldBase fieldBase1 = FindField(fieldBase, id);
                        if (fieldBase1 != null)
                        {
                            return fieldBase1;
                        }
                    }
                }
            }
            if (field is DortaVo.Traffic.Middleware.Protocols.FieldChoice)
            {
                return FindField((field as DortaVo.Traffic.Middleware.Protocols.FieldChoice).Child, id);
            }
            return null;
        }
		public static DortaVo.Traffic.Middleware.Protocols.Field[] GetAvailableFields(DortaVo.Traffic.Middleware.Protocols.FieldBase root, string id)
		{
			List<DortaVo.Traffic.Middleware.Protocols.Field> list = new List<DortaVo.Traffic.Middleware.Protocols.Field>();
			DortaVo.Traffic.Middleware.Protocols.FieldBase fieldBase = ProtocolFieldUtil.FindField(root, id);
			if (fieldBase is DortaVo.Traffic.Middleware.Protocols.Field)
			{
				list.Add(fieldBase as DortaVo.Traffic.Middleware.Protocols.Field);
			}
			if (fieldBase is DortaVo.Traffic.Middleware.Protocols.FieldStruct)
			{
				DortaVo.Traffic.Middleware.Protocols.FieldStruct fieldStruct1 = fieldBase as DortaVo.Traffic.Middleware.Protocols.FieldStruct;
				using (new ReaderLock(fieldStruct1.Fields.SyncRoot))
				{
					foreach (DortaVo.Traffic.Middleware.Protocols.FieldBase fieldBase1 in fieldStruct1.Fields)
					{
						DortaVo.Traffic.Middleware.Protocols.Field fld = fieldBase1 as DortaVo.Traffic.Middleware.Protocols.Field;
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
        public static DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo FindFieldInfo(DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo @field, string id)
        {
            if (@field == null)
            {
                return null;
            }
            if (@field.Id == id)
            {
                return @field;
            }
            if (!id.StartsWith(@field.Id))
            {
                return null;
            }
            if (@field is DortaVo.Traffic.Middleware.Protocols.FieldContainerInfo)
            {
                DortaVo.Traffic.Middleware.Protocols.FieldContainerInfo fieldContainerInfo = @field as DortaVo.Traffic.Middleware.Protocols.FieldContainerInfo;
                foreach (DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo fieldBaseInfo in fieldContainerInfo.Fields)
                {
                    DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo fieldBaseInfo1 = FindFieldInfo(fieldBaseInfo, id);
                    if (fieldBaseInfo1 != null)
                    {
                        return fieldBaseInfo1;
                    }
                }
            }
            return null;
        }
        public static DortaVo.Traffic.Middleware.Protocols.FieldInfo[] GetAvailableFieldInfos(DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo root, string id)
        {
            List<DortaVo.Traffic.Middleware.Protocols.FieldInfo> fieldInfos = new List<DortaVo.Traffic.Middleware.Protocols.FieldInfo>();
            DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo fieldBaseInfo = FindFieldInfo(root, id);
            if (fieldBaseInfo is DortaVo.Traffic.Middleware.Protocols.FieldInfo)
            {
                DortaVo.Traffic.Middleware.Protocols.FieldInfo fieldInfo = fieldBaseInfo as DortaVo.Traffic.Middleware.Protocols.FieldInfo;
                if (fieldInfo != null)
                {
                    if (fieldInfo.Configurable)
                    {
                        fieldInfos.Add((DortaVo.Traffic.Middleware.Protocols.FieldInfo)fieldBaseInfo);
                    }
                }
            }
            if (fieldBaseInfo is DortaVo.Traffic.Middleware.Protocols.FieldContainerInfo)
            {
                foreach (DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo fieldBaseInfo1 in (fieldBaseInfo as DortaVo.Traffic.Middleware.Protocols.FieldContainerInfo).Fields)
                {
                    DortaVo.Traffic.Middleware.Protocols.FieldInfo fieldInfo = fieldBaseInfo1 as DortaVo.Traffic.Middleware.Protocols.FieldInfo;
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
        public static DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo GetIPv4PriorityField(out DortaVo.Traffic.Middleware.Protocols.ProtocolType foundProtocol)
        {
            foundProtocol = null;
            IList<DortaVo.Traffic.Middleware.Protocols.ProtocolType> allProtocols = DortaVo.Traffic.Middleware.Protocols.ProtocolType.GetAllProtocols();
            foreach (DortaVo.Traffic.Middleware.Protocols.ProtocolType p in allProtocols)
            {
                if (p.Name == "IPv4")
                {
                    foreach (DortaVo.Traffic.Middleware.Protocols.FieldBaseInfo fieldBaseInfo in p.Header.Fields)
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

		public static void ExecuteFieldCommand(DortaVo.Traffic.Middleware.Protocols.Field field, ValueInfo value)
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
        public static void SetProperties(ValueInfo info, DortaVo.Traffic.Middleware.Protocols.FieldBase ifield)
        {
            DortaVo.Traffic.Middleware.Protocols.Field field = ifield as DortaVo.Traffic.Middleware.Protocols.Field;
            if (field == null)
            {
                return;
            }
            info.Properties.ReadOnly = field.ReadOnly;
            info.Properties.IsAuto = field.IsAuto;
            info.Properties.SupportAuto = field.Type.HasFunction;
        }

        public static int GetIndexToInsertField(DortaVo.Traffic.Middleware.Protocols.FieldBase fld)
        {
            DortaVo.Traffic.Middleware.Protocols.FieldStruct rs = fld.Parent as DortaVo.Traffic.Middleware.Protocols.FieldStruct;
            if (rs == null)
            {
                return 0;
            }
            DortaVo.Traffic.Middleware.Protocols.FieldCollection fldColl = rs.Fields;
            return GetIndexToInsertField(fldColl, fld);
        }
        public static int GetIndexToInsertField(DortaVo.Traffic.Middleware.Protocols.FieldCollection coll, DortaVo.Traffic.Middleware.Protocols.FieldBase fld)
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

        public static MultiValue.MVValueSequence SplitMV(MultiValue.MVValueSequence seq, MultiValue.MVConfig cfg, int offset,
            int length, int destLength)
		{
           	ShiftAndMask shiftAndMask = new ShiftAndMask(length - destLength - offset, destLength, cfg);
            if (seq.IsConst())
            {
                MultiValue.MVValue val = shiftAndMask.Convert(seq.GetValue(0));
                return new MVCounter(val, val.GetZero(), 1, "", cfg);
            }
            seq = seq.RemapSequences(shiftAndMask);
            if (seq.IsConst())
            {
                MultiValue.MVValue val = seq.GetValue(0);
                return new MVCounter(val, val.GetZero(), 1, "", cfg);
            }
            return seq;
		}
	}
}
