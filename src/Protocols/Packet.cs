using System;
using System.IO;
using System.Collections.Generic;

using TmpGUILib;
using DortaVo.Shared;
using DortaVo.Shared.Wrappers;
using MultiValue;

namespace DortaVo.Traffic.Middleware.Protocols
{
    /// <summary>
    /// Represents a base class for all packet parts.
    /// </summary>
    public abstract class Packet : IRWLockable, ICloneable
    {
        private RWLock m_rwlock = RWLock.Instance;
        /// <summary>
        /// The lock associated to this packet part. It must not be confused with TrafficObject.SyncRoot.
        /// </summary>
        public RWLock SyncRoot { get { return m_rwlock; } }

        /// <summary>
        /// The parent protocol.
        /// </summary>
        internal ProtocolPacket m_parent;

        /// <summary>
        /// Loads the packet from an xml node.
        /// </summary>
        public void Load(IxXmlNode root, eSerializationOptions options)
        {
            // Load is the only entry point that runs _PostLoad. Nested packets are loaded through
            // _Load inside this same call, so _PostLoad runs once, over the whole loaded tree.
            using (new WriterLock(SyncRoot))
            {
                _Load(root, options);
                _PostLoad();
            }
        }

        internal abstract void _Load(IxXmlNode root, eSerializationOptions options);

        internal abstract void _PostLoad();

        /// <summary>
        /// The parent protocol.
        /// </summary>
        public ProtocolPacket Parent { get { using (new ReaderLock(SyncRoot)) return m_parent; } }

        /// <summary>
        /// The offset from the beginning of the packet. Everything that isn't a protocol field should be included in the offset.
        /// </summary>
        /// <remarks>
        /// Moved from field to packet due to stack packet support.
        /// </remarks>
        public int Offset
        {
            get
            {
                using (new ReaderLock(this.SyncRoot))
                {
                    // A packet with no parent is a stack root and always starts at bit 0.
                    if (m_parent == null)
                        return 0;
                    // Offsets are computed for the whole stack, from the root at bit 0, and then
                    // cached. m_offset is current only while the root's OffsetValid is set.
                    ProtocolPacket rootProt = m_parent.GetRootProtocol();
                    if (!rootProt.OffsetValid)
                        rootProt.CalculateOffsets(0);

                    return m_offset;
                }
            }
        }
        /// <summary>
        /// The internal variable used for storing the offset.
        /// </summary>
        protected int m_offset;

        /// <summary>
        /// The length of the packet part.
        /// </summary>
        public abstract int Length { get; }

        internal abstract int CalculateLength();

        /// <summary>
        /// Calculates the offsets relative to the beginning of this packet.
        /// </summary>
        /// <param name="startOffset">The absolute offset from the beginning of the packet.</param>
        /// <returns>The offset where the next protocol will start.</returns>
        internal abstract int CalculateOffsets(int startOffset);

        public virtual IxXmlNode Save(eSerializationOptions options)
        {
            IxXmlNode root = IxXmlNode.Create("packet");
            return root;
        }

        public virtual void Save(BinaryWriter writer, eSerializationOptions options)
        {
        }

        /// <summary>
        /// Converts the protocol to byte array, or fills filler.
        /// </summary>
        /// <param name="filler"></param>
        internal abstract void Fill(BinaryFiller filler);

        /// <summary>
        /// Converts the packet to byte array.
        /// </summary>
        /// <returns>The byte array representation of the packet.</returns>
        public abstract byte[] AsByteArray();

        /// <summary>
        /// Creates a copy of the packet part.
        /// </summary>
        /// <returns>The created copy.</returns>
        public abstract object Clone();
    }

    /// <summary>
    /// Copies a window of a packet's bits into m_array. m_startBitOffset is the packet bit that
    /// lands on bit 0 of the array. m_currentBitOffset is the packet bit reached so far: it starts
    /// at 0 and also advances over skipped fields, so it is always a position in the whole packet.
    /// </summary>
    class BinaryFiller
    {
        internal int m_startBitOffset;
        internal int m_currentBitOffset;
        internal byte[] m_array;


        internal BinaryFiller(byte[] array, int startBitOffset)
        {
            m_array = array;
            m_startBitOffset = startBitOffset;
        }

        /// <summary>
        /// Example: with a 4-byte array and a start of 16, the filler is finished once the cursor
        /// reaches bit 48.
        /// </summary>
        public bool Finished { get { return m_currentBitOffset >= m_startBitOffset + m_array.Length * 8; } }
        public int FilledBits
        {
            get
            {
                // Clamped to 0..array bits, because the cursor can still be before the window or
                // already past its end.
                int val = m_currentBitOffset - m_startBitOffset;
                if (val < 0)
                    val = 0;
                if (val > m_array.Length * 8)
                    val = m_array.Length * 8;
                return val;
            }
        }

        /// <summary>
        /// Rounds down, so a trailing partial byte is not counted.
        /// </summary>
        public int FilledBytes { get { return FilledBits / 8; } }

        /// <summary>
        /// Used as a ForeachFieldBase callback, where returning false stops the walk. Only Field
        /// nodes move the cursor; container nodes fall through.
        /// </summary>
        internal bool Fill(FieldBase i_obj)
        {
            Field field = i_obj as Field;
            if (field != null)
            {
                if (Finished) return false;

                // we haven't reached start offset yet, skip over this field
                if (m_currentBitOffset + field.Length <= m_startBitOffset)
                {
                    m_currentBitOffset += field.Length;
                    return true;
                }

                int length = field.Length;
                int index = m_currentBitOffset - m_startBitOffset;

                // we are already beyond start, we just need to copy a part of this array
                // Or part of it has to be ignored.
                int startOffset = 0;
                // The field straddles the window start, so its leading bits are dropped. Example:
                // cursor 10, start 16 and a 12-bit field give startOffset 6, length 6 and index 0.
                if (index < 0)
                {
                    startOffset = -index;
                    length -= startOffset;
                    index = 0;
                    m_currentBitOffset = m_startBitOffset;
                }

                MVValue value = field.PacketValue;
                if (value != null)
                {
                    // The exact length of the protocol bytes
                    int minLength = (field.Length + 7) / 8;
                    // The value
                    byte[] buffer = value.FormatBinary(MVValueBinaryFormat.UnsignedBigEndian);

                    if (buffer == null)
                        buffer = new byte[minLength];

                    // If required, adjust the buffer.
                    if (buffer.Length < minLength)
                    {
                        // Pads on the left so a short big-endian value stays right-aligned. A
                        // 1-byte value for a 12-bit field lands in byte 1 of 2.
                        byte[] extendedBuffer = new byte[minLength];
                        buffer.CopyTo(extendedBuffer, minLength - buffer.Length);
                        buffer = extendedBuffer;
                    }

                    // Bits ahead of the field in the buffer are skipped. Example: a 12-bit field
                    // in a 2-byte buffer skips 4 bits. A value wider than the field loses its high
                    // bits.
                    int extraBits = buffer.Length * 8 - field.Length;

                    m_currentBitOffset += IxBitArray.CopyBits(m_array, index, buffer, extraBits + startOffset, length);
                }
                else
                {
                    // With no value, the array bits are left as they are and only the cursor
                    // moves. CopyTo clears the array beforehand.
                    m_currentBitOffset += length;
                }
            }

            // Returns false once the window is full, which ends the field walk.
            return !Finished;
        }
    }
}
