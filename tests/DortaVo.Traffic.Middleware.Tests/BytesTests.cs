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

            Assert.Equal(
                "001122334455" + "66778899AABB" + "0800" +
                "4500" + "0020" + "0000" + "0000" + "40" + "11" + "0000" + "0A000001" + "0A000002" +
                "0400" + "0035" + "000C" + "0000" +
                "00000000" +
                "00000000",
                Stacks.Hex(root.AsByteArray()));
        }
    }
}
