/*
 * Helpers that build protocol stacks from template files by name, find fields by type id, give
 * fields single or listed values and turn packet bytes into hex text. The assembly attribute runs
 * the tests one at a time, since they share static state such as the skeleton cache.
 */
using System;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DortaVo.Traffic.Middleware.Tests
{
    /// <summary>Builds protocol stacks from the shipped templates.</summary>
    static class Stacks
    {
        public static ProtocolPacket New(string template)
        {
            // The template name gets ".xml" added before the lookup, so "udp" becomes "udp.xml".
            return new ProtocolPacket(ProtocolType.GetProtocolType(template + ".xml"));
        }

        /// <summary>Protocols of the given templates, each inserted after the one before.</summary>
        public static ProtocolPacket Build(params string[] templates)
        {
            // templates[0] becomes the root and must exist. Each later template goes after the
            // previous one, giving a chain such as Ethernet, IPv4, UDP.
            ProtocolPacket root = New(templates[0]);
            ProtocolPacket last = root;
            for (int i = 1; i < templates.Length; i++)
            {
                ProtocolPacket next = New(templates[i]);
                last.InsertProtocolAfter(next);
                last = next;
            }
            return root;
        }

        public static ProtocolPacket EthIpUdp()
        {
            return Build("ethernet", "ipv4", "udp");
        }

        public static Field Field(ProtocolPacket root, string fieldTypeId, int protocolIndex = 0)
        {
            // Type ids read "Protocol.field", and protocolIndex picks which occurrence of that
            // protocol to search, for example 1 for the second IPv4.
            return (Field)root.FindField(fieldTypeId, protocolIndex);
        }

        public static void Set(ProtocolPacket root, string fieldTypeId, string text)
        {
            Field field = Field(root, fieldTypeId);
            // The field parses the text into a sequence of its own type.
            field.Value = field.GetMVValueSequence(text);
        }

        public static MVValueSequence List(Field field, params string[] texts)
        {
            // The builder takes the field's format and width, so each value fits the field; the
            // ids stay empty.
            MVSequenceBuilder builder = new MVSequenceBuilder(new MVConfig(field.Type.MVFormat, field.Type.MVLength));
            foreach (string text in texts)
                builder.Add(field.GetMVValue(text), string.Empty);
            return builder.Get();
        }

        public static string Hex(byte[] bytes)
        {
            // BitConverter writes "0A-FF"; removing the dashes leaves two uppercase hex digits per
            // byte.
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }

        public static PayloadPacket Payload(ProtocolPacket root)
        {
            ProtocolPacket[] protocols = root.GetProtocols();
            // The payload hangs off the last protocol of the stack.
            return (PayloadPacket)protocols[protocols.Length - 1].Payload;
        }
    }
}
