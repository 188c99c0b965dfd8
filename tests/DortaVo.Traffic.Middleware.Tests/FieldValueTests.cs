/*
 * Checks how field text is parsed and formatted, and how choices, copies, value modes and
 * per-field flags behave on built stacks. Most tests change one field through Stacks or the
 * field's own methods. They then read back either the formatted value, the chosen child or the
 * serialized bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class FieldValueTests
    {
        private static string Value(ProtocolPacket root, string fieldTypeId, string text)
        {
            // Sets the field from text and formats its packet value in the field's own format. The
            // result shows how the input was normalized.
            Stacks.Set(root, fieldTypeId, text);
            Field field = Stacks.Field(root, fieldTypeId);
            return field.PacketValue.Format(field.Type.MVFormat);
        }

        [Fact]
        public void ValuesAreParsedInTheFieldsFormat()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            // Hex digits in MAC addresses and hex fields come back in upper case.
            Assert.Equal("00:11:22:AA:BB:CC", Value(root, "Ethernet.sourceAddress", "00:11:22:aa:bb:cc"));
            Assert.Equal("0x86DD", Value(root, "Ethernet.etherType", "0x86dd"));
            Assert.Equal("192.168.1.20", Value(root, "IPv4.srcIp", "192.168.1.20"));
            // TTL is numeric, so the hex input 0xC8 comes back as 200.
            Assert.Equal("200", Value(root, "IPv4.ttl", "0xC8"));
            Assert.Equal("1", Value(root, "IPv4.fragment", "1"));
            Assert.Equal("53", Value(root, "UDP.dstPort", "53"));
            // IPv6 addresses come back in compressed lower-case form.
            Assert.Equal("2001:db8::1", Value(Stacks.New("ipv6"), "IPv6.srcIp", "2001:DB8:0:0::1"));
            Assert.Equal("01.02.0A", Value(Stacks.New("fc"), "FC.sourceId", "01.02.0a"));
            Assert.Equal("C0A80114", Stacks.Hex(Stacks.Field(root, "IPv4.srcIp").PacketValue.FormatBinary(MVValueBinaryFormat.UnsignedBigEndian)));
        }

        [Fact]
        public void ChoicesAreChosenByPath()
        {
            ProtocolPacket root = Stacks.New("ipv4");
            FieldChoice priority = (FieldChoice)root.Header.Find("priority");
            Assert.Equal("raw", priority.Child.Type.Name);

            // Choosing by dotted path also switches the priority choice to its tos branch.
            root.Header.Choose("priority.tos.precedence");
            Assert.Equal("tos", priority.Child.Type.Name);
            Field precedence = (Field)((FieldStruct)priority.Child).Find("precedence");
            precedence.Value = precedence.GetMVValueSequence("5");
            // Precedence is the top three bits of the second IPv4 byte, so 5 << 5 = 0xA0.
            Assert.Equal(0xA0, root.AsByteArray()[1]);

            // Choosing an option the choice does not define throws, and so does a path that names
            // no field. Find returns null instead of throwing.
            Assert.Throws<ArgumentException>(() => priority.Choose("ds"));
            Assert.Throws<ArgumentException>(() => root.Header.Choose("nothing"));
            Assert.Null(root.Header.Find("nothing"));

            priority.ResetToDefault();
            Assert.Equal("raw", priority.Child.Type.Name);
        }

        [Fact]
        public void ResetAndCopyCarryValues()
        {
            ProtocolPacket root = Stacks.New("ipv4");
            Stacks.Set(root, "IPv4.ttl", "7");
            root.Header.Choose("priority.tos");

            // Create with the header's own type gives a new struct, and Copy fills it from the
            // original. Values, the chosen branch and field ids are carried over.
            FieldStruct copy = (FieldStruct)root.Header.Create(root.Header.Type);
            copy.Copy(root.Header);
            Assert.Equal("7", ((Field)copy.Find("ttl")).Value.GetValue(0).Format(MVValueFormat.eNumeric));
            Assert.Equal("tos", ((FieldChoice)copy.Find("priority")).Child.Type.Name);
            Assert.Equal(root.Header.Find("ttl").Id, copy.Find("ttl").Id);
            // Copying between fields of different types throws.
            Assert.Throws<ArgumentException>(() => copy.Find("ttl").Copy(root.Header.Find("dstIp")));

            root.Header.ResetToDefault();
            // ResetToDefault restores the template default TTL of 64 and the raw priority branch.
            Assert.Equal("64", Stacks.Field(root, "IPv4.ttl").Value.GetValue(0).Format(MVValueFormat.eNumeric));
            Assert.Equal("raw", ((FieldChoice)root.Header.Find("priority")).Child.Type.Name);
        }

        [Fact]
        public void QosFieldCopiesFromAnotherQosField()
        {
            // Two IPv4 layers. The inner priority may copy from the outer one, but the reverse is
            // not allowed.
            ProtocolPacket root = Stacks.Build("ethernet", "ipv4", "ipv4");
            FieldBase outer = root.FindField("IPv4.priority", 0);
            FieldBase inner = root.FindField("IPv4.priority", 1);
            Field outerRaw = Stacks.Field(root, "IPv4.raw", 0);
            outerRaw.Value = outerRaw.GetMVValueSequence("0xB8");

            Assert.Equal(new[] { outer }, inner.GetCopyFromChoices());
            // TTL is not a field that offers copy sources.
            Assert.Empty(root.FindField("IPv4.ttl", 0).GetCopyFromChoices());

            inner.CopyFrom = outer;
            Field innerRaw = Stacks.Field(root, "IPv4.raw", 1);
            Assert.True(innerRaw.IsCopiedFrom);
            Assert.Equal("0xB8", innerRaw.Value.GetValue(0).Format(MVValueFormat.eHex));
            // Byte 14 + 20 + 1 is the second byte of the inner IPv4 header, which now carries the
            // copied 0xB8.
            Assert.Equal(0xB8, root.AsByteArray()[14 + 20 + 1]);
            // Once outer is used as a source it offers no sources itself.
            Assert.Empty(outer.GetCopyFromChoices());

            Assert.Throws<InvalidOperationException>(() => outer.CopyFrom = inner);
            Assert.Throws<InvalidOperationException>(() => root.FindField("IPv4.ttl", 0).CopyFrom = outer);
            // Copying back into the source, copying into a TTL field, or copying from a TTL field
            // all throw.
            Assert.Throws<InvalidOperationException>(() => outer.CopyFrom = root.FindField("IPv4.ttl", 1));
        }

        [Fact]
        public void FunctionEditAndRandomModesExcludeEachOther()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Field etherType = Stacks.Field(root, "Ethernet.etherType");
            Assert.True(etherType.IsAuto);
            // etherType is filled by its function: 0x800 because IPv4 follows.
            Assert.Equal("0x800", etherType.Value.GetValue(0).Format(MVValueFormat.eHex));

            etherType.SetUseEdit();
            Assert.False(etherType.UseFunction);
            // Switching to edit mode turns the function off and leaves the value at 0xFFFF.
            Assert.Equal("0xFFFF", etherType.Value.GetValue(0).Format(MVValueFormat.eHex));

            etherType.Value = etherType.GetMVValueSequence("0x1234");
            etherType.IsRandom = true;
            // Turning on random mode drops the multi-value that was just set.
            Assert.False(etherType.MultiValueSet);
            Assert.Equal("0xFFFF", etherType.RandomMask);
            etherType.RandomMask = "0x1FF0F";
            // The random mask defaults to the full 16 bits. A wider mask such as 0x1FF0F is cut to
            // the low 16 bits, giving 0xFF0F.
            Assert.Equal("0xFF0F", etherType.RandomMask);

            etherType.SetUseFunction();
            Assert.False(etherType.IsRandom);
            Assert.True(etherType.IsAuto);
            // Going back to the function clears random mode and restores 0x800.
            Assert.Equal("0x800", etherType.Value.GetValue(0).Format(MVValueFormat.eHex));
        }

        [Fact]
        public void FieldFlagsAreKeptPerField()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            Field ttl = Stacks.Field(root, "IPv4.ttl");
            List<string> changed = new List<string>();
            root.EncapsulationChangedEvent += (sender, arg) => changed.Add(arg.PropertyName);
            ttl.TrackingEnabled = true;
            ttl.UDF = true;
            ttl.EndPoint = eEndpointType.Destination;
            Assert.Equal(new[] { ttl }, root.GetTrackedFields());
            Assert.True(ttl.UDF);
            Assert.Equal(eEndpointType.Destination, ttl.EndPoint);
            // Changing EndPoint raises EncapsulationChangedEvent on the root with the property
            // name EndPoint.
            Assert.Contains("EndPoint", changed);
            Assert.False(Stacks.Field(root, "IPv4.version").UDF);
            // reserved is read-only in the template, while ttl is not.
            Assert.True(Stacks.Field(root, "IPv4.reserved").ReadOnly);
            Assert.False(ttl.ReadOnly);
        }
    }
}
