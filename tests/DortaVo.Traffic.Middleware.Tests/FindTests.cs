/*
 * Checks the ways fields are looked up in a built stack and the ProtocolFieldUtil helpers around
 * them. Lookups covered are by type id and occurrence index, by id, by bit offset, by dynamic id
 * and in a reloaded packet. Other tests cover where an optional field is inserted, running a value
 * command on a field, and copying field properties into a ValueInfo.
 */
using System.Linq;
using System.Xml;
using CommonTools;
using DortaVo.Traffic.Middleware.Protocols;
using DortaVo.Traffic2;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class FindTests
    {
        [Fact]
        public void FieldsAreFoundByIdNameOffsetAndMarks()
        {
            ProtocolPacket root = Stacks.Build("ethernet", "ipv4", "ipv4", "udp");
            Field innerTtl = Stacks.Field(root, "IPv4.ttl", 1);
            Assert.Same(innerTtl.Protocol, root.GetProtocols()[2]);
            // With the last argument true, the id must be the full path including header, so the
            // short IPv4.ttl id fails.
            Assert.Same(innerTtl, root.FindField("IPv4.header.ttl", 1, true));
            Assert.Null(root.FindField("IPv4.ttl", 1, true));
            // The index counts occurrences of the id in order. There are only two IPv4 layers, so
            // index 2 finds nothing.
            Assert.Null(root.FindField("IPv4.ttl", 2));
            // A bare field name without the protocol part matches nothing.
            Assert.Null(root.FindField("ttl", 0));
            Assert.Same(innerTtl, root.FindField(innerTtl.Id));
            Assert.Same(innerTtl, root.FindField(innerTtl.OffsetFromRoot));
            // Any bit inside the 8-bit TTL, up to offset + 7, finds the TTL field.
            Assert.Same(innerTtl, root.FindField(innerTtl.OffsetFromRoot + 7));
            Assert.Equal(new[] { Stacks.Field(root, "IPv4.ttl"), innerTtl }, root.FindFields("IPv4.ttl"));
            // Nine bits from the TTL start cover all of TTL and the first bit of protocol.
            Assert.Equal(new[] { "ttl", "protocol" }, root.FindFields(innerTtl.OffsetFromRoot, 9).Select(f => f.Type.Name));
            // Among the IPv4 fields whose names end in Ip, srcIp is returned. The stack has no
            // IPv6 layer, so the IPv6 lookup finds nothing.
            Assert.Same(Stacks.Field(root, "IPv4.srcIp"), root.FiendFieldByIdEndsWidth("IPv4", "Ip"));
            Assert.Null(root.FiendFieldByIdEndsWidth("IPv6", "Ip"));

            innerTtl.DynamicFieldId = "dyn1";
            innerTtl.TrackingEnabled = true;
            Assert.Same(innerTtl, root.FindFieldByDynamicId("dyn1"));
            Assert.Null(root.FindFieldByDynamicId("dyn2"));
            // Only the field with tracking turned on is listed.
            Assert.Equal(new[] { innerTtl }, root.GetTrackedFields());

            // Asserted field counts are 4 for Ethernet, 14 for each IPv4 layer and 4 for UDP.
            Assert.Equal(4 + 14 + 14 + 4, root.GetFields().Count);
            // The id list starts with the four protocol ids in stack order.
            Assert.Equal(root.GetProtocols().Select(p => p.Id), root.GetAllIds().Take(4));
            Assert.Contains(innerTtl.Id, root.GetAllIds());
            Assert.Equal("1.5", Stacks.Field(root, "IPv4.fragment", 1).GetFullIndex());
            Assert.Equal("0", root.Header.GetFullIndex());
        }

        [Fact]
        public void LoadedFieldIsFoundByItsContainerRef()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Field dst = Stacks.Field(root, "UDP.dstPort");
            dst.Value = Stacks.List(dst, "1", "2");
            // The packet is saved with multi-values and container refs, then loaded into a new
            // ProtocolPacket. The loaded field can be found by the original id written with
            // XmlConvert.
            ProtocolPacket loaded = new ProtocolPacket(root.Save(
                eSerializationOptions.kIncludeMultiValues | eSerializationOptions.kIncludeEncapsulationContainerRefs));
            Assert.Same(Stacks.Field(loaded, "UDP.dstPort"), loaded.FindField(XmlConvert.ToString(dst.Id)));
            Assert.Null(loaded.FindField(""));
        }

        [Fact]
        public void ProtocolFieldUtilFindsFieldsAndInfos()
        {
            ProtocolPacket root = Stacks.New("ipv4");
            // Paths here take the form protocol.header.field, and a choice's branch name extends
            // the path.
            Assert.Same(root.Header.Find("ttl"), ProtocolFieldUtil.FindField(root.Header, "IPv4.header.ttl"));
            Assert.Equal("raw", ProtocolFieldUtil.FindField(root.Header, "IPv4.header.priority.raw").Type.Name);
            Assert.Null(ProtocolFieldUtil.FindField(root.Header, "UDP.header.ttl"));
            Assert.Equal(new[] { "fragment", "lastFragment" },
                ProtocolFieldUtil.GetAvailableFields(root.Header, "IPv4.header.flags").Select(f => f.Type.Name));
            Assert.Equal(new[] { "ttl" }, ProtocolFieldUtil.GetAvailableFields(root.Header, "IPv4.header.ttl").Select(f => f.Type.Name));

            FieldStructInfo header = root.Type.Header;
            Assert.Equal("reserved", ProtocolFieldUtil.FindFieldInfo(header, "IPv4.header.flags.reserved").Name);
            Assert.Null(ProtocolFieldUtil.FindFieldInfo(header, "IPv4.header.nothing"));
            Assert.Equal(new[] { "fragment", "lastFragment" },
                ProtocolFieldUtil.GetAvailableFieldInfos(header, "IPv4.header.flags").Select(f => f.Name));
            // At reserved, the info lookup gives nothing at all.
            Assert.Empty(ProtocolFieldUtil.GetAvailableFieldInfos(header, "IPv4.header.flags.reserved"));

            ProtocolType ipv4;
            // The priority info is returned, and the IPv4 type it belongs to comes back through
            // the out argument.
            Assert.Same(header.GetFieldInfo("priority"), ProtocolFieldUtil.GetIPv4PriorityField(out ipv4));
            Assert.Same(root.Type, ipv4);
        }

        [Fact]
        public void OptionalFieldIsInsertedBetweenItsNeighbours()
        {
            ProtocolPacket root = Stacks.New("ethernet");
            FieldStruct header = root.Header;
            Assert.Equal(new[] { "destinationAddress", "sourceAddress", "etherType" }, header.Fields.Select(f => f.Type.Name));
            FieldBase vlan = header.Create(header.Type.GetFieldInfo("vlan"));
            // The optional vlan goes at index 2, between sourceAddress and etherType.
            Assert.Equal(2, ProtocolFieldUtil.GetIndexToInsertField(vlan));
            Assert.Equal(1, ProtocolFieldUtil.GetIndexToInsertField(header.Create(header.Type.Fields[0])));
            Assert.Equal(3, ProtocolFieldUtil.GetIndexToInsertField(header.Create(header.Type.Fields[3])));
            // The header itself gives index 0.
            Assert.Equal(0, ProtocolFieldUtil.GetIndexToInsertField(root.Header));
            FieldCollection withoutDestination = new FieldCollection();
            withoutDestination.Add(header.Fields[1]);
            withoutDestination.Add(header.Fields[2]);
            // In a collection that lacks destinationAddress, destinationAddress goes first. An
            // empty collection also gives 0.
            Assert.Equal(0, ProtocolFieldUtil.GetIndexToInsertField(withoutDestination, header.Fields[0]));
            Assert.Equal(0, ProtocolFieldUtil.GetIndexToInsertField(new FieldCollection(), vlan));
        }

        [Fact]
        public void UseFunctionCommandTurnsAFieldBackToItsFunction()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Field protocol = Stacks.Field(root, "IPv4.protocol");
            protocol.Value = protocol.GetMVValueSequence("6");
            ValueInfo plain = new ValueInfo();
            ProtocolFieldUtil.ExecuteFieldCommand(protocol, plain);
            // A ValueInfo with no command applies as an edit and turns the function off.
            Assert.False(protocol.IsAuto);

            ValueInfo useFunction = new ValueInfo();
            useFunction.Properties.Command = new ValueInfoCommand(ValueInfoCommand.eCommandType.kUseFunction);
            ProtocolFieldUtil.ExecuteFieldCommand(protocol, useFunction);
            Assert.True(protocol.IsAuto);
            // The use-function command turns it back on, so byte 14 + 9 is again 17, for UDP.
            Assert.Equal(17, root.AsByteArray()[14 + 9]);

            Field ttl = Stacks.Field(root, "IPv4.ttl");
            ttl.Value = ttl.GetMVValueSequence("9");
            ProtocolFieldUtil.ExecuteFieldCommand(ttl, useFunction);
            // The same command on TTL leaves its set value in place.
            Assert.True(ttl.MultiValueSet);
        }

        [Fact]
        public void PropertiesComeFromTheField()
        {
            ProtocolPacket root = Stacks.New("ipv4");
            ValueInfo info = new ValueInfo();
            // Read-only, auto and auto-support flags are copied from the field. The protocol field
            // supports its function and is auto.
            ProtocolFieldUtil.SetProperties(info, Stacks.Field(root, "IPv4.protocol"));
            Assert.False(info.Properties.ReadOnly);
            Assert.True(info.Properties.IsAuto);
            Assert.True(info.Properties.SupportAuto);

            ProtocolFieldUtil.SetProperties(info, Stacks.Field(root, "IPv4.reserved"));
            Assert.True(info.Properties.ReadOnly);
            Assert.False(info.Properties.IsAuto);
            Assert.False(info.Properties.SupportAuto);

            ProtocolFieldUtil.SetProperties(info, root.Header);
            // A whole header struct is reported as read-only.
            Assert.True(info.Properties.ReadOnly);
        }
    }
}
