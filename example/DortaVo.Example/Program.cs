/*
 * Links Ethernet, IPv4 and UDP packets in that order, then reaches inner fields through lookups on
 * the outer Ethernet packet. After the values are set, the loop steps through every packet index
 * and prints the bytes for each one, then prints the XML text.
 */
using System;
using DortaVo.Traffic.Middleware.Protocols;
using MultiValue;

namespace DortaVo.Example
{
    /// <summary>
    /// Builds Ethernet / IPv4 / UDP from the shipped templates, sets a few field values
    /// (the UDP destination port to a list of three) and prints what the library makes of it.
    /// </summary>
    class Program
    {
        static void Main()
        {
            ProtocolPacket ethernet = new ProtocolPacket(ProtocolType.GetProtocolType("ethernet.xml"));
            ProtocolPacket ipv4 = new ProtocolPacket(ProtocolType.GetProtocolType("ipv4.xml"));
            ethernet.InsertProtocolAfter(ipv4);
            // Inserting after IPv4 puts UDP last in the chain.
            ipv4.InsertProtocolAfter(new ProtocolPacket(ProtocolType.GetProtocolType("udp.xml")));

            Set(ethernet, "Ethernet.destinationAddress", "00:11:22:33:44:55");
            Set(ethernet, "IPv4.srcIp", "192.168.0.1");
            Set(ethernet, "IPv4.dstIp", "192.168.0.2");

            Field port = (Field)ethernet.FindField("UDP.dstPort", 0);
            // The builder takes the port field's own format and length, so each parsed value
            // matches that field.
            MVSequenceBuilder ports = new MVSequenceBuilder(new MVConfig(port.Type.MVFormat, port.Type.MVLength));
            foreach (string text in new[] { "53", "67", "123" })
                ports.Add(port.GetMVValue(text), string.Empty);
            port.Value = ports.Get();

            ((PayloadPacket)ethernet.GetProtocols()[2].Payload).RequiredLength = 8;

            Console.WriteLine("Encapsulation: {0}", ethernet.GetEncapsulationName(true));
            Console.WriteLine("Packet count:  {0}", ethernet.PacketCount);
            for (ulong i = 0; i < ethernet.PacketCount; i++)
            {
                // Setting the index selects which packet of the set AsByteArray renders.
                ethernet.PacketIndex = i;
                // BitConverter joins the bytes with dashes, so replacing them gives output such as
                // 00 11 22.
                Console.WriteLine("Packet {0}: {1}", i, BitConverter.ToString(ethernet.AsByteArray()).Replace('-', ' '));
            }
            Console.WriteLine(ethernet.GetAsXmlText());
        }

        static void Set(ProtocolPacket packet, string fieldTypeId, string text)
        {
            // If the match is not a Field, the cast throws.
            Field field = (Field)packet.FindField(fieldTypeId, 0);
            field.Value = field.GetMVValueSequence(text);
        }
    }
}
