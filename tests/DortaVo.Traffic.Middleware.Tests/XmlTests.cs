/*
 * Tests saving a ProtocolPacket to XML and loading it back. Rich builds an Ethernet/IPv4/UDP stack
 * carrying lists, counters, ids, a flow descriptor, a provider and a dynamic field tracker, so
 * that every kind of saved value is present. Packets renders each packet index to hex, so a loaded
 * packet can be compared byte for byte as well as by its XML text. Further tests cover the
 * serialization options, instance lookups, legacy link attributes, nodes that are refused, and the
 * Custom fallback used when a template file is missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;
using TmpGUILib;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class XmlTests
    {
        /// <summary>Ethernet / IPv4 / UDP with values of every kind that a packet saves.</summary>
        public static ProtocolPacket Rich()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Stacks.Set(root, "Ethernet.destinationAddress", "00:11:22:33:44:55");
            Stacks.Set(root, "IPv4.dstIp", "10.1.2.3");
            // Selects the tos branch of the IPv4 priority choice so that precedence is present to
            // set.
            root.GetProtocols()[1].Header.Choose("priority.tos");
            Stacks.Set(root, "IPv4.precedence", "5");
            Field dst = Stacks.Field(root, "UDP.dstPort");
            // Three UDP destination ports make the stack expand into three packets.
            dst.Value = Stacks.List(dst, "53", "80", "443");
            // A counter whose count of three the load test checks again after the reload.
            MVValueSequence ids = new MVCounter(new MVInt32(7), new MVInt32(1), 3, "", new MVConfig(MVValueFormat.eNumeric, 32));
            root.RxIdValue = ids;
            root.TrafficGroupValue = new MVArray(new MVInt32(2), "", new MVConfig(MVValueFormat.eNumeric, 32));
            root.FlowDescriptor = new DynamicFieldFlowDescriptor("Flow", ids);
            root.DynamicFieldsProviderInfo = new DynamicFieldsProviderInfo { DisplayName = "Provider", ProviderId = "p1", KillBitId = "k1" };
            // The tracker is parsed from XML with id t1 and targets the field tagged d1 below, so
            // the reload must restore that link.
            DynamicFieldTracker tracker = DynamicFieldTracker.CreateFromXml(IxXmlReader.CreateTreeFromString(
                "<metaData type=\"dynamicFieldTracker\" id=\"t1\"><controls displayName=\"Port\" dynamicFieldId=\"d1\"/>" +
                "<multiValue format=\"eNumeric\" length=\"32\"><array><value>00000009</value></array></multiValue></metaData>"));
            root.DynamicFieldTrackers = new Dictionary<string, DynamicFieldTracker> { { tracker.Id, tracker } };
            dst.DynamicFieldId = "d1";
            return root;
        }

        /// <summary>
        /// Returns one hex string per packet; it moves root's PacketIndex, leaving it at the last
        /// packet.
        /// </summary>
        private static string[] Packets(ProtocolPacket root)
        {
            // PacketCount is cast to int to drive the range; each step points root at index i
            // before rendering bytes.
            return Enumerable.Range(0, (int)root.PacketCount).Select(i =>
            {
                root.PacketIndex = (ulong)i;
                return Stacks.Hex(root.AsByteArray());
            }).ToArray();
        }

        [Fact]
        public void SavedPacketLoadsBackTheSame()
        {
            ProtocolPacket root = Rich();
            string xml = root.GetAsXmlText();

            // Loads from the saved node; equal XML text and equal bytes for every packet show
            // nothing was lost.
            ProtocolPacket loaded = new ProtocolPacket(root.Save(eSerializationOptions.kIncludeMultiValues));
            Assert.Equal(xml, loaded.GetAsXmlText());
            Assert.Equal(Packets(root), Packets(loaded));
            Assert.Equal(3ul, loaded.RxIdValue.GetCount());
            Assert.Equal("Flow", loaded.FlowDescriptor.Name);
            Assert.Equal("p1", loaded.DynamicFieldsProviderInfo.ProviderId);
            Assert.Equal("d1", loaded.FindDynamicFieldTracker("t1").m_targets.Single().DynamicFieldId);
            Assert.Equal("udpFlow", loaded.GetProtocols()[2].TranslatorTags.Single().Type.Name);

            // Repeats the round trip through a stream to cover the stream-based Save and
            // constructor.
            MemoryStream stream = new MemoryStream();
            root.Save(stream, eSerializationOptions.kIncludeMultiValues);
            Assert.Equal(xml, new ProtocolPacket(new MemoryStream(stream.ToArray())).GetAsXmlText());
        }

        [Fact]
        public void OptionsLeaveOutMultiValuesOrIds()
        {
            ProtocolPacket root = Rich();
            Assert.Contains("<multiValue", root.GetAsXmlText());
            Assert.Contains("__rxid", root.GetAsXmlText());
            Assert.DoesNotContain("<multiValue", root.GetAsXmlTextNoMV());
            Assert.DoesNotContain("<value>", root.GetAsXmlTextNoMV());
            Assert.Contains("nodeId", root.GetAsXmlTextNoMV());
            // The no-ids text must drop the node ids of both the packet and its fields.
            Assert.DoesNotContain("nodeId=\"" + root.Id, root.GetAsXmlTextNoIds());
            Assert.DoesNotContain("nodeId=\"" + root.Header.Find("etherType").Id, root.GetAsXmlTextNoIds());

            ProtocolPacket noValues = new ProtocolPacket(new MemoryStream(System.Text.Encoding.UTF8.GetBytes(root.GetAsXmlText())),
                eSerializationOptions.kNoMultiValues);
            Assert.Equal(1ul, noValues.PacketCount);
            Assert.Equal("0.0.0.0", Stacks.Field(noValues, "IPv4.dstIp").Value.GetValue(0).Format(MVValueFormat.eIpV4InDot4));
        }

        [Fact]
        public void InstanceLookupGivesTheLowerProtocolItsValue()
        {
            IxXmlNode xml = Stacks.EthIpUdp().Save(eSerializationOptions.kIncludeMultiValues);
            // Walks Ethernet's payload to IPv4, then IPv4's payload to the UDP protocol node.
            IxXmlNode udp = xml.FindChild("payload").FirstChild.FindChild("payload").FirstChild;
            udp.AddChildInBack(IxXmlReader.CreateTreeFromString(
                "<lookup lookupName=\"ipProtocol\"><multiValue format=\"eNumeric\" length=\"8\"><array><value>00000099</value></array></multiValue></lookup>"));

            ProtocolPacket root = new ProtocolPacket(xml);
            Assert.Equal("ipProtocol", root.GetProtocols()[2].InstanceLookups.Single().LookupName);
            // The Ethernet header is 14 bytes and IPv4's protocol byte is at offset 9, so the UDP
            // instance lookup places 0x99 there.
            Assert.Equal(0x99, root.AsByteArray()[14 + 9]);
            Assert.Equal(root.GetAsXmlText(), new ProtocolPacket(root.Save(eSerializationOptions.kIncludeMultiValues)).GetAsXmlText());
        }

        [Fact]
        public void ProtocolIsFoundByNameAndLegacyLinksAreJoined()
        {
            // Two fields share link L1 as secondary and primary; loading joins them so that
            // dstPort chains from srcPort.
            IxXmlNode xml = IxXmlReader.CreateTreeFromString(
                "<protocol name=\"UDP\">" +
                "<field name=\"srcPort\"><value linkId=\"L1\" linkType=\"secondary\">7</value></field>" +
                "<field name=\"dstPort\"><value linkId=\"L1\" linkType=\"primary\">9</value></field>" +
                "<payload><finalPayload payloadType=\"IncrementingBytes\" requiredLength=\"2\" repeat=\"False\"/></payload>" +
                "</protocol>");
            ProtocolPacket root = new ProtocolPacket(xml);
            Assert.Equal("UDP", root.Type.Name);
            Assert.Same(Stacks.Field(root, "UDP.srcPort"), Stacks.Field(root, "UDP.dstPort").ChainFromField);
            // srcPort 7, dstPort 9, length 8 header + 2 payload = 0x000A, a zero checksum field,
            // then the incrementing payload bytes 00 01.
            Assert.Equal("0007" + "0009" + "000A" + "0000" + "0001", Stacks.Hex(root.AsByteArray()));
        }

        [Fact]
        public void WrongNodesAreRefused()
        {
            // Each malformed node is expected to raise ParsingException rather than load partly.
            Assert.Throws<ParsingException>(() => new ProtocolPacket(IxXmlReader.CreateTreeFromString("<packet name=\"UDP\"/>")));
            Assert.Throws<ParsingException>(() => new ProtocolPacket(IxXmlReader.CreateTreeFromString(
                "<protocol sourceTemplateId=\"udp.xml\"/>")));
            Assert.Throws<ParsingException>(() => new PayloadPacket().Load(IxXmlNode.Create("payload"), eSerializationOptions.kIncludeMultiValues));
        }

        [Fact]
        public void MissingTemplateLoadsAsCustom()
        {
            // An unknown source template loads as Custom with an error flag and a message naming
            // the file, and the saved length value 5 reads back as 0.
            ProtocolPacket root = new ProtocolPacket(IxXmlReader.CreateTreeFromString(
                "<protocol sourceTemplateId=\"interface.trafficTemplate.file.gone.xml\"><field name=\"length\"><value>5</value></field></protocol>"));
            Assert.True(root.ErrorLoadingType);
            Assert.Equal("Custom", root.Type.Name);
            Assert.Contains("gone.xml", root.LoadErrorMessage);
            Assert.Equal("0", Stacks.Field(root, "Custom.length").Value.GetValue(0).Format(MVValueFormat.eNumeric));
        }
    }
}
