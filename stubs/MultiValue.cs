// Stand-in for the host application's MultiValue library: field values of fixed widths,
// their text and binary forms, value sequences (array, counter, meshed), their builder,
// optimizer and remapping visitor, and the multiValue XML form of a sequence.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using System.Xml.Linq;
using TmpGUILib;
using Numeric = System.Numerics.BigInteger;

namespace MultiValue
{
    public enum MVValueFormat
    {
        vfUnsignedInt,
        vfUnsignedInt10,
        vfIPv4,
        vfSubnetMask,
        vfIPv6,
        vfMac,
        vfOctetString,
        vfMplsHex,
        vfTimeStamp,
        eFcID,
        eNumeric = vfUnsignedInt10,
        eHex = vfUnsignedInt,
        eIpV4InDot4 = vfIPv4,
        eIpV6 = vfIPv6,
        eMac = vfMac,
        eMvValueFormatHexBytes = vfOctetString
    }

    public enum MVValueBinaryFormat
    {
        UnsignedBigEndian,
        kBigEndian = UnsignedBigEndian
    }

    public enum MVValueType
    {
        kTypeInt32,
        kTypeInt48,
        kTypeInt64,
        kTypeInt128,
        kTypeIntArb,
        kTypeSpecial,
        kTypeSnippet
    }

    public class MVConfig
    {
        public MVValueFormat format;
        public int length;

        public MVConfig(MVValueFormat format, int length)
        {
            this.format = format;
            this.length = length;
        }
    }

    /// <summary>An unsigned value of a fixed byte width, kept big-endian.</summary>
    public abstract class MVValue
    {
        internal readonly byte[] m_bytes;

        internal MVValue(byte[] bytes)
        {
            m_bytes = bytes;
        }

        public abstract MVValueType GetValueType();

        internal abstract MVValue Make(byte[] bytes);

        public virtual byte[] FormatBinary(MVValueBinaryFormat format)
        {
            return (byte[])m_bytes.Clone();
        }

        public MVValue GetZero()
        {
            return Make(new byte[m_bytes.Length]);
        }

        public virtual string Format(MVValueFormat format)
        {
            switch (format)
            {
                case MVValueFormat.eNumeric:
                    return ToNumeric().ToString(CultureInfo.InvariantCulture);
                case MVValueFormat.eIpV4InDot4:
                case MVValueFormat.vfSubnetMask:
                    return string.Join(".", Array.ConvertAll(Fit(m_bytes, 4), b => b.ToString(CultureInfo.InvariantCulture)));
                case MVValueFormat.eIpV6:
                    return new IPAddress(Fit(m_bytes, 16)).ToString();
                case MVValueFormat.eMac:
                    return string.Join(":", Array.ConvertAll(Fit(m_bytes, 6), b => b.ToString("X2")));
                case MVValueFormat.eFcID:
                    return string.Join(".", Array.ConvertAll(Fit(m_bytes, 3), b => b.ToString("X2")));
                case MVValueFormat.eHex:
                    return "0x" + ToNumeric().ToString("X").TrimStart('0').PadLeft(1, '0');
                default:
                    return Hex(m_bytes);
            }
        }

        public override bool Equals(object obj)
        {
            MVValue other = obj as MVValue;
            return other != null && other.GetType() == GetType() && Hex(other.m_bytes) == Hex(m_bytes);
        }

        public override int GetHashCode()
        {
            return Hex(m_bytes).GetHashCode();
        }

        internal Numeric ToNumeric()
        {
            byte[] little = new byte[m_bytes.Length + 1];
            for (int i = 0; i < m_bytes.Length; i++)
                little[i] = m_bytes[m_bytes.Length - 1 - i];
            return new Numeric(little);
        }

        /// <summary>A value of this type holding n modulo its width.</summary>
        internal MVValue FromNumeric(Numeric n)
        {
            return Make(Fit(MinimalBytes(n, m_bytes.Length), m_bytes.Length));
        }

        /// <summary>The value type whose width the bit length asks for, as MVConvert.GetTypeFromConfig does.</summary>
        internal static MVValue FromBytes(byte[] bytes)
        {
            switch (bytes.Length)
            {
                case 4: return new MVInt32(bytes);
                case 6: return new MVInt48(bytes);
                case 8: return new MVInt64(bytes);
                case 16: return new MVInt128(bytes, MVValueBinaryFormat.UnsignedBigEndian);
                default: return new MVIntArb(bytes, MVValueBinaryFormat.UnsignedBigEndian);
            }
        }

        internal static int WidthOf(int bitLength)
        {
            if (bitLength <= 32) return 4;
            if (bitLength <= 48) return 6;
            if (bitLength <= 64) return 8;
            if (bitLength <= 128) return 16;
            return (bitLength + 7) / 8;
        }

        /// <summary>Big-endian bytes of n modulo 2^(8*width), without leading zero bytes.</summary>
        internal static byte[] MinimalBytes(Numeric n, int width)
        {
            Numeric modulus = Numeric.One << (8 * width);
            n %= modulus;
            if (n.Sign < 0)
                n += modulus;
            byte[] little = n.ToByteArray();
            int length = little.Length;
            while (length > 1 && little[length - 1] == 0)
                length--;
            byte[] result = new byte[length];
            for (int i = 0; i < length; i++)
                result[i] = little[length - 1 - i];
            return result;
        }

        /// <summary>The last bytes of a big-endian array, zero-filled in front to the width.</summary>
        internal static byte[] Fit(byte[] bytes, int width)
        {
            byte[] result = new byte[width];
            int count = Math.Min(width, bytes.Length);
            Array.Copy(bytes, bytes.Length - count, result, width - count, count);
            return result;
        }

        internal static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
    }

    public sealed class MVInt32 : MVValue
    {
        public MVInt32(uint value) : base(Fit(MinimalBytes(value, 4), 4)) { }

        internal MVInt32(byte[] bytes) : base(Fit(bytes, 4)) { }

        public uint GetAsUInt() { return (uint)ToNumeric(); }

        public override MVValueType GetValueType() { return MVValueType.kTypeInt32; }

        internal override MVValue Make(byte[] bytes) { return new MVInt32(bytes); }
    }

    public sealed class MVInt48 : MVValue
    {
        public MVInt48(ulong value) : base(Fit(MinimalBytes(value, 6), 6)) { }

        internal MVInt48(byte[] bytes) : base(Fit(bytes, 6)) { }

        public ulong GetAsULong() { return (ulong)ToNumeric(); }

        public override MVValueType GetValueType() { return MVValueType.kTypeInt48; }

        internal override MVValue Make(byte[] bytes) { return new MVInt48(bytes); }
    }

    public sealed class MVInt64 : MVValue
    {
        public MVInt64(ulong value) : base(Fit(MinimalBytes(value, 8), 8)) { }

        internal MVInt64(byte[] bytes) : base(Fit(bytes, 8)) { }

        public ulong GetAsULong() { return (ulong)ToNumeric(); }

        public override MVValueType GetValueType() { return MVValueType.kTypeInt64; }

        internal override MVValue Make(byte[] bytes) { return new MVInt64(bytes); }
    }

    public sealed class MVInt128 : MVValue
    {
        public MVInt128(byte[] bytes, MVValueBinaryFormat format) : base(Fit(bytes, 16)) { }

        public override MVValueType GetValueType() { return MVValueType.kTypeInt128; }

        internal override MVValue Make(byte[] bytes) { return new MVInt128(bytes, MVValueBinaryFormat.UnsignedBigEndian); }
    }

    public sealed class MVIntArb : MVValue
    {
        public MVIntArb(byte[] bytes, MVValueBinaryFormat format) : base((byte[])bytes.Clone()) { }

        public override MVValueType GetValueType() { return MVValueType.kTypeIntArb; }

        internal override MVValue Make(byte[] bytes) { return new MVIntArb(bytes, MVValueBinaryFormat.UnsignedBigEndian); }
    }

    /// <summary>A special value: it removes the protocol, or the whole packet, that holds it.</summary>
    public sealed class MVSpecial : MVValue
    {
        public static readonly MVSpecial RemoveProtocol = new MVSpecial("removeProtocol");
        public static readonly MVSpecial RemovePacket = new MVSpecial("removePacket");

        private readonly string m_name;

        private MVSpecial(string name) : base(new byte[0])
        {
            m_name = name;
        }

        internal static MVSpecial Get(string name)
        {
            if (name == RemoveProtocol.m_name) return RemoveProtocol;
            if (name == RemovePacket.m_name) return RemovePacket;
            throw new FormatException("Unknown special value: " + name);
        }

        public override byte[] FormatBinary(MVValueBinaryFormat format) { return null; }

        public override string Format(MVValueFormat format) { return m_name; }

        public override MVValueType GetValueType() { return MVValueType.kTypeSpecial; }

        internal override MVValue Make(byte[] bytes) { return this; }

        public override bool Equals(object obj)
        {
            MVSpecial other = obj as MVSpecial;
            return other != null && other.m_name == m_name;
        }

        public override int GetHashCode() { return m_name.GetHashCode(); }
    }

    public static class MVValueParse
    {
        /// <summary>
        /// Parses text of the format into a value as wide as the bit length asks for.
        /// </summary>
        /// <exception cref="FormatException">The text is not of the format, or too large.</exception>
        public static MVValue ParseValue(string text, MVValueFormat format, int bitLength)
        {
            int width = MVValue.WidthOf(bitLength);
            byte[] bytes = ParseBytes(text.Trim(), format);
            for (int i = 0; i < bytes.Length - width; i++)
                if (bytes[i] != 0)
                    throw new FormatException(string.Format("'{0}' does not fit in {1} bits", text, 8 * width));
            return MVValue.FromBytes(MVValue.Fit(bytes, width));
        }

        private static byte[] ParseBytes(string text, MVValueFormat format)
        {
            IPAddress address;
            switch (format)
            {
                case MVValueFormat.eNumeric:
                    return MVValue.MinimalBytes(Numeric.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture), text.Length);
                case MVValueFormat.eIpV4InDot4:
                case MVValueFormat.vfSubnetMask:
                    if (!IPAddress.TryParse(text, out address) || address.AddressFamily != AddressFamily.InterNetwork)
                        throw new FormatException("Not an IPv4 address: " + text);
                    return address.GetAddressBytes();
                case MVValueFormat.eIpV6:
                    if (!IPAddress.TryParse(text, out address) || address.AddressFamily != AddressFamily.InterNetworkV6)
                        throw new FormatException("Not an IPv6 address: " + text);
                    return address.GetAddressBytes();
                case MVValueFormat.eMac:
                    return ParseHexParts(text, ':', 6);
                case MVValueFormat.eFcID:
                    return ParseHexParts(text, '.', 3);
                default:
                    if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        text = text.Substring(2);
                    if (text.Length == 0 || text.StartsWith("-") || text.StartsWith("+"))
                        throw new FormatException("Not a hex number: " + text);
                    return MVValue.MinimalBytes(Numeric.Parse("0" + text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture), text.Length);
            }
        }

        private static byte[] ParseHexParts(string text, char separator, int count)
        {
            string[] parts = text.Split(separator);
            if (parts.Length != count)
                throw new FormatException(string.Format("'{0}' must have {1} parts", text, count));
            return Array.ConvertAll(parts, part => byte.Parse(part, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
        }
    }

    public delegate MVValue MVValueConverter(MVValue value);

    public abstract class MVValueSequence
    {
        private readonly MVConfig m_config;

        protected MVValueSequence(MVConfig config)
        {
            m_config = config;
        }

        public MVConfig GetConfig() { return m_config; }

        public abstract ulong GetCount();

        public abstract MVValue GetValue(ulong index);

        public abstract string GetId(ulong index);

        public abstract MVValueSequence ConvertValueType(MVValueConverter converter, MVConfig config);

        internal abstract XElement ToXml();

        public bool IsConst()
        {
            for (ulong i = 1; i < GetCount(); i++)
                if (!GetValue(i).Equals(GetValue(0)))
                    return false;
            return true;
        }

        public bool IsValueAndIdConst()
        {
            for (ulong i = 1; i < GetCount(); i++)
                if (GetId(i) != GetId(0))
                    return false;
            return IsConst();
        }

        /// <summary>How many values from the index on are of the index's value type.</summary>
        public ulong GetCountBeforeNextMVType(ulong index)
        {
            MVValueType type = GetValue(index).GetValueType();
            ulong next = index + 1;
            while (next < GetCount() && GetValue(next).GetValueType() == type)
                next++;
            return next - index;
        }

        public MVValueSequenceEnumerator GetSubsetEnumerator(ulong start, ulong count)
        {
            return new MVValueSequenceEnumerator(this, start, count);
        }

        public MVValueSequence RemapSequences(MVRemapSequencesVisitor visitor)
        {
            visitor.DescentInfo_Reset();
            visitor.DescentInfo_IsIdSeq(false);
            return Remap(visitor);
        }

        internal virtual MVValueSequence Remap(MVRemapSequencesVisitor visitor)
        {
            return visitor.Postmap(this);
        }

        public override bool Equals(object obj)
        {
            MVValueSequence other = obj as MVValueSequence;
            if (other == null || other.GetCount() != GetCount())
                return false;
            for (ulong i = 0; i < GetCount(); i++)
                if (!other.GetValue(i).Equals(GetValue(i)) || other.GetId(i) != GetId(i))
                    return false;
            return true;
        }

        public override int GetHashCode()
        {
            return GetCount() == 0 ? 0 : GetCount().GetHashCode() ^ GetValue(0).GetHashCode();
        }
    }

    public class MVValueSequenceEnumerator
    {
        private readonly MVValueSequence m_sequence;
        private ulong m_next;
        private readonly ulong m_end;
        private ulong m_current;

        internal MVValueSequenceEnumerator(MVValueSequence sequence, ulong start, ulong count)
        {
            m_sequence = sequence;
            m_next = start;
            m_end = start + count;
        }

        public bool MoveNext()
        {
            if (m_next >= m_end)
                return false;
            m_current = m_next++;
            return true;
        }

        public MVValue Current { get { return m_sequence.GetValue(m_current); } }

        public string TrafficId { get { return m_sequence.GetId(m_current); } }
    }

    /// <summary>A list of values, each with its traffic id.</summary>
    public class MVArray : MVValueSequence
    {
        private readonly List<MVValue> m_values;
        private readonly List<string> m_ids;

        public MVArray(MVValue value, string id, MVConfig config)
            : this(new List<MVValue> { value }, new List<string> { id }, config) { }

        internal MVArray(List<MVValue> values, List<string> ids, MVConfig config) : base(config)
        {
            m_values = values;
            m_ids = ids;
        }

        public override ulong GetCount() { return (ulong)m_values.Count; }

        public override MVValue GetValue(ulong index) { return m_values[(int)index]; }

        public override string GetId(ulong index) { return m_ids[(int)index]; }

        public override MVValueSequence ConvertValueType(MVValueConverter converter, MVConfig config)
        {
            return new MVArray(m_values.ConvertAll(value => converter(value)), m_ids, config);
        }

        internal override XElement ToXml()
        {
            XElement array = new XElement("array");
            for (int i = 0; i < m_values.Count; i++)
                array.Add(MVXml.ValueToXml(m_values[i], m_ids[i]));
            return array;
        }
    }

    /// <summary>count values from start, each one step after the one before (modulo the width).</summary>
    public class MVCounter : MVValueSequence
    {
        private readonly MVValue m_start;
        private readonly MVValue m_step;
        private readonly ulong m_count;
        private readonly string m_id;

        public MVCounter(MVValue start, MVValue step, ulong count, string id, MVConfig config) : base(config)
        {
            m_start = start;
            m_step = step;
            m_count = count;
            m_id = id;
        }

        public override ulong GetCount() { return m_count; }

        public override MVValue GetValue(ulong index)
        {
            return m_start.FromNumeric(m_start.ToNumeric() + m_step.ToNumeric() * index);
        }

        public override string GetId(ulong index) { return m_id; }

        public override MVValueSequence ConvertValueType(MVValueConverter converter, MVConfig config)
        {
            return new MVCounter(converter(m_start), converter(m_step), m_count, m_id, config);
        }

        internal override XElement ToXml()
        {
            return new XElement("counter", new XAttribute("count", m_count), new XAttribute("id", m_id ?? string.Empty),
                MVXml.ValueToXml(m_start, null), MVXml.ValueToXml(m_step, null));
        }
    }

    /// <summary>The values of a sequence, each repeated repeatEach times, cycled up to totalCount values.</summary>
    public class MVMeshedSequence : MVValueSequence
    {
        private readonly MVValueSequence m_sequence;
        private readonly ulong m_repeatEach;
        private readonly ulong m_totalCount;

        public MVMeshedSequence(MVValueSequence sequence, ulong repeatEach, ulong totalCount) : base(sequence.GetConfig())
        {
            m_sequence = sequence;
            m_repeatEach = repeatEach;
            m_totalCount = totalCount;
        }

        public MVValueSequence NormalizeSequence()
        {
            if (m_repeatEach == 1 && m_totalCount == m_sequence.GetCount())
                return m_sequence;
            return this;
        }

        public override ulong GetCount() { return m_totalCount; }

        public override MVValue GetValue(ulong index) { return m_sequence.GetValue(Inner(index)); }

        public override string GetId(ulong index) { return m_sequence.GetId(Inner(index)); }

        private ulong Inner(ulong index)
        {
            return (index / m_repeatEach) % m_sequence.GetCount();
        }

        internal override MVValueSequence Remap(MVRemapSequencesVisitor visitor)
        {
            visitor.DescentInfo_Parent(this);
            MVValueSequence inner = visitor.ShouldDescend() ? m_sequence.Remap(visitor) : m_sequence;
            return visitor.Postmap(new MVMeshedSequence(inner, m_repeatEach, m_totalCount));
        }

        public override MVValueSequence ConvertValueType(MVValueConverter converter, MVConfig config)
        {
            return new MVMeshedSequence(m_sequence.ConvertValueType(converter, config), m_repeatEach, m_totalCount);
        }

        internal override XElement ToXml()
        {
            return new XElement("meshed", new XAttribute("repeatEach", m_repeatEach), new XAttribute("totalCount", m_totalCount),
                m_sequence.ToXml());
        }
    }

    /// <summary>Nested sequences: not made by this stand-in.</summary>
    public abstract class MVNest : MVValueSequence
    {
        private MVNest() : base(null) { }
    }

    /// <summary>Limited sequences: not made by this stand-in.</summary>
    public abstract class MVLimit : MVValueSequence
    {
        private MVLimit() : base(null) { }
    }

    public class MVSequenceBuilder
    {
        private readonly MVConfig m_config;
        private readonly List<MVValue> m_values = new List<MVValue>();
        private readonly List<string> m_ids = new List<string>();

        public MVSequenceBuilder(MVConfig config)
        {
            m_config = config;
        }

        public void Add(MVValue value, string id)
        {
            m_values.Add(value);
            m_ids.Add(id);
        }

        public MVValueSequence Get()
        {
            return new MVArray(new List<MVValue>(m_values), new List<string>(m_ids), m_config);
        }
    }

    public static class MVSequenceOptimizer
    {
        /// <summary>
        /// The same values and ids as a counter where they step evenly, else the sequence itself.
        /// </summary>
        public static MVValueSequence Optimize(MVValueSequence sequence, bool ignoreIds)
        {
            ulong count = sequence.GetCount();
            if (count < 2 || sequence is MVCounter)
                return sequence;
            MVValue first = sequence.GetValue(0);
            if (first is MVSpecial)
                return sequence;
            MVValue step = first.FromNumeric(sequence.GetValue(1).ToNumeric() - first.ToNumeric());
            MVCounter counter = new MVCounter(first, step, count, sequence.GetId(0), sequence.GetConfig());
            for (ulong i = 0; i < count; i++)
                if (!sequence.GetValue(i).Equals(counter.GetValue(i)) || (!ignoreIds && sequence.GetId(i) != counter.GetId(i)))
                    return sequence;
            return counter;
        }
    }

    /// <summary>Visits the sequences of a tree and maps each to a new one (see MVValueSequence.RemapSequences).</summary>
    public abstract class MVRemapSequencesVisitor
    {
        public virtual void DescentInfo_Reset() { }

        public virtual void DescentInfo_Parent(MVValueSequence parentSeq) { }

        public virtual void DescentInfo_IsIdSeq(bool isIdSeq) { }

        public virtual bool ShouldDescend() { return true; }

        public virtual MVValueSequence Postmap(MVValueSequence seq) { return seq; }
    }

    /// <summary>A source of one multiValue XML element.</summary>
    public abstract class MVXmlReader
    {
        internal abstract XElement GetElement();
    }

    /// <summary>
    /// The multiValue element of a sequence: its format and length, and one child for the sequence
    /// (array, counter or meshed).
    /// </summary>
    public static class MVXml
    {
        public static void GenerateXml(IxXmlMVWriter writer, MVValueSequence sequence)
        {
            writer.Result = ToXml(sequence);
        }

        public static void GenerateXml(XmlWriter writer, MVValueSequence sequence)
        {
            ToXml(sequence).WriteTo(writer);
        }

        public static MVValueSequence ParseMultiValue(MVXmlReader reader)
        {
            return Parse(reader.GetElement());
        }

        public static MVValueSequence ParseMultiValue(XmlReader reader)
        {
            return Parse(XElement.Load(reader));
        }

        private static XElement ToXml(MVValueSequence sequence)
        {
            MVConfig config = sequence.GetConfig();
            return new XElement("multiValue", new XAttribute("format", config.format), new XAttribute("length", config.length),
                sequence.ToXml());
        }

        private static MVValueSequence Parse(XElement multiValue)
        {
            MVConfig config = new MVConfig(
                (MVValueFormat)Enum.Parse(typeof(MVValueFormat), (string)multiValue.Attribute("format")),
                (int)multiValue.Attribute("length"));
            foreach (XElement child in multiValue.Elements())
                return ParseSequence(child, config);
            throw new FormatException("multiValue holds no sequence");
        }

        private static MVValueSequence ParseSequence(XElement element, MVConfig config)
        {
            List<XElement> children = new List<XElement>(element.Elements());
            switch (element.Name.LocalName)
            {
                case "array":
                    return new MVArray(children.ConvertAll(ValueFromXml), children.ConvertAll(child => (string)child.Attribute("id") ?? string.Empty), config);
                case "counter":
                    return new MVCounter(ValueFromXml(children[0]), ValueFromXml(children[1]), (ulong)element.Attribute("count"),
                        (string)element.Attribute("id"), config);
                case "meshed":
                    return new MVMeshedSequence(ParseSequence(children[0], config), (ulong)element.Attribute("repeatEach"),
                        (ulong)element.Attribute("totalCount"));
                default:
                    throw new FormatException("Unknown multi-value sequence: " + element.Name);
            }
        }

        internal static XElement ValueToXml(MVValue value, string id)
        {
            XElement element = value is MVSpecial
                ? new XElement("special", value.Format(MVValueFormat.eHex))
                : new XElement("value", MVValue.Hex(value.m_bytes));
            if (id != null)
                element.SetAttributeValue("id", id);
            return element;
        }

        private static MVValue ValueFromXml(XElement element)
        {
            if (element.Name == "special")
                return MVSpecial.Get(element.Value);
            string hex = element.Value;
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            return MVValue.FromBytes(bytes);
        }
    }
}
