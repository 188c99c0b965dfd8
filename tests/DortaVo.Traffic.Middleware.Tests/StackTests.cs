/*
 * Checks editing a protocol stack: inserting, replacing and removing protocols, and the dotted
 * encapsulation names and ids that follow from the stack. It also checks the deletable, read-only
 * and tracked flags as they spread over protocols and fields. The edits made here raise
 * EncapsulationChangedEvent on the root with their change type.
 */
using System.Collections.Generic;
using System.Linq;
using DortaVo.Traffic.Middleware.Protocols;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class StackTests
    {
        private static string Names(ProtocolPacket root)
        {
            // Type names of every protocol from the root down, joined with dots.
            return string.Join(".", root.GetProtocols().Select(p => p.Type.Name));
        }

        [Fact]
        public void StackIsBuiltAndEdited()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            List<eEncapsulationChangeType> changes = new List<eEncapsulationChangeType>();
            root.EncapsulationChangedEvent += (sender, arg) => changes.Add(arg.ChangeType);
            // GetProtocols starts at the protocol it is called on, so index 1 of IPv4 is UDP.
            ProtocolPacket ipv4 = root.GetProtocols()[1];
            ProtocolPacket udp = ipv4.GetProtocols()[1];
            Assert.Same(root, udp.GetRootProtocol());
            Assert.Same(ipv4, udp.Parent);

            ProtocolPacket inner = Stacks.New("ipv4");
            udp.InsertProtocolBefore(inner);
            Assert.Equal("Ethernet.IPv4.IPv4.UDP", root.GetEncapsulationName(true));
            // A second IPv4 gets occurrence index 1 in its id, and so do its fields.
            Assert.Equal("IPv4:1", inner.EncapsulationId);
            Assert.Equal(1, inner.GetProtocolIndex());
            Assert.Equal("IPv4.header.ttl:1", Stacks.Field(root, "IPv4.ttl", 1).EncapsulationId);

            ProtocolPacket ipv6 = Stacks.New("ipv6");
            inner.ReplaceProtocol(ipv6);
            Assert.Equal("Ethernet.IPv4.IPv6.UDP", root.GetEncapsulationName(true));
            Assert.Same(ipv6, udp.Parent);

            // Removing IPv6 hands back UDP, which moves up under the outer IPv4.
            Assert.Same(udp, ipv6.RemoveProtocol());
            Assert.Equal("Ethernet.IPv4.UDP", Names(root));
            // The display name uses the display names of the templates, such as Ethernet II.
            Assert.Equal("Ethernet II.IPv4.UDP", root.GetEncapsulationDisplayName(true));

            Stacks.Set(root, "UDP.dstPort", "80");
            Assert.Equal(new[]
            {
                eEncapsulationChangeType.kInserted, eEncapsulationChangeType.kReplaced,
                eEncapsulationChangeType.kRemoved, eEncapsulationChangeType.kChangeValue
            }, changes.ToArray());
        }

        [Fact]
        public void InsertingBeforeTheRootMakesANewRoot()
        {
            ProtocolPacket ipv4 = Stacks.Build("ipv4", "udp");
            ProtocolPacket ethernet = Stacks.New("ethernet");
            // Inserting before the root makes the new protocol the root.
            ipv4.InsertProtocolBefore(ethernet);
            Assert.Same(ethernet, ipv4.GetRootProtocol());
            Assert.Equal("Ethernet.IPv4.UDP", Names(ethernet));
        }

        [Fact]
        public void ExtendedKeyNamesTheChosenEncapsulation()
        {
            ProtocolPacket root = Stacks.Build("atm", "ipv4");
            // The chosen encapsulation of the ATM header appears in brackets.
            Assert.Equal("ATM.IPv4[llcRoutedSnap]", root.GetEncapsulationName(true));
            root.Header.Choose("encapsulation.vcMuxRouted");
            Assert.Equal("ATM.IPv4[vcMuxRouted]", root.GetEncapsulationName(true));
            Assert.Equal("ATM.IPv4[VC Mux Routed]", root.GetEncapsulationDisplayName(true));
        }

        [Fact]
        public void CanBeDeletedShapesTheEncapsulationName()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Assert.True(root.CanBeDeleted);
            // With every protocol deletable, GetEncapsulationName(false) holds only the root.
            Assert.Equal("Ethernet", root.GetEncapsulationName(false));

            // Setting the flag on the root reaches every protocol below it. The name then covers
            // the whole stack, until a deletable IPv4 cuts it back to Ethernet.
            root.SetCanBeDeleted(false);
            Assert.False(root.GetProtocols()[2].CanBeDeleted);
            Assert.Equal("Ethernet.IPv4.UDP", root.GetEncapsulationName(false));

            root.GetProtocols()[1].SetCanBeDeleted(true);
            Assert.Equal("Ethernet", root.GetEncapsulationName(false));
        }

        [Fact]
        public void ClearingFlagsReachesEveryProtocolOfTheStack()
        {
            ProtocolPacket saved = Stacks.EthIpUdp();
            TmpGUILib.IxXmlNode xml = saved.Save(eSerializationOptions.kIncludeMultiValues);
            // The first child of the payload node is the saved IPv4 protocol, and its ttl field is
            // marked read-only and tracked.
            TmpGUILib.IxXmlNode ttl = xml.FindChild("payload").FirstChild.ChildrenSafe.First(n => n.GetAttribute("name") == "ttl");
            ttl.SetAttribute("edit", "false");
            ttl.SetAttribute("tracked", "true");

            ProtocolPacket root = new ProtocolPacket(xml);
            Field loadedTtl = Stacks.Field(root, "IPv4.ttl");
            // After loading, a read-only field makes its protocol not deletable.
            Assert.True(loadedTtl.ReadOnly);
            Assert.False(root.GetProtocols()[1].CanBeDeleted);

            // ClearReadOnly frees the loaded ttl and its protocol but keeps tracking. It leaves
            // reserved, which was not edited in the XML, read-only.
            root.ClearReadOnly();
            Assert.False(loadedTtl.ReadOnly);
            Assert.True(loadedTtl.TrackingEnabled);
            Assert.True(root.GetProtocols()[1].CanBeDeleted);
            Assert.True(Stacks.Field(root, "IPv4.reserved").ReadOnly);

            // Reloads the packet to test the variant that also clears tracking.
            root = new ProtocolPacket(xml);
            root.ClearReadOnlyAndTracking();
            loadedTtl = Stacks.Field(root, "IPv4.ttl");
            Assert.False(loadedTtl.ReadOnly);
            Assert.False(loadedTtl.TrackingEnabled);
        }
    }
}
