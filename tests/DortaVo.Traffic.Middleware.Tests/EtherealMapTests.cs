/*
 * Checks how EtherealMap.Get turns an Ethereal protocol id plus an XML query of argument values
 * into a ProtocolType. Tests cover matching arguments, listing the id's arguments, rejecting
 * values outside an enum or range, and falling back to Custom.
 */
using DortaVo.Traffic.Middleware.Protocols;
using Xunit;

namespace DortaVo.Traffic.Middleware.Tests
{
    public class EtherealMapTests
    {
        private static ProtocolType Get(string etherealId, string query, bool found = true)
        {
            ProtocolType protocol = null;
            // Both query and protocol are passed by ref. The helper asserts the returned flag and
            // hands back whatever protocol Get chose.
            Assert.Equal(found, EtherealMap.Get(etherealId, ref query, ref protocol));
            return protocol;
        }

        [Fact]
        public void EtherealIdMapsToTheProtocolWhoseArgumentsMatch()
        {
            Assert.Equal("Ethernet", Get("eth", "").Name);
            Assert.Equal("IPv4", Get("ip", "<ip><argument>4</argument></ip>").Name);
            // Argument values are compared as numbers, so both decimal 4 and hex 0x6 select a
            // version.
            Assert.Equal("IPv6", Get("ip", "<ip><argument>0x6</argument></ip>").Name);
        }

        [Fact]
        public void EmptyQueryReturnsTheIdsArguments()
        {
            string query = string.Empty;
            ProtocolType protocol = null;
            Assert.True(EtherealMap.Get("ip", ref query, ref protocol));
            Assert.Null(protocol);
            // An empty query does not choose a protocol. Get still returns true, leaves protocol
            // null and writes the id's argument description into the query.
            Assert.Equal("<ip><argument name=\"version\" valuemode=\"simple\">4</argument></ip>", query);
        }

        [Fact]
        public void EnumAndRangeArgumentsMatchTheirValues()
        {
            Assert.Equal("ATM", Get("atm", "<q><a>0xFEFE03</a></q>").Name);
            // The ATM argument accepts only the listed value 0xFEFE03.
            Assert.Null(Get("atm", "<q><a>0xFEFE04</a></q>", false));
            Assert.Equal("FC", Get("fc", "<q><a>15</a></q>").Name);
            Assert.Equal("FC", Get("fc", "<q><a>0x0</a></q>").Name);
            // FC takes a range from 0 to 15, so 0x0 and 15 match and 0x10 does not.
            Assert.Null(Get("fc", "<q><a>0x10</a></q>", false));
            // A query with more arguments than ip defines matches nothing.
            Assert.Null(Get("ip", "<ip><argument>4</argument><argument>5</argument></ip>", false));
        }

        [Fact]
        public void UnknownIdFallsBackToCustom()
        {
            Assert.Equal("Custom", Get("no-such-protocol", "").Name);
        }
    }
}
