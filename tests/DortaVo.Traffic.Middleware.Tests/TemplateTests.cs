/*
 * Tests the protocol template library: which layers and protocols it loads, and how ProtocolType
 * finds a protocol by name or by file name. Further tests check the field infos read from each
 * template, including lengths, ranges, enums, choices, functions and ATM-specific infos.
 * UserTemplates writes throwaway template XML into the configured user template folder and deletes
 * it on Dispose. The tests use it to check that bad or missing templates throw, and that a
 * template changed on disk is read again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DortaVo.Shared;
using DortaVo.Shared.TrafficUtils;
using DortaVo.Traffic.Middleware.Protocols;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class TemplateTests
    {
        [Fact]
        public void TemplateLibraryLoadsLayersProtocolsAndFields()
        {
            // The bundled library is expected to give exactly these four layers, with IPv4 and
            // IPv6 under the second.
            IList<LayerInfo> layers = LayerInfo.Layers;
            Assert.Equal(new[] { "Layer 2", "Layer 3", "Layer 4", "Custom" }, layers.Select(l => l.Name));
            Assert.Equal(new[] { "IPv4", "IPv6" }, layers[1].Protocols.Select(p => p.Name));

            ProtocolType ipv4 = ProtocolType.GetProtocolType("IPv4");
            // A lookup by template file name returns the same instance as one by protocol name, so
            // both keys reach one ProtocolType.
            Assert.Same(ipv4, ProtocolType.GetProtocolType("ipv4.xml"));
            Assert.Equal("Layer 3", ipv4.LayerName);
            Assert.Contains(ipv4, ProtocolType.GetAllProtocols());
            Assert.Equal("header", ipv4.Header.Name);
            // A protocol's Fields are expected to be its header's fields.
            Assert.Equal(ipv4.Header.Fields, ipv4.Fields);
            Assert.Equal("IPv4.header.priority", ipv4.Fields[2].Id);
            Assert.Null(ipv4.Footer);
            Assert.Equal("Ethernet.fcs", ProtocolType.GetProtocolType("Ethernet").Footer.Id);
            Assert.Contains(ipv4.GetAllFields(), f => f.Id == "IPv4.header.priority.tos.precedence");

            // Ancestors are listed outermost first, ending with the protocol itself.
            Assert.Equal(new[] { "Ethernet", "ATM", "IPv4" }, ipv4.Ancestors.Select(p => p.Name));
            Assert.Contains(ProtocolType.GetProtocolType("UDP"), ipv4.Successors);

            int value;
            Assert.True(ipv4.GetLookupValue("etherType", out value));
            // 0x0800 is the standard EtherType for IPv4, which IPv4 supplies to its lower protocol
            // as etherType.
            Assert.Equal(0x0800, value);
            Assert.False(ipv4.GetLookupValue("nothing", out value));

            TranslatorTagInfo tag = ProtocolType.GetProtocolType("UDP").FindTranslatorTag("UDPFLOW");
            Assert.False(tag.Display);
            Assert.Equal("udp", tag.TrafficParse);
            Assert.Equal("srcPort,dstPort", tag.InnerXml.GetAttribute("ports"));

            // Griddable and writeable fields are gathered across every protocol, so these checks
            // pick out IPv4 fields by full id.
            Assert.Contains(ProtocolType.GetAllGriddableFields(), f => f.Id == "IPv4.header.ttl");
            Assert.DoesNotContain(ProtocolType.GetAllGriddableFields(), f => f.Id == "IPv4.header.version");
            Assert.Contains(ProtocolType.GetAllWriteableFields(), f => f.Id == "IPv4.header.priority");
            Assert.DoesNotContain(ProtocolType.GetAllWriteableFields(), f => f.Id == "IPv4.header.flags.reserved");

            // GetFields keys every field of a protocol by its full id, footer included.
            Dictionary<string, FieldBaseInfo> fields = ProtocolType.GetFields(ProtocolType.GetProtocolType("Ethernet"));
            Assert.True(fields.ContainsKey("Ethernet.header.vlan.vlanId"));
            Assert.True(fields.ContainsKey("Ethernet.fcs"));
        }

        [Fact]
        public void FieldInfosCarryWhatTheTemplateSays()
        {
            ProtocolType ethernet = ProtocolType.GetProtocolType("Ethernet");
            FieldStructInfo vlan = (FieldStructInfo)ethernet.Header.GetFieldInfo("vlan");
            Assert.True(vlan.Optional);
            FieldInfo vlanId = (FieldInfo)vlan.GetFieldInfo("vlanId");
            // vlanId is 12 bits long, so the highest legal value is 2^12 - 1 = 4095.
            Assert.Equal(12, vlanId.Length);
            Assert.Equal(4095, vlanId.LegalValues.Single().End);
            Assert.Equal("Reserved", vlanId.ProhibitedValues.Single().Description);
            FieldInfo etherType = (FieldInfo)ethernet.Header.GetFieldInfo("etherType");
            Assert.IsType<LookupFunc>(etherType.Function);
            Assert.Equal("0xFFFF", etherType.DefaultValue);
            Assert.Equal(MultiValue.MVValueFormat.eHex, etherType.MVFormat);
            Assert.Equal(MultiValue.MVValueFormat.eMac, ((FieldInfo)ethernet.Header.GetFieldInfo("sourceAddress")).MVFormat);
            Assert.Equal(CheckSumFunc.eAlgorithm.kCrc32, ((CheckSumFunc)((FieldInfo)ethernet.Footer).Function).Algorithm);

            ProtocolType ipv4 = ProtocolType.GetProtocolType("IPv4");
            FieldChoiceInfo priority = (FieldChoiceInfo)ipv4.Header.GetFieldInfo("priority");
            Assert.True(priority.Qos);
            Assert.Equal("raw", priority.Default.Name);
            // The choice's length is 8 bits, matching the raw default it falls back to.
            Assert.Equal(8, priority.GetFieldLength());
            Assert.True(((FieldInfo)priority.Default).MSBPartOfQos);
            FieldInfo precedence = (FieldInfo)((FieldStructInfo)priority.GetFieldInfo("tos")).Fields[0];
            Assert.Equal("Critical", precedence.GetEnumByValue(5).Name);
            Assert.Equal(7u, precedence.GetEnumByName("Network Control").Value);
            // 160 bits is the 20-byte IPv4 header without options.
            Assert.Equal(160, ipv4.Header.GetFieldLength());

            FieldInfo data = (FieldInfo)ProtocolType.GetProtocolType("Custom").Header.GetFieldInfo("data");
            Assert.True(data.VariableLength);
            Assert.Equal(FieldInfo.eFieldFormat.kHex, data.Format);
            Assert.Equal(MultiValue.MVValueFormat.eIpV6, ((FieldInfo)ProtocolType.GetProtocolType("IPv6").Header.GetFieldInfo("srcIp")).MVFormat);
            Assert.Equal(MultiValue.MVValueFormat.eFcID, ((FieldInfo)ProtocolType.GetProtocolType("FC").Header.GetFieldInfo("sourceId")).MVFormat);

            ProtocolType atm = ProtocolType.GetProtocolType("ATM");
            // In the ATM template the first header field is an AtmL2HeaderInfo whose first two
            // children are the VPI and VCI infos.
            AtmL2HeaderInfo l2 = (AtmL2HeaderInfo)atm.Header.Fields[0];
            Assert.Equal("llcRoutedSnap", l2.Attributes["encapsulation"]);
            VpiVciInfo vpi = (VpiVciInfo)l2.Fields[0];
            Assert.True(vpi.IsVpi);
            Assert.Equal("Vpi", vpi.DisplayName);
            Assert.Equal(16, vpi.MVLength);
            Assert.False(((VpiVciInfo)l2.Fields[1]).IsVpi);
            Assert.True(((FieldChoiceInfo)atm.Header.Fields[1]).Default.ExtendedEncapsKey);
        }

        [Fact]
        public void BrokenOrMissingTemplatesAreRefused()
        {
            // Disposing UserTemplates removes the files written here even when an assertion
            // throws.
            using (UserTemplates user = new UserTemplates())
            {
                string notProtocol = user.Write("<fields><field name=\"a\" length=\"8\"/></fields>");
                // Header is read inside the lambda, so a failure while parsing the template falls
                // within Assert.Throws.
                Assert.Equal("Template must start with <protocol> node",
                    Assert.Throws<ParsingException>(() => ProtocolType.GetProtocolType(notProtocol).Header).Message);

                string noName = user.Write("<protocol displayName=\"x\"><field name=\"a\" length=\"8\"/></protocol>");
                Assert.Throws<ParsingException>(() => ProtocolType.GetProtocolType(noName).Header);
            }
            // A template file that exists nowhere raises ProtocolTemplateFileNotFound, which
            // carries the requested file name.
            ProtocolTemplateFileNotFound missing = Assert.Throws<ProtocolTemplateFileNotFound>(
                () => ProtocolType.GetProtocolType("missing-" + Guid.NewGuid() + ".xml").Header);
            Assert.EndsWith(".xml", missing.FileName);
        }

        [Fact]
        public void ChangedUserTemplateIsReadAgain()
        {
            using (UserTemplates user = new UserTemplates())
            {
                string file = user.Write("<protocol name=\"Mine\" tclName=\"mine\"><lookup value=\"7\" lookupName=\"mine\"/><field name=\"a\" length=\"8\"/></protocol>");
                // Layers is read before the user template is requested, so the bundled library is
                // loaded first.
                Assert.NotEmpty(LayerInfo.Layers);
                ProtocolType mine = ProtocolType.GetProtocolType(file);
                int lookup;
                Assert.True(mine.GetLookupValue("mine", out lookup));
                Assert.Equal(7, lookup);
                Assert.Equal(8, mine.Header.GetFieldLength());

                // Overwrites the same file with a 16-bit field and no lookup; the earlier
                // ProtocolType object is kept and checked again.
                user.Write("<protocol name=\"Mine\" tclName=\"mine\"><field name=\"a\" length=\"16\"/></protocol>", file);
                // Polls up to 100 times at 100 ms, about ten seconds, until the changed length
                // shows up on the same instance.
                for (int i = 0; i < 100 && mine.Header.GetFieldLength() != 16; i++)
                    Thread.Sleep(100);
                Assert.Equal(16, mine.Header.GetFieldLength());
            }
        }
    }

    /// <summary>Protocol templates written into the user template folder, removed afterwards.</summary>
    sealed class UserTemplates : IDisposable
    {
        /// <summary>
        /// File names written so far; a rewritten file is listed twice, which is harmless because
        /// File.Delete ignores files that are already gone.
        /// </summary>
        private readonly List<string> m_files = new List<string>();

        public string Write(string xml, string file = null)
        {
            // A fresh GUID name keeps each written template from clashing with others in the
            // folder.
            file = file ?? "test-" + Guid.NewGuid().ToString("N") + ".xml";
            // Creates the user template folder if it does not exist; does nothing if it already
            // does.
            Directory.CreateDirectory(AppConfig.Instance.UserTemplatePath);
            File.WriteAllText(Path.Combine(AppConfig.Instance.UserTemplatePath, file), xml);
            m_files.Add(file);
            return file;
        }

        public void Dispose()
        {
            foreach (string file in m_files)
                File.Delete(Path.Combine(AppConfig.Instance.UserTemplatePath, file));
        }
    }
}
