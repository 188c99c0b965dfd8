/*
 * Checks protocol skeletons. Packets with the same shape share one ProtocolKey and one cached
 * ProtocolSkeleton. A packet is stored as the list of differences from its skeleton and rebuilt
 * from them. Keys, differences and skeletons are also written through GetObjectData and read back
 * through their Create methods, and they must give the same packet. Asking a skeleton for the
 * differences of a packet with another shape throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;
using TmpGUILib.SerializeUtil;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class SkeletonTests
    {
        private static readonly StreamingContext Context = new StreamingContext(StreamingContextStates.All);

        /// <summary>
        /// Builds the same rich packet each time, differing only in the destination address value.
        /// </summary>
        private static ProtocolPacket Packet(string dstIp)
        {
            ProtocolPacket root = XmlTests.Rich();
            Stacks.Set(root, "IPv4.dstIp", dstIp);
            return root;
        }

        private static IxSerializeInInfo RoundTrip(IxSerializable value)
        {
            IxSerializeOutInfo written = new IxSerializeOutInfo();
            value.GetObjectData(written, Context);
            return new IxSerializeInInfo(written);
        }

        [Fact]
        public void PacketsOfOneShapeShareASkeletonAndDifferInValues()
        {
            ProtocolPacket first = Packet("10.0.0.1");
            ProtocolPacket second = Packet("10.0.0.2");
            Assert.Equal(new ProtocolKey(first), new ProtocolKey(second));
            Assert.NotEqual(new ProtocolKey(first), new ProtocolKey(Stacks.Build("ethernet", "ipv6", "udp")));

            // Clearing the static skeleton cache makes the next GetSkeleton build from first. The
            // same instance then comes back for second and for second's key.
            ProtocolSkeleton.ClearCache();
            ProtocolSkeleton skeleton = ProtocolSkeleton.GetSkeleton(first);
            Assert.Same(skeleton, ProtocolSkeleton.GetSkeleton(second));
            Assert.Same(skeleton, ProtocolSkeleton.GetSkeleton(new ProtocolKey(second)));
            Assert.Equal(skeleton.Key, skeleton.GetOwnKey());
            ProtocolPacket plain = Stacks.EthIpUdp();
            Assert.Equal(new ProtocolKey(plain), new ProtocolKey(new ProtocolPacket(plain.Save(eSerializationOptions.kIncludeMultiValues))));

            List<ProtocolDifference> differences = skeleton.GetDifferences(second);
            // The differences start with the RX, TG, FD and field tracker ids, followed by 4 more.
            Assert.Equal(new[] { ProtocolDifference.RxId, ProtocolDifference.TgId, ProtocolDifference.FdId, ProtocolDifference.FieldTrackerId },
                differences.Take(4).Select(d => d.Id));
            Assert.Equal("t1", differences[3].SubId);
            Assert.Equal(4, differences.Count - 4);

            // Applying the differences restores all 3 packets; without them, the skeleton gives a
            // single packet.
            ProtocolPacket rebuilt = skeleton.GetProtocol(differences);
            Assert.Equal(3ul, rebuilt.PacketCount);
            rebuilt.PacketIndex = 2;
            second.PacketIndex = 2;
            Assert.Equal(second.AsByteArray(), rebuilt.AsByteArray());
            Assert.Equal(second.RxIdValue, rebuilt.RxIdValue);
            Assert.Equal(second.FlowDescriptor.Value, rebuilt.FlowDescriptor.Value);
            Assert.Equal(1ul, skeleton.GetProtocol().PacketCount);

            // The skeleton was built from first, so first's ids all match. Second yields one entry
            // per id, mapping its own id (Old) to the skeleton's (New).
            Assert.Empty(skeleton.GetIdDifferences(first));
            List<IdDifference> ids = skeleton.GetIdDifferences(second);
            Assert.Equal(second.GetAllIds().Count, ids.Count);
            Assert.Equal(first.Id, ids[0].New);
            Assert.Equal(second.Id, ids[0].Old);

            Assert.Throws<InvalidOperationException>(() => skeleton.GetDifferences(Stacks.EthIpUdp()));
            Assert.Throws<InvalidOperationException>(() => skeleton.GetIdDifferences(Stacks.Build("ethernet", "ipv4")));
        }

        [Fact]
        public void SkeletonKeyAndDifferenceAreWrittenAndReadBack()
        {
            ProtocolPacket packet = Packet("10.0.0.3");
            ProtocolSkeleton skeleton = ProtocolSkeleton.GetSkeleton(packet);
            // There is no ClearCache here, so this skeleton may come from the cache that another
            // test filled.
            List<ProtocolDifference> differences = skeleton.GetDifferences(packet);

            ProtocolKey key = (ProtocolKey)ProtocolKey.Create(RoundTrip(skeleton.Key), Context);
            Assert.Equal(skeleton.Key, key);
            Assert.Equal(skeleton.Key.GetHashCode(), key.GetHashCode());

            List<ProtocolDifference> read = differences.Select(d => (ProtocolDifference)ProtocolDifference.Create(RoundTrip(d), Context)).ToList();
            Assert.Equal(differences.Select(d => d.Id), read.Select(d => d.Id));
            Assert.Equal(differences.Select(d => d.SubId), read.Select(d => d.SubId));
            Assert.Equal(differences.Select(d => d.Value), read.Select(d => d.Value));

            ProtocolSkeleton copy = (ProtocolSkeleton)ProtocolSkeleton.Create(RoundTrip(skeleton), Context);
            Assert.Equal(skeleton.Key, copy.Key);
            ProtocolPacket rebuilt = copy.GetProtocol(read);
            // Ids are left out of the comparison.
            Assert.Equal(packet.GetAsXmlTextNoIds(), rebuilt.GetAsXmlTextNoIds());
            Assert.Equal(packet.AsByteArray(), rebuilt.AsByteArray());
        }
    }
}
