/*
 * Checks how multi-value fields turn one protocol stack into a series of packets. Each test gives
 * fields value lists, counters or special values, then steps the root's PacketIndex and compares
 * the hex bytes of each packet. Fields with different value counts are combined by position, by
 * full meshing or by chaining, and Mesh rewrites evenly spaced lists into counters. The special
 * values RemoveProtocol and RemovePacket drop a protocol or a whole packet at one index. Saving
 * with multi-values and reloading must give the same packets.
 */
using System;
using System.Linq;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class MultiValueTests
    {
        /// <summary>
        /// Setting PacketIndex before AsByteArray selects which value each field contributes to
        /// that packet; the loop leaves the root at its last index.
        /// </summary>
        private static string[] Packets(ProtocolPacket root)
        {
            string[] packets = new string[root.PacketCount];
            for (ulong i = 0; i < root.PacketCount; i++)
            {
                root.PacketIndex = i;
                packets[i] = Stacks.Hex(root.AsByteArray());
            }
            return packets;
        }

        private static string[] Ports(ProtocolPacket root)
        {
            // The first 8 hex digits are the first 4 bytes, here the 16-bit source and destination
            // ports of the UDP root; for example "00010064" is port 1 to port 100.
            return Packets(root).Select(p => p.Substring(0, 8)).ToArray();
        }

        [Fact]
        public void PacketIndexSelectsTheValuesOfEachPacket()
        {
            ProtocolPacket root = Stacks.New("udp");
            Stacks.Payload(root).RequiredLength = 0;
            Field src = Stacks.Field(root, "UDP.srcPort");
            src.Value = Stacks.List(src, "1", "2");
            Field dst = Stacks.Field(root, "UDP.dstPort");
            // Counter from 100 in steps of 10 for 3 values: 100, 110 and 120, which are 0x64, 0x6E
            // and 0x78.
            dst.Value = new MVCounter(dst.GetMVValue("100"), dst.GetMVValue("10"), 3, "", new MVConfig(MVValueFormat.eNumeric, 16));

            // The longer field sets the count, and the two-value source list holds its last value
            // 2 for packet 2.
            Assert.Equal(3ul, root.PacketCount);
            Assert.Equal(new[] { "00010064", "0002006E", "00020078" }, Ports(root));
            Assert.Throws<IndexOutOfRangeException>(() => root.PacketIndex = 3);
        }

        [Fact]
        public void MeshCrossesLinkedAndFullyMeshedFields()
        {
            ProtocolPacket root = Stacks.New("udp");
            Stacks.Payload(root).RequiredLength = 0;
            Field src = Stacks.Field(root, "UDP.srcPort");
            Field dst = Stacks.Field(root, "UDP.dstPort");
            src.Value = Stacks.List(src, "1", "2");
            dst.Value = Stacks.List(dst, "10", "20", "30");
            dst.FullMesh = true;

            // Full meshing crosses 2 sources with 3 destinations for 6 packets, with the source
            // varying slowest.
            Assert.Equal(6ul, root.Mesh());
            Assert.True(dst.Meshed);
            Assert.Equal(new[] { "0001000A", "00010014", "0001001E", "0002000A", "00020014", "0002001E" }, Ports(root));
            Assert.Equal(Ports(root), Ports(new ProtocolPacket(root.Save(eSerializationOptions.kIncludeMultiValues))));

            root = Stacks.New("udp");
            Stacks.Payload(root).RequiredLength = 0;
            src = Stacks.Field(root, "UDP.srcPort");
            dst = Stacks.Field(root, "UDP.dstPort");
            src.Value = Stacks.List(src, "1", "2");
            dst.Value = Stacks.List(dst, "10", "20");
            // A chained dst advances once per full cycle of src, so src changes fastest.
            dst.ChainFromField = src;
            root.Mesh();
            Assert.Equal(new[] { "0001000A", "0002000A", "00010014", "00020014" }, Ports(root));
        }

        [Fact]
        public void MeshTurnsEvenStepsIntoACounter()
        {
            ProtocolPacket root = Stacks.New("udp");
            Field src = Stacks.Field(root, "UDP.srcPort");
            // The values 5, 7 and 9 step by 2, so Mesh replaces the list with a counter that still
            // yields 9 at index 2.
            src.Value = Stacks.List(src, "5", "7", "9");
            root.Mesh();
            Assert.IsType<MVCounter>(src.Value);
            Assert.Equal("9", src.Value.GetValue(2).Format(MVValueFormat.eNumeric));
        }

        [Fact]
        public void SpecialValuesRemoveAProtocolOrThePacket()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Stacks.Payload(root).RequiredLength = 0;
            ProtocolPacket ipv4 = root.GetProtocols()[1];
            Field ttl = Stacks.Field(root, "IPv4.ttl");
            MVSequenceBuilder ttls = new MVSequenceBuilder(new MVConfig(MVValueFormat.eNumeric, 8));
            ttls.Add(ttl.GetMVValue("64"), "");
            ttls.Add(MVSpecial.RemoveProtocol, "");
            ttls.Add(ttl.GetMVValue("64"), "");
            ttl.Value = ttls.Get();
            Field src = Stacks.Field(root, "UDP.srcPort");
            MVSequenceBuilder ports = new MVSequenceBuilder(new MVConfig(MVValueFormat.eNumeric, 16));
            ports.Add(src.GetMVValue("1"), "");
            ports.Add(src.GetMVValue("2"), "");
            ports.Add(MVSpecial.RemovePacket, "");
            src.Value = ports.Get();

            Assert.False(ipv4.ProtocolRemovedFromPacket);
            // Lengths are in bits. Packet 0 keeps all protocols, with the IPv4 type 0800 at byte
            // 12.
            Assert.Equal((14 + 20 + 8 + 4) * 8, root.Length);
            Assert.Equal("0800", Stacks.Hex(root.AsByteArray()).Substring(24, 4));

            // At index 1 the TTL list holds RemoveProtocol, so IPv4 is dropped and the packet is
            // 20 bytes shorter. The removed node reports only the 8 bytes beneath it, the Ethernet
            // type reads FFFF, and UDP follows directly with source port 2.
            root.PacketIndex = 1;
            Assert.True(ipv4.ProtocolRemovedFromPacket);
            Assert.False(root.PacketRemoved);
            Assert.Equal((14 + 8 + 4) * 8, root.Length);
            Assert.Equal(8 * 8, ipv4.Length);
            Assert.Equal("FFFF" + "0002003F0008", Stacks.Hex(root.AsByteArray()).Substring(24, 16));

            // Index 2 drops the whole packet through the port list, while TTL is 64 again, so IPv4
            // stays.
            root.PacketIndex = 2;
            Assert.True(root.PacketRemoved);
            Assert.False(ipv4.ProtocolRemovedFromPacket);

            // Reloading with multi-values keeps both special values at their indices.
            ProtocolPacket loaded = new ProtocolPacket(root.Save(eSerializationOptions.kIncludeMultiValues));
            loaded.PacketIndex = 1;
            Assert.True(loaded.GetProtocols()[1].ProtocolRemovedFromPacket);
            loaded.PacketIndex = 2;
            Assert.True(loaded.PacketRemoved);
        }
    }
}
