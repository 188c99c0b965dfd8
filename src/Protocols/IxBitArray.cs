using System;
using System.Collections;

namespace DortaVo.Traffic.Middleware.Protocols
{
	/// <summary>
	/// This class has static methods that provide bit array functionality.
	/// </summary>
	internal class IxBitArray
	{
		/// <summary>
		/// This function will output a bit array to a byte array.
		/// If there are not enough bytes in the output array to hold the bit array, 
		/// this function will set the part of the output array that can hold 
		/// bits from the bit array and return the number of bits set.
		/// </summary>
		/// <param name="dst">The output byte array</param>
		/// <param name="dstOffset">The offset in the output byte array in bits where to start writing</param>
		/// <param name="src">The bit array.</param>
		/// <param name="srcOffset">The bit offset in the bit array where to start writing.</param>
		/// <param name="length">The number of bits to write.</param>
		/// <returns>The number of bits written</returns>
		static public int CopyBits(byte[] dst, int dstOffset, byte[] src, int srcOffset, int length)
		{
			// Bits are numbered most significant first: bit offset 13 is byte 1, mask 0x80 >> 5 =
			// 0x04.
			int dstByte = dstOffset / 8;
			int dstBit = dstOffset % 8;
			int srcByte = srcOffset / 8;
			int srcBit = srcOffset % 8;

			int bytes = length / 8;
			int bits = length % 8;

			// Fast path for when both offsets and the length fall on byte boundaries. The byte
			// count is clamped to what both arrays can hold.
			if (dstBit == 0 && srcBit == 0 && bits == 0)
			{
				if (srcByte + bytes > src.Length)
					bytes = src.Length - srcByte;
				if (dstByte + bytes > dst.Length)
					bytes = dst.Length - dstByte;

				Array.Copy(src, srcByte, dst, dstByte, bytes);
				return bytes * 8;
			}

			// Slow path, one bit at a time. Each step sets or clears only the masked destination
			// bit, so neighbouring bits in partly written bytes are kept. The loop stops at length
			// or at the end of either array.
			int i = 0, dstBitMask = 0x80 >> dstBit, srcBitMask = 0x80 >> srcBit;
			for (; i < length && dstByte < dst.Length && srcByte < src.Length; ++i)
			{
				// we copy the src bit to the dst bit
				if ((src[srcByte] & srcBitMask) != 0)
					dst[dstByte] = (byte)(dst[dstByte] | dstBitMask);
				else
					dst[dstByte] = (byte)(dst[dstByte] & (~dstBitMask));

				// increment src/dst masks, and move on to the next byte if necessary
				srcBitMask >>= 1;
				dstBitMask >>= 1;
				if (srcBitMask == 0)
				{
					++srcByte;
					srcBitMask = 0x80;
				}
				if (dstBitMask == 0)
				{
					++dstByte;
					dstBitMask = 0x80;
				}
			}

			// This can be less than length when either array runs out.
			return i;
		} // end of static method CopyBits

	} // end of class IxBitArray
}
