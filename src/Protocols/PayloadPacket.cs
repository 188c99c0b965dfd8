using System;
using System.IO;
using TmpGUILib;
using DortaVo.Shared;
using DortaVo.TrafficShared;

namespace DortaVo.Traffic.Middleware.Protocols
{
	/// <summary>
	/// PayloadPacket represents the payload of the packet stream
	/// </summary>
	public sealed class PayloadPacket : Packet
	{
		/// <summary>
		/// m_frameByteSize, m_encapsByteSize and m_requiredLength are in bytes; Length reports
		/// bits.
		/// </summary>
		private DataPattern.ePayloadTypes m_payloadType;
		private int m_frameByteSize;
		private int m_encapsByteSize;
		private string m_customString;
		private bool m_repeat;
		// Must initialize due to the impact on frame size
		private int m_requiredLength = 64;

		/// <summary>
		/// default constructor
		/// </summary>
		public PayloadPacket()
		{
		}

		/// <summary>
		/// constructor
		/// </summary>
		/// <param name="type">type of packet</param>
		/// <param name="customStr">string to use</param>
		/// <param name="repeat">should pattern be repeated</param>
		public PayloadPacket(DataPattern.ePayloadTypes type, string customStr, bool repeat)
		{
			SetData(type, customStr, repeat);
		}

		/// <summary>
		/// sets the data of the packet
		/// </summary>
		/// <param name="type">type of packet</param>
		/// <param name="customStr">string to use</param>
		/// <param name="repeat">should pattern be repeated</param>
		public void SetData(DataPattern.ePayloadTypes type, string customStr, bool repeat)
		{
			m_payloadType = type;
			// Only the custom string goes through its property and so reaches the root's
			// FrameType. The type and the repeat flag are stored locally.
			CustomString = customStr;
			m_repeat = repeat;
		}

		/// <summary>
		/// gets/sets the payload type
		/// </summary>
		public DataPattern.ePayloadTypes PayloadType
		{
			// When the root protocol has a FrameType, that FrameType owns the value and the local
			// field is ignored. The setter updates both.
			get 
			{
				ProtocolPacket pack;
				using (new ReaderLock(SyncRoot))
				{
					if (Parent != null)
					{
						pack = this.Parent.GetRootProtocol();
						if (pack.FrameType != null)
						{
							return pack.FrameType.PayloadType;
						}
					}
					return m_payloadType;
				}
			}
			set
			{
				ProtocolPacket pack;
				using (new WriterLock(SyncRoot))
				{
					if (Parent != null)
					{
						pack = this.Parent.GetRootProtocol();
						if (pack.FrameType != null)
						{
							pack.FrameType.PayloadType = value;
						}
					}
					m_payloadType = value;
				}
			}
		}

		/// <summary>
		/// gets/sets repeat data
		/// </summary>
		public bool Repeat
		{
			get 
			{
				ProtocolPacket pack;
				using (new ReaderLock(SyncRoot))
				{
					if (Parent != null)
					{
						pack = this.Parent.GetRootProtocol();
						if (pack.FrameType != null)
						{
							return pack.FrameType.Repeat;
						}
					}
					return m_repeat;
				}
			}
			set
			{
				ProtocolPacket pack;
				using (new WriterLock(SyncRoot))
				{
					if (Parent != null)
					{
						pack = this.Parent.GetRootProtocol();
						if (pack.FrameType != null)
						{
							pack.FrameType.Repeat = value;
						}
					}
					m_repeat = value;
				}
			}
		}

		/// <summary>
		/// gets/sets the required length of the payload data
		/// </summary>
		public int RequiredLength
		{
			get 
			{
				using (new ReaderLock(SyncRoot))
				{
					return m_requiredLength;
				}
			}
			set 
			{
				using (new WriterLock(SyncRoot))
				{
					m_requiredLength = value;
				}
			}
		}

		/// <summary>
		/// gets/sets custom string data
		/// </summary>
		public string CustomString
		{
			get 
			{
				ProtocolPacket pack;
				using (new ReaderLock(SyncRoot))
				{
					if (Parent != null)
					{
						pack = this.Parent.GetRootProtocol();
						if (pack.FrameType != null)
						{
							return pack.FrameType.CustomPayload;
						}
					}
					return m_customString;
				}
			}
			set 
			{
				ProtocolPacket pack;
				using (new WriterLock(SyncRoot))
				{
					if (Parent != null)
					{
						pack = this.Parent.GetRootProtocol();
						if (pack.FrameType != null)
						{
							pack.FrameType.CustomPayload = value;
						}
					}
					m_customString = value;
				}
			}
		}

		/// <summary>
		/// returns the payload as a byte array
		/// </summary>
		/// <returns>payload bytes</returns>
		public override byte[] AsByteArray()
		{
			using (new ReaderLock(SyncRoot))
			{
				return GetBytes();
			}
		}

		/// <summary>
		/// clones this packet
		/// </summary>
		/// <returns>copy</returns>
		public override object Clone()
		{
			// Copies the local fields only. The clone has no parent, and its frame and
			// encapsulation sizes are recomputed by CalculateLength once it is attached.
			PayloadPacket newPay = new PayloadPacket();
			newPay.m_requiredLength = m_requiredLength;
			newPay.m_customString = m_customString;
			newPay.m_repeat = m_repeat;
			newPay.m_payloadType = m_payloadType;
			return newPay;
		}

		/// <summary>
		/// gets the length of this packet
		/// </summary>
		public override int Length
		{
			get 
			{
				ProtocolPacket pack;
				int len;

				// Takes a writer lock because reading the length can update the cached sizes and
				// m_requiredLength.
				using (new WriterLock(SyncRoot))
				{
					if (Parent != null)
					{
						pack = Parent.GetRootProtocol();
						// A stale root length is recomputed for the whole stack. That also
						// refreshes m_encapsByteSize through CalculateLength.
						if (!pack.LengthValid)
						{
							pack.CalculateLength();
						}

						if (pack.FrameType != null)
						{
							//payload is calculated in the lengths calculated 
							// in spec. However, we need the encapsulation to
							// be different if the frame type is changed,
							// so check the size every time
							if (m_frameByteSize != pack.FrameType.FrameSize)
							{
								m_frameByteSize = pack.FrameType.FrameSize;
								pack.CalculateLength();
							}
							
							// Example: a 64-byte frame with 42 bytes of encapsulation leaves 22
							// bytes, so Length is 176 bits. Headers larger than the frame give 0.
							m_requiredLength = m_frameByteSize - m_encapsByteSize;
							if (m_requiredLength < 0)
							{
								m_requiredLength = 0;
							}
						}
					}
					// Without a FrameType this is the set or loaded value, and a negative value
					// reports 0 bits.
					len = m_requiredLength *8;
					if (len < 0)
					{
						//at least we should have something valid
						len = 0;
					}
					return len;
				}
			}
		}

		internal override int CalculateLength()
		{
			int len;

			ProtocolPacket pack;

			using (new WriterLock(SyncRoot))
			{
				if (Parent != null)
				{
					pack = Parent.GetRootProtocol();
					// Header and footer bits of the whole stack, truncated to bytes: 432 bits
					// gives 54.
					m_encapsByteSize = pack.CalculateLengthNoPayload()/8;

					if (pack.FrameType != null)
					{
						m_frameByteSize = pack.FrameType.FrameSize;

						m_requiredLength = m_frameByteSize - m_encapsByteSize;
						if (m_requiredLength < 0)
						{
							m_requiredLength = 0;
						}
					}
				}
				// Unlike Length, this does not clamp a negative m_requiredLength.
				len = m_requiredLength * 8;
			  
				return len;
			}
		}

		internal override int CalculateOffsets(int startOffset)
		{
			using (new WriterLock(SyncRoot))
			{
				// The payload is the last link, so its end is the end of the stack.
				m_offset = startOffset;
				return m_offset + this.Length;
			}
		}

		internal override void _PostLoad()
		{
		}

		internal override void _Load(TmpGUILib.IxXmlNode root, eSerializationOptions options)
		{
			string value;

			using (new WriterLock(SyncRoot))
			{
				if (root.NodeName != "finalPayload")
				{
					throw new ParsingException("Xml node must be <protocol>");
				}
				value = IxXmlNode.Intern(root.GetAttribute("payloadType"));
				// An empty payloadType keeps the current type. An unknown name makes Enum.Parse
				// throw.
				if (value.Length != 0)
				{
					m_payloadType = (DataPattern.ePayloadTypes)Enum.Parse(
						typeof(DataPattern.ePayloadTypes), value);
				}
				m_customString = root.GetAttribute("customString");
				// TryParse writes 0 and false on failure. A missing or malformed attribute
				// therefore replaces the 64-byte default with 0 and clears repeat.
				int.TryParse(root.GetAttribute("requiredLength"), out m_requiredLength);
				bool.TryParse(root.GetAttribute("repeat"), out m_repeat);
			}
		}

		/// <summary>
		/// saves the data into an xml node
		/// </summary>
		/// <param name="options">serialization options</param>
		/// <returns>ixnode created</returns>
		public override IxXmlNode Save(eSerializationOptions options)
		{				
			IxXmlNode node;
			using (new ReaderLock(SyncRoot))
			{
				node = IxXmlNode.Create("finalPayload");
				// Saves the local fields, not the values taken from the root's FrameType.
				node.SetAttribute("payloadType", m_payloadType.ToString());
				
				if (m_customString != String.Empty)
				{
					node.SetAttribute("customString", m_customString);
				}

				node.SetAttribute("requiredLength", m_requiredLength.ToString());
				node.SetAttribute("repeat", m_repeat.ToString());
				return node;
			}
		}

		/// <summary>
		/// saves the data into a binary writer
		/// </summary>
		/// <param name="writer">data destination</param>
		/// <param name="options">serialization options</param>
		public override void Save(BinaryWriter writer, eSerializationOptions options)
		{
			using (new ReaderLock(SyncRoot))
			{
				// Binary layout is tag, type, string, length, repeat, and a reader has to follow
				// the same order.
				writer.Write("payload");
				writer.Write((int)m_payloadType);
				writer.Write(m_customString ?? String.Empty);
				writer.Write(m_requiredLength);
				writer.Write(m_repeat);
			}
		}

		/// <summary>
		/// Sized by m_requiredLength as last computed, not by Length. The string and the repeat
		/// flag come from the FrameType-aware properties.
		/// </summary>
		private byte[] GetUserDefinedBytes()
		{
			byte[] array = null;

			// if we are not filling anything in, or at least we don't have anything to fill with
			if(this.CustomString == null || m_requiredLength == 0)
				return new byte[m_requiredLength];

			// first get the bytes from the text in the form of ascii or hex
			array = Utils.ConvertStrToBytes(this.CustomString);

			if (array.Length > m_requiredLength)
			{
				// A pattern longer than the payload is cut to fit.
				System.Array.Resize<byte>(ref array, m_requiredLength);
			}

			// create the array we will need
			byte[] retArray = new byte[m_requiredLength];

			// if only one copy needed
			if(this.Repeat == false)
			{
				// copy what we have into the large array as much as we can
				// clear out the remainder
				array.CopyTo(retArray, 0);
			}
			else // multiple copies needed
			{
				// this is the length of the pattern
				int nArrayLen = array.Length;

				// avoid a divide by zero if the user screwed something up
				if(nArrayLen == 0) return retArray;

				// Tiles the pattern and clips the last copy. Example: a 3-byte pattern filling 8
				// bytes is copied at 0, 3 and 6, the last copy being 2 bytes.
				for(int i = 0; i * nArrayLen < retArray.Length; ++i) // go in increments
				{
					// copy the array into the return
					System.Array.Copy(array, 0, retArray, i * nArrayLen, Math.Min(nArrayLen, retArray.Length - i * nArrayLen)); // until there finishes
					// filling the entire return array
				}
			}

			return retArray;
		}

		private byte[] GetDecrementingBytes()
		{
			// create the byte array to return
			byte[] array = new byte[m_requiredLength];

			// Values run from 255 down to 1 and repeat every 255 bytes, so 0 never appears. Index
			// 254 holds 1 and index 255 holds 255 again.
			for(int i = 0; i < m_requiredLength; ++i) // fill in all the values
			{
				// 255 - (i % 255) is the pattern
				array[i] = (byte)(255 - i % 255);
			}

			return array;
		}

		private byte[] GetDecrementingWords()
		{
			// create the array to return
			byte[] array = new byte[m_requiredLength];

			// 65535 is the high end of the ushort
			ushort value = ushort.MaxValue;

			// Writes big-endian 16-bit words from 0xFFFF downward: FF FF FF FE and so on. An odd
			// length ends with a lone high byte.
			for(int i = 0; i < array.Length;)
			{
				// get the high order of value
				array[i++] = (byte)((value & 0xFF00) >> 8); 

				// exit the loop, so low order is not assigned if we are out of space
				if(i >= array.Length) break;

				// get the low order
				array[i++] = (byte)(value & 0x00FF);

				value--;
			}

			return array;
		}

		private byte[] GetIncrementingBytes()
		{
			// create the array to return
			byte[] array = new byte[m_requiredLength];

			// Values run from 0 to 254 and then restart, so 255 never appears.
			for(int i = 0; i < m_requiredLength; ++i) // fill in all the values
			{
				// the mod is taken to keep all the values less than 255
				array[i] = (byte)(i % 255);
			}

			return array;
		}

		private byte[] GetIncrementingWords()
		{
			// create the array to return
			byte[] array = new byte[m_requiredLength];

			ushort value = 0;

			// Writes big-endian 16-bit words counting up from 0: 00 00 00 01 00 02 and so on.
			for(int i = 0; i < array.Length;)
			{
				// get the high order of value
				array[i++] = (byte)((value & 0xFF00) >> 8); 

				// exit the loop, so low order is not assigned if we are out of space
				if(i >= array.Length) break;

				// get the low order
				array[i++] = (byte)(value & 0x00FF);

				value++;
			}

			return array;
		}

		/// <summary>
		/// returns the payload bytes
		/// </summary>
		/// <returns>payload bytes</returns>
		public byte[] GetBytes()
		{
			// Random and unrecognised types return this zero-filled array.
			byte[] array = new byte[m_requiredLength];
			DataPattern.ePayloadTypes payType = this.PayloadType;
			switch(payType)
			{
				case DataPattern.ePayloadTypes.UserDefined:
					return GetUserDefinedBytes();
				case DataPattern.ePayloadTypes.DecrementingBytes:
					return GetDecrementingBytes();
				case DataPattern.ePayloadTypes.DecrementingWords:
					return GetDecrementingWords();
				case DataPattern.ePayloadTypes.IncrementingBytes:
					return GetIncrementingBytes();
				case DataPattern.ePayloadTypes.IncrementingWords:
					return GetIncrementingWords();
				case DataPattern.ePayloadTypes.Random:
					return array;
				default:
					//don't know what this type is, just send back a zero array
					return array;
			}
		}

		internal override void Fill(BinaryFiller filler)
		{
			using (new ReaderLock(SyncRoot))
			{
				// Same window logic as BinaryFiller.Fill, applied to the generated payload bytes
				// as one block of Length bits.
				byte[] tbyteArray = GetBytes();
				int tlen;

				if ((filler.m_currentBitOffset + this.Length) > filler.m_startBitOffset)
				{
					tlen = this.Length;
					int index = filler.m_currentBitOffset - filler.m_startBitOffset;
					int p = 0;
					// The payload starts before the window, so its first p bits are skipped.
					if (index < 0)
					{
						p = -index;
						tlen -= p;
						index = 0;

						filler.m_currentBitOffset = filler.m_startBitOffset;
					}
					filler.m_currentBitOffset += IxBitArray.CopyBits(
						filler.m_array,
						index,
						tbyteArray,
						p,
						tlen);
				}
				else
				{
					// preserve offset information for continuation
					filler.m_currentBitOffset += this.Length;
				}
			}
		}
	}
}
