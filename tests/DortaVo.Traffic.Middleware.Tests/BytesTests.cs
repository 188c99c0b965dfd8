/*
 * Checks the bytes that built protocol stacks serialize to, comparing the upper-case hex from
 * Stacks.Hex with expectations assembled by hand. Each test builds a stack from protocol templates
 * with the Stacks helpers, sets fields from text, fixes the payload length and then reads
 * AsByteArray. Fields such as Ethernet's etherType, the IPv4 length, protocol and flags, and the
 * UDP length are not set by the tests. Their expected values are worked out from the layers below
 * them. Packet and field lengths and offsets are in bits, while CopyTo takes byte positions.
 */
using System;
using System.IO;
using System.Xml;
using DortaVo.Shared;
using DortaVo.Traffic.Middleware.Protocols;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class BytesTests
    {
        [Fact]
        public void EthernetIpv4UdpBytesFollowTheTemplates()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Stacks.Set(root, "Ethernet.destinationAddress", "00:11:22:33:44:55");
            Stacks.Set(root, "Ethernet.sourceAddress", "66:77:88:99:AA:BB");
            Stacks.Set(root, "IPv4.srcIp", "10.0.0.1");
            Stacks.Set(root, "IPv4.dstIp", "10.0.0.2");
            Stacks.Set(root, "UDP.srcPort", "1024");
            Stacks.Set(root, "UDP.dstPort", "53");
            Stacks.Payload(root).RequiredLength = 4;

            // The expected bytes, layer by layer. Ethernet: destination, source, then 0800 for the
            // IPv4 layer above. IPv4: 4500 is version 4 with a five-word header. Total length 0x20
            // = 32 is 20 header bytes plus 8 UDP bytes plus 4 payload bytes. TTL 0x40 = 64 and
            // protocol 0x11 = 17 for UDP. UDP: ports 0x0400 = 1024 and 0x0035 = 53, and length
            // 0x0C = 12, which is 8 plus 4. Then come the four zero payload bytes and the
            // four-byte Ethernet footer.
            Assert.Equal(
                "001122334455" + "66778899AABB" + "0800" +
                "4500" + "0020" + "0000" + "0000" + "40" + "11" + "0000" + "0A000001" + "0A000002" +
                "0400" + "0035" + "000C" + "0000" +
                "00000000" +
                "00000000",
                Stacks.Hex(root.AsByteArray()));
        }
    
        [Fact]
        public void FooterFollowsThePayload()
        {
            ProtocolPacket root = Stacks.New("ethernet");
            Field fcs = (Field)root.Footer;
            fcs.Value = fcs.GetMVValueSequence("0xCAFEBABE");
            Stacks.Payload(root).RequiredLength = 2;
            // With nothing above Ethernet, etherType reads FFFF. The footer set to 0xCAFEBABE is
            // written after the two payload bytes, not after the header.
            Assert.Equal("000000000000" + "000000000000" + "FFFF" + "0000" + "CAFEBABE", Stacks.Hex(root.AsByteArray()));
        }

        [Fact]
        public void FunctionsCountPadAndSizeTheCustomHeader()
        {
            ProtocolPacket root = Stacks.New("custom");
            Stacks.Payload(root).RequiredLength = 0;
            // With no data the pad is one byte, so the header is 8 + 16 + 0 + 8 = 32 bits.
            Assert.Equal("01" + "0000" + "00", Stacks.Hex(root.AsByteArray()));

            Stacks.Set(root, "Custom.length", "3");
            Stacks.Set(root, "Custom.data", "0x112233");
            Assert.Equal(24, Stacks.Field(root, "Custom.data").Length);
            Assert.Equal(16, Stacks.Field(root, "Custom.pad").Length);
            // After 24 bits of data the pad grows to 16 bits, so the header becomes 8 + 16 + 24 +
            // 16 = 64 bits. This keeps the header a whole number of 32-bit words, and the length
            // field shows the 3.
            Assert.Equal("01" + "0003" + "112233" + "0000", Stacks.Hex(root.AsByteArray()));

            XmlDocument noLength = new XmlDocument();
            noLength.LoadXml("<pad/>");
            // A pad element with no length attribute gives a pad of 1 bit here.
            Assert.Equal(1, new PaddingFunc(noLength.DocumentElement).GetPadLengthInBits(Stacks.Field(root, "Custom.pad")));
        }

        [Fact]
        public void ValueNarrowerThanItsFieldIsRightAligned()
        {
            // Writes a one-field template into the protocoltemplates folder under a unique name.
            // The type is loaded from that file before the file is deleted, so deleting it does
            // not affect the packet.
            string file = Path.Combine(ResourceAccess.Instance.DataPath(false), "protocoltemplates", "wide-" + Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(file, "<protocol name=\"Wide\" tclName=\"wide\"><field name=\"a\" length=\"48\" dataLength=\"32\" format=\"hex\" defaultValue=\"0x1234\"/></protocol>");
            ProtocolPacket root = new ProtocolPacket(ProtocolType.GetProtocolType(Path.GetFileName(file)));
            File.Delete(file);
            Stacks.Payload(root).RequiredLength = 0;
            // The 32-bit value sits in a 48-bit field and is right aligned: two leading zero
            // bytes, then 00001234.
            Assert.Equal("000000001234", Stacks.Hex(root.AsByteArray()));
        }

        [Fact]
        public void LengthsAndOffsetsAreInBits()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Stacks.Set(root, "Ethernet.sourceAddress", "66:77:88:99:AA:BB");
            Stacks.Set(root, "IPv4.lastFragment", "1");
            Stacks.Set(root, "IPv4.fragmentOffset", "0x1FFF");
            Stacks.Payload(root).RequiredLength = 10;
            ProtocolPacket ipv4 = root.GetProtocols()[1];

            // Total is 14 Ethernet + 20 IPv4 + 8 UDP + 10 payload + 4 footer bytes = 56 bytes =
            // 448 bits. IPv4 starts 112 bits in, after the 14-byte Ethernet header.
            Assert.Equal((14 + 20 + 8 + 10 + 4) * 8, root.Length);
            Assert.Equal((20 + 8 + 10) * 8, ipv4.Length);
            Assert.Equal(112, ipv4.Offset);
            Field fragmentOffset = Stacks.Field(root, "IPv4.fragmentOffset");
            // The flags begin at bit 48 of the IPv4 header, which is byte 6. The fragment offset
            // follows the three flag bits, so it starts at bit 51.
            Assert.Equal(112 + 51, fragmentOffset.OffsetFromRoot);
            Assert.Equal(51, fragmentOffset.Offset);
            Assert.Equal(112 + 48, ipv4.Header.Find("flags").OffsetFromRoot);
            // lastFragment = 1 plus a 13-bit offset of 0x1FFF gives the bits 001 followed by
            // thirteen ones, which is 0x3FFF.
            Assert.Equal("3FFF", Stacks.Hex(root.AsByteArray()).Substring((14 + 6) * 2, 4));
            // The IPv4 total length is 20 + 8 + 10 = 38 = 0x26.
            Assert.Equal("0026", Stacks.Hex(root.AsByteArray()).Substring((14 + 2) * 2, 4));

            byte[] part = new byte[4];
            // CopyTo counts in bytes. Bytes 6 to 9 are the first four bytes of the source address.
            Assert.Equal(4, root.CopyTo(part, 6));
            Assert.Equal("66778899", Stacks.Hex(part));
            byte[] tail = new byte[8];
            // Only 6 bytes remain from that start, so the 8-byte buffer is filled partly and the
            // count returned is 6.
            Assert.Equal(6, root.CopyTo(tail, root.Length / 8 - 6));
        }

        [Fact]
        public void Ipv6PayloadLengthCountsThePayloadOnly()
        {
            ProtocolPacket root = Stacks.Build("ethernet", "ipv6", "udp");
            Stacks.Payload(root).RequiredLength = 12;
            string hex = Stacks.Hex(root.AsByteArray());
            Assert.Equal("86DD", hex.Substring(24, 4));
            // Hex offset 24 is byte 12, the etherType. The IPv6 payload length 0x14 = 20 counts
            // the 8 UDP bytes and 12 payload bytes but not the 40-byte IPv6 header. 11 is UDP as
            // next header and 40 is a hop limit of 64.
            Assert.Equal("60000000" + "0014" + "11" + "40", hex.Substring(28, 16));
        }
    }
}
