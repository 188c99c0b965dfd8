/*
 * Checks the payload generator. Each pattern type is cut or filled to a required length in bytes,
 * and user text is written as ASCII unless it reads as hex. A frame type sets the payload length
 * from the frame size and takes back the custom payload settings.
 */
using DortaVo.Traffic.Middleware.Protocols;
using DortaVo.TrafficShared;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class PayloadTests
    {
        private static string Bytes(DataPattern.ePayloadTypes type, string pattern, bool repeat, int length)
        {
            // RequiredLength counts bytes here, and the hex string has two digits per byte.
            PayloadPacket payload = new PayloadPacket(type, pattern, repeat);
            payload.RequiredLength = length;
            return Stacks.Hex(payload.AsByteArray());
        }

        [Fact]
        public void PatternsGiveTheirBytes()
        {
            Assert.Equal("00010203", Bytes(DataPattern.ePayloadTypes.IncrementingBytes, null, false, 4));
            Assert.Equal("FFFEFDFC", Bytes(DataPattern.ePayloadTypes.DecrementingBytes, null, false, 4));
            // Words are 16-bit and are cut mid-word, so 5 bytes are 0000 0001 00.
            Assert.Equal("0000000100", Bytes(DataPattern.ePayloadTypes.IncrementingWords, null, false, 5));
            Assert.Equal("FFFFFFFEFF", Bytes(DataPattern.ePayloadTypes.DecrementingWords, null, false, 5));
            Assert.Equal("00000000", Bytes(DataPattern.ePayloadTypes.Random, null, false, 4));
            Assert.Equal(300, Bytes(DataPattern.ePayloadTypes.IncrementingBytes, null, false, 300).Length / 2);
            // Bytes 254 and 255 are FE and 00, so the incrementing pattern wraps before FF.
            Assert.Equal("FE00", Bytes(DataPattern.ePayloadTypes.IncrementingBytes, null, false, 256).Substring(508));
        }

        [Fact]
        public void UserDefinedPatternIsTextOrHexRepeatedOrNot()
        {
            // Without repeat, the three ASCII bytes are followed by zeros. With repeat, they recur
            // until 8 bytes are reached.
            Assert.Equal("686921" + "0000000000", Bytes(DataPattern.ePayloadTypes.UserDefined, "hi!", false, 8));
            Assert.Equal("686921" + "686921" + "6869", Bytes(DataPattern.ePayloadTypes.UserDefined, "hi!", true, 8));
            Assert.Equal("CAFECAFE", Bytes(DataPattern.ePayloadTypes.UserDefined, "0xCAFE", true, 4));
            // "CAFE" without a prefix is still read as hex.
            Assert.Equal("CA", Bytes(DataPattern.ePayloadTypes.UserDefined, "CAFE", false, 1));
            Assert.Equal("000000", Bytes(DataPattern.ePayloadTypes.UserDefined, "", true, 3));
            Assert.Equal("000000", Bytes(DataPattern.ePayloadTypes.UserDefined, null, false, 3));
        }

        /// <summary>
        /// A plain property bag handed to the packet as its frame type.
        /// </summary>
        private class FrameType : IFrameType
        {
            public int FrameSize { get; set; }
            public DataPattern.ePayloadTypes PayloadType { get; set; }
            public string CustomPayload { get; set; }
            public bool Repeat { get; set; }
        }

        [Fact]
        public void FrameTypeSizesThePayload()
        {
            ProtocolPacket root = Stacks.EthIpUdp();
            FrameType frame = new FrameType { FrameSize = 64, PayloadType = DataPattern.ePayloadTypes.IncrementingBytes };
            root.FrameType = frame;
            PayloadPacket payload = Stacks.Payload(root);

            Assert.Equal(64 * 8, root.Length);
            // 46 bytes of the stack lie outside the payload (its length with an empty payload, as
            // shown below), so a 64-byte frame leaves 18 bytes. The payload starts after 42 header
            // bytes.
            Assert.Equal(64 - 46, payload.RequiredLength);
            Assert.Equal("000102", Stacks.Hex(root.AsByteArray()).Substring(42 * 2, 6));

            payload.CustomString = "0xAB";
            payload.Repeat = true;
            payload.PayloadType = DataPattern.ePayloadTypes.UserDefined;
            // Payload settings are written back into the frame type.
            Assert.Equal("0xAB", frame.CustomPayload);
            Assert.Equal("ABABAB", Stacks.Hex(root.AsByteArray()).Substring(42 * 2, 6));

            // A frame smaller than the headers shrinks the payload to zero without cutting the
            // headers.
            frame.FrameSize = 20;
            Assert.Equal(0, payload.Length);
            Assert.Equal(0, payload.RequiredLength);
            Assert.Equal(46 * 8, root.Length);
        }
    }
}
