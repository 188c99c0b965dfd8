/*
 * Checks overrides that write one raw bit range of the root packet over whatever fields it covers.
 * Custom overrides split the value across fields and subfields by their bit positions. UDF
 * overrides give whole fields their share of a multi-value sequence and report fields whose values
 * conflict, and overrides stored in saved XML are applied on load. SplitMV and MVConvert are
 * tested directly, for cutting bit ranges out of each value and for moving values between widths.
 * Overrides are set on the root, and the tested calls on an inner protocol throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DortaVo.Traffic.Middleware.Protocols;
using DortaVo.Traffic2;
using MultiValue;
using TmpGUILib;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class OverrideTests
    {
        /// <summary>
        /// Parses each hex string at the given bit width into one sequence, with empty ids.
        /// </summary>
        private static MVValueSequence Seq(int bits, params string[] hex)
        {
            MVSequenceBuilder builder = new MVSequenceBuilder(new MVConfig(MVValueFormat.eHex, bits));
            foreach (string text in hex)
                builder.Add(MVValueParse.ParseValue(text, MVValueFormat.eHex, bits), "");
            return builder.Get();
        }

        private static string Text(Field field)
        {
            // Hex text of the field's first value.
            return field.Value.GetValue(0).Format(MVValueFormat.eHex);
        }

        [Fact]
        public void CustomOverrideSpreadsAValueOverTheFieldsItCovers()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            int addresses = Stacks.Field(root, "IPv4.srcIp").OffsetFromRoot;
            // The 64-bit value at srcIp spans srcIp and then dstIp, 32 bits each; passing true
            // marks both as tracked.
            Assert.True(root.SetCustomOverride(addresses, 64, Seq(64, "0x0A0000010A000002"), true));
            Assert.Equal("0xA000001", Text(Stacks.Field(root, "IPv4.srcIp")));
            Assert.Equal("0xA000002", Text(Stacks.Field(root, "IPv4.dstIp")));
            Assert.Equal(2, root.GetTrackedFields().Count);

            int flags = root.GetProtocols()[1].Header.Find("flags").OffsetFromRoot;
            // 0x6005 is 0110 0000 0000 0101. Reserved takes the first bit, 0; fragment takes 1;
            // lastFragment takes 1; the 13-bit fragmentOffset gets 0 0000 0000 0101, which is 5.
            Assert.True(root.SetCustomOverride(flags, 16, Seq(16, "0x6005"), false));
            Assert.Equal(new[] { "0x0", "0x1", "0x1", "0x5" },
                new[] { "reserved", "fragment", "lastFragment", "fragmentOffset" }.Select(n => Text(Stacks.Field(root, "IPv4." + n))));

            ProtocolPacket ipv6 = Stacks.New("ipv6");
            // 256 bits cover the two 128-bit IPv6 addresses in order.
            Assert.True(ipv6.SetCustomOverride(Stacks.Field(ipv6, "IPv6.srcIp").OffsetFromRoot, 256,
                Seq(256, "0x20010DB8000000000000000000000001FE800000000000000000000000000002"), false));
            Assert.Equal("0x20010DB8000000000000000000000001", Text(Stacks.Field(ipv6, "IPv6.srcIp")));
            Assert.Equal("0xFE800000000000000000000000000002", Text(Stacks.Field(ipv6, "IPv6.dstIp")));

            // A range starting past the packet end is refused with false rather than an exception.
            Assert.False(root.SetCustomOverride(root.Length + 8, 8, Seq(8, "0x1"), false));
            Assert.Throws<Exception>(() => root.GetProtocols()[1].SetCustomOverride(0, 8, Seq(8, "0x1"), false));
        }

        [Fact]
        public void UdfOverrideSetsWholeFieldsAndReportsConflicts()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Field src = Stacks.Field(root, "UDP.srcPort");
            Field dst = Stacks.Field(root, "UDP.dstPort");

            List<string> conflicts;
            // There is no conflict while the covered ports hold single values.
            Assert.False(root.ConflictsWithUdfOverride(src.OffsetFromRoot, 32, out conflicts));
            dst.Value = Stacks.List(dst, "1", "2");
            // Once dstPort holds two values, an override over both ports conflicts, and the
            // conflict names that field by its display name.
            Assert.True(root.ConflictsWithUdfOverride(src.OffsetFromRoot, 32, out conflicts));
            Assert.Equal(new[] { "Destination Port" }, conflicts);

            // Each 32-bit value splits into srcPort (the high 16 bits) and dstPort (the low 16);
            // for example 0x00350050 gives 0x35 and 0x50. The count of 2 drops the third value.
            Assert.True(root.SetCustomUdfOverride(src.OffsetFromRoot, 32, Seq(32, "0x00350050", "0x00360051", "0x00370052"), 2));
            Assert.Equal(new[] { "0x35", "0x36" }, new[] { 0ul, 1ul }.Select(i => src.Value.GetValue(i).Format(MVValueFormat.eHex)));
            Assert.Equal(new[] { "0x50", "0x51" }, new[] { 0ul, 1ul }.Select(i => dst.Value.GetValue(i).Format(MVValueFormat.eHex)));
            Assert.Equal(2ul, src.Value.GetCount());

            MVValueSequence ports = Stacks.List(src, "7", "8", "9");
            // A range exactly one field wide takes the given sequence instance unchanged.
            Assert.True(root.SetCustomUdfOverride(src.OffsetFromRoot, 16, ports, 1));
            Assert.Same(ports, src.Value);
            Assert.False(root.SetCustomUdfOverride(root.Length, 8, ports, 1));
            Assert.Throws<Exception>(() => root.GetProtocols()[2].SetCustomUdfOverride(0, 8, ports, 1));
            Assert.Throws<Exception>(() => root.GetProtocols()[2].ConflictsWithUdfOverride(0, 8, out conflicts));
        }

        [Fact]
        public void OverrideInLoadedXmlSetsTheSubfields()
        {
            // The saved IPv4 XML is edited before loading. Flags is marked tracked, and both flags
            // and priority get an override child holding an 8-bit multi-value sequence.
            IxXmlNode xml = Stacks.New("ipv4").Save(eSerializationOptions.kIncludeMultiValues);
            IxXmlNode flags = xml.ChildrenSafe.First(n => n.GetAttribute("name") == "flags");
            flags.SetAttribute("tracked", "true");
            IxXmlNode priority = xml.ChildrenSafe.First(n => n.GetAttribute("name") == "priority");
            foreach (IxXmlNode node in new[] { flags, priority })
            {
                IxXmlMVWriter writer = new IxXmlMVWriter();
                MVXml.GenerateXml(writer, Seq(8, node == flags ? "0x2" : "0xB8"));
                IxXmlNode over = IxXmlNode.Create("override");
                over.AddChildInBack(writer.GetResult());
                node.AddChildInBack(over);
            }

            ProtocolPacket root = new ProtocolPacket(xml);
            // The 0x2 override sets fragment to 1 and lastFragment to 0, and priority's override
            // lands in its raw subfield.
            Assert.Equal("0x1", Text(Stacks.Field(root, "IPv4.fragment")));
            Assert.Equal("0x0", Text(Stacks.Field(root, "IPv4.lastFragment")));
            Assert.Equal("0xB8", Text(Stacks.Field(root, "IPv4.raw")));
            // The tracked mark set on flags shows up as a single tracked field named reserved.
            Assert.Equal(new[] { "reserved" }, root.GetTrackedFields().Select(f => f.Type.Name));
        }

        [Fact]
        public void SplitMVShiftsAndMasksEachValue()
        {
            MVConfig byteConfig = new MVConfig(MVValueFormat.eHex, 8);
            // Counter from 0x0102 in steps of 0x0101: 0x0102, 0x0203 and 0x0304.
            MVValueSequence counter = new MVCounter(new MVInt32(0x0102), new MVInt32(0x0101), 3, "id", new MVConfig(MVValueFormat.eHex, 16));
            // Offset 0 with width 8 cuts the high byte of each 16-bit value, and offset 8 cuts the
            // low byte; the ids carry over.
            MVValueSequence high = ProtocolFieldUtil.SplitMV(counter, byteConfig, 0, 16, 8);
            MVValueSequence low = ProtocolFieldUtil.SplitMV(counter, byteConfig, 8, 16, 8);
            Assert.Equal(new[] { "0x1", "0x2", "0x3" }, new[] { 0ul, 1ul, 2ul }.Select(i => high.GetValue(i).Format(MVValueFormat.eHex)));
            Assert.Equal(new[] { "0x2", "0x3", "0x4" }, new[] { 0ul, 1ul, 2ul }.Select(i => low.GetValue(i).Format(MVValueFormat.eHex)));
            Assert.Equal("id", low.GetId(1));

            MVValueSequence single = ProtocolFieldUtil.SplitMV(Seq(16, "0xABCD"), byteConfig, 8, 16, 8);
            Assert.Equal(1ul, single.GetCount());
            Assert.Equal("0xCD", single.GetValue(0).Format(MVValueFormat.eHex));

            // Offset 0 with width 48 out of 64 bits keeps the top 48 bits, 0x112233445566.
            MVValueSequence wide = ProtocolFieldUtil.SplitMV(Seq(64, "0x1122334455667788"), new MVConfig(MVValueFormat.eHex, 48), 0, 64, 48);
            Assert.Equal("0x112233445566", wide.GetValue(0).Format(MVValueFormat.eHex));
            MVValueSequence whole = ProtocolFieldUtil.SplitMV(Seq(64, "0x1122334455667788"), new MVConfig(MVValueFormat.eHex, 64), 0, 64, 64);
            Assert.Equal("0x1122334455667788", whole.GetValue(0).Format(MVValueFormat.eHex));
        }

        [Fact]
        public void MVConvertMovesValuesBetweenWidths()
        {
            BigInteger big = MVConvert.ToBigInteger(new MVInt64(0x1122334455667788));
            // UIntValue(n) gives the nth 32-bit word counted from the low end.
            Assert.Equal(0x55667788u, big.UIntValue(0));
            Assert.Equal(0x11223344u, big.UIntValue(1));
            Assert.IsType<MVInt32>(MVConvert.ToMVValue(big, 32));
            Assert.Equal("0x55667788", MVConvert.ToMVValue(big, 32).Format(MVValueFormat.eHex));
            // Narrower widths keep the low bits, so 48 bits give 0x334455667788.
            Assert.Equal("0x334455667788", MVConvert.ToMVValue(big, 48).Format(MVValueFormat.eHex));
            Assert.Equal(new MVInt64(0x1122334455667788), MVConvert.ToMVValue(big, 64));
            Assert.Equal("0x1122334455667788", MVConvert.ToMVValue(big, 128).Format(MVValueFormat.eHex));
            // 80 bits have no exact value type and land in MVInt128.
            Assert.IsType<MVInt128>(MVConvert.ToMVValue(big, 80));
            // 136 bits are 17 bytes in big-endian order: 9 zero bytes come before the 8 value
            // bytes.
            Assert.Equal("000000000000000000" + "1122334455667788",
                Stacks.Hex(MVConvert.ToMVValue(big, 136).FormatBinary(MVValueBinaryFormat.UnsignedBigEndian)));
            // A special value converts to zero.
            Assert.Equal(0u, MVConvert.ToBigInteger(MVSpecial.RemovePacket).UIntValue(0));

            MVValueSequence ports = Seq(32, "0x35", "0x50");
            // A sequence already at the target config is handed back as it is. A wider target
            // rebuilds it with 128-bit values and config, and null gives null.
            Assert.Same(ports, MVConvert.ConvertSequence(ports, new MVConfig(MVValueFormat.eHex, 32)));
            MVValueSequence wide = MVConvert.ConvertSequence(ports, new MVConfig(MVValueFormat.eHex, 128));
            Assert.IsType<MVInt128>(wide.GetValue(1));
            Assert.Equal(128, wide.GetConfig().length);
            Assert.Equal("0x50", wide.GetValue(1).Format(MVValueFormat.eHex));
            Assert.Null(MVConvert.ConvertSequence(null, new MVConfig(MVValueFormat.eHex, 8)));
        }
    }
}
