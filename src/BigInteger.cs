using System;
using Numeric = System.Numerics.BigInteger;

namespace DortaVo.Traffic.Middleware
{
    /// <summary>
    /// Arbitrary unsigned integer used for conversions of MVValue's wider than 64 bits.
    /// </summary>
    public class BigInteger
    {
        /// <summary>
        /// Largest length in bytes of the arrays a BigInteger is made from.
        /// </summary>
        public static readonly int MaxLength = 1024;

        private readonly Numeric m_value;

        public BigInteger(int value)
        {
            m_value = value;
        }

        /// <summary>
        /// Creates the value from unsigned big-endian bytes.
        /// </summary>
        public BigInteger(byte[] bytes)
        {
            // The extra trailing byte stays zero, so the value is read as non-negative even when
            // the first big-endian byte has its top bit set. For example, {0xFF} becomes {0xFF,
            // 0x00}, which is 255 rather than -1.
            byte[] little = new byte[bytes.Length + 1];
            for (int i = 0; i < bytes.Length; i++)
                little[i] = bytes[bytes.Length - 1 - i];
            m_value = new Numeric(little);
        }

        private BigInteger(Numeric value)
        {
            m_value = value;
        }

        /// <summary>
        /// The 32 bit word i, counted from the least significant one.
        /// </summary>
        public uint UIntValue(int i)
        {
            // Shifts right by 32*i bits and keeps the low 32 bits. For 0x1_0000_0002, word 0 is 2
            // and word 1 is 1.
            return (uint)((m_value >> (32 * i)) & uint.MaxValue);
        }

        /// <summary>
        /// The value as unsigned big-endian bytes, without leading zero bytes.
        /// </summary>
        public byte[] getBytes()
        {
            byte[] little = m_value.ToByteArray();
            int length = little.Length;
            // ToByteArray can append a zero sign byte. The trim always keeps at least one byte, so
            // zero comes back as {0}.
            while (length > 1 && little[length - 1] == 0)
                length--;
            byte[] bytes = new byte[length];
            for (int i = 0; i < length; i++)
                bytes[i] = little[length - 1 - i];
            return bytes;
        }

        public static BigInteger operator <<(BigInteger value, int shift)
        {
            return new BigInteger(value.m_value << shift);
        }

        public static BigInteger operator >>(BigInteger value, int shift)
        {
            return new BigInteger(value.m_value >> shift);
        }

        public static BigInteger operator --(BigInteger value)
        {
            return new BigInteger(value.m_value - 1);
        }

        public static BigInteger operator &(BigInteger left, BigInteger right)
        {
            return new BigInteger(left.m_value & right.m_value);
        }
    }
}
