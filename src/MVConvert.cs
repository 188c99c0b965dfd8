using System.Collections.Generic;
using System;
using MultiValue;
using TmpGUILib;
using Ixia.RpFramework.SerialLib;
using DortaVo.Traffic.Middleware.Protocols;

namespace DortaVo.Traffic.Middleware
{
    /// <summary>
    /// Useful functions for conversion of MVValue's into various number types and viceversa
    /// </summary>
    public class MVConvert
    {
        #region << Conversion To MVValue >>
        
        /// <summary>
        /// Convert BigInteger object into MVInt32 value 
        /// </summary>
        /// <param name="val">BigInteger value that will be converted</param>
        /// <returns>MVInt32 object</returns>
        public static MVInt32 ToMVInt32(BigInteger val)
        {
            // Only word 0 of the value is kept, so any bits above the low 32 are dropped.
            return new MVInt32(val.UIntValue(0));            
        }
        /// <summary>
        /// Convert BigInteger object into MVInt48 value
        /// </summary>
        /// <param name="val">BigInteger value that will be converted</param>
        /// <returns>MVInt48 object</returns>
        public static MVInt48 ToMVInt48(BigInteger val)
        {
            // Word 1 becomes the high half and word 0 the low half. For example, words 0x1 and 0x2
            // give 0x1_0000_0002.
            UInt64 v = val.UIntValue(1);
            v <<= 32;
            v |= val.UIntValue(0);
            return new MVInt48(v);
        }
        /// <summary>
        /// Convert BigInteger object into MVInt64 value
        /// </summary>
        /// <param name="val">BigInteger value that will be converted</param>
        /// <returns>MVInt64 object</returns>
        public static MVInt64 ToMVInt64(BigInteger val)
        {
            UInt64 v = val.UIntValue(1);
            v <<= 32;
            v |= val.UIntValue(0);
            return new MVInt64(v);
        }
        /// <summary>
        /// Convert BigInteger object into MVInt128 value
        /// </summary>
        /// <param name="val">BigInteger value that will be converted</param>
        /// <returns>MVInt128 object</returns>
        public static MVInt128 ToMVInt128(BigInteger val)
        {
            // The bytes are big-endian and are padded or trimmed to exactly 16 bytes.
            return new MVInt128(AdjustByteArray(val.getBytes(), 128/8), MVValueBinaryFormat.kBigEndian);
        }
        /// <summary>
        /// Convert BigInteger object into MVIntArb value with the specified bit length
        /// </summary>
        /// <param name="val">BigInteger value that will be converted</param>
        /// <param name="bitlen">Bit length of the value</param>
        /// <returns>MVIntArb object</returns>
        public static MVIntArb ToMVIntArb(BigInteger val, int bitlen)
        {
            // This rounds bits up to whole bytes. For example, 129 or 136 bits both give 17 bytes.
            int len = (bitlen + 7) / 8;
            return new MVIntArb(AdjustByteArray(val.getBytes(), len), MVValueBinaryFormat.kBigEndian);
        }
        /// <summary>
        /// Convert BigInteger object into an appropriate MVValue object with the specified bit length
        /// </summary>
        /// <param name="val">BigInteger value that will be converted</param>
        /// <param name="bitlen">Bit length of the value</param>
        /// <returns>MVInt32, MVInt48, MVInt64, MVInt128 or MVIntArb object</returns>
        public static MVValue ToMVValue(BigInteger val, int bitlen)
        {
            // The ranges are inclusive and tested in ascending order, so 33 bits maps to MVInt48.
            // Zero or negative lengths fall into MVInt32. These thresholds must match
            // GetTypeFromConfig.
            if (bitlen <= 32)
            {
                return ToMVInt32(val);
            }
            else if (bitlen <= 48)
            {
                return ToMVInt48(val);
            }
            else if (bitlen <= 64)
            {
                return ToMVInt64(val);
            }
            else if (bitlen <= 128)
            {
                return ToMVInt128(val);
            }
            else
            {
                return ToMVIntArb(val, bitlen);
            }
        }
        #endregion
        #region << Conversion From MVValue >>
        /// <summary>
        /// Convert MVValue object into BigInteger object
        /// </summary>
        /// <param name="val">MVValue object that will be converted</param>
        /// <returns>BigInteger object</returns>
        public static BigInteger ToBigInteger(MVValue val)
        {
            byte[] arr = val.FormatBinary(MVValueBinaryFormat.kBigEndian);
            // A null or empty encoding is read as zero.
            if ((arr == null) || (arr.Length == 0))
            {
                return new BigInteger(0);
            }
            if (arr.Length > BigInteger.MaxLength)
            {
                // An oversized encoding keeps only its least significant MaxLength bytes.
                arr = AdjustByteArray(arr, BigInteger.MaxLength);
            }
            return new BigInteger(arr);
        }
        #endregion
        public static MVValueSequence ConvertSequence(MVValueSequence val, MVConfig dstCfg)
        {
            if(val == null)
            {
                return null;
            }
            MVConfig cfg = val.GetConfig();
            // The input instance itself is returned when its length and format already match.
            // Callers get a new sequence only when a conversion is needed.
            if (cfg != null && cfg.length == dstCfg.length && cfg.format == dstCfg.format)
            {
                return val;
            }
            // This point is reached whenever cfg is null, and dstCfg is then dereferenced, so
            // dstCfg must be non-null for any non-null sequence.
            MVConverter converter = new MVConverter(val, dstCfg);
            return converter.Result;
        }
        public static Type GetTypeFromConfig(MVConfig dstCfg)
        {
            // This must use the same thresholds as ToMVValue. The converter skips values whose
            // type equals this result, so a mismatch would leave values unconverted.
            if (dstCfg.length <= 32)
            {
                return typeof(MVInt32);
            }
            else if (dstCfg.length <= 48)
            {
                return typeof(MVInt48);
            }
            else if (dstCfg.length <= 64)
            {
                return typeof(MVInt64);
            }
            else if (dstCfg.length <= 128)
            {
                return typeof(MVInt128);
            }
            else
            {
                return typeof(MVIntArb);
            }
        }
        /// <summary>
        /// Big-endian padding or trimming. {0x12,0x34} to length 4 gives {0,0,0x12,0x34}, and
        /// {1,2,3,4,5} to length 4 gives {2,3,4,5}. A null input yields a zeroed array.
        /// </summary>
        public static byte[] AdjustByteArray(byte[] bytes, int length)
        {
            if (bytes == null)
            {
                return new byte[length];
            }
            if (bytes.Length == length)
            {
                // The caller's array itself is returned, not a copy.
                return bytes;
            }
            byte[] newBytes = new byte[length];
            if (bytes.Length < length)
            {
                bytes.CopyTo(newBytes, length - bytes.Length);
                
            }
            else
            {
                Array.Copy(bytes, bytes.Length - length, newBytes, 0, length);
            }
            return newBytes;
        }
        class MVConverter
        {
            public readonly MVValueSequence Result;
            MVConfig m_dstCfg;
            Type m_dstType;
            public MVConverter(MVValueSequence val, MVConfig dstCfg)
            {
                m_dstCfg = dstCfg;
                // m_dstType must be set before ConvertValueType, because the callback reads it for
                // every value.
                m_dstType = GetTypeFromConfig(m_dstCfg);
                Result = val.ConvertValueType(this.AdjustMVValueToLength, m_dstCfg);
            }
            private MVValue AdjustMVValueToLength(MVValue val)
            {
                System.Type vType = val.GetType();
                // MVSpecial values and values already of the target type pass through unchanged.
                // All others go through BigInteger and are resized to the configured length.
                if (vType == typeof(MVSpecial) || vType == m_dstType)
                {
                    return val;
                }
                return MVConvert.ToMVValue(MVConvert.ToBigInteger(val), m_dstCfg.length);
            }
        }
 
    }
}
