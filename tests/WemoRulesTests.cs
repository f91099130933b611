/*
 * Table tests for the parsing and naming rules of WemoLink and WemoNames: the kind from a UDN
 * prefix, the state from a bar-separated value, event properties read into a map that ignores
 * case, and the model and MAC text.
 */
using SOLNOTEC.Device.Wemo;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class WemoRulesTests
    {
        /// <summary>
        /// The match ignores case and the uuid: prefix is optional. Dimmer_V2 is told apart from
        /// Dimmer, and null or an unsupported prefix gives unknown.
        /// </summary>
        [Theory]
        [InlineData("uuid:Socket-1_0-221", WemoKind.plug)]
        [InlineData("Insight-1_0-221", WemoKind.insight)]
        [InlineData("uuid:OutdoorPlug-1_0-221", WemoKind.outdoorPlug)]
        [InlineData("uuid:Lightswitch-1_0-221", WemoKind.lightSwitch)]
        [InlineData("uuid:Dimmer-1_0-221", WemoKind.dimmer)]
        [InlineData("UUID:DIMMER_V2-1_0-221", WemoKind.dimmerV2)]
        [InlineData("uuid:Bridge-1_0-221", WemoKind.unknown)]
        [InlineData(null, WemoKind.unknown)]
        public void KindOfReadsTheUdnPrefix(string udn, WemoKind kind)
        {
            Assert.Equal(kind, WemoLink.kindOf(udn));
        }

        [Theory]
        [InlineData("8|1700000000|0|0", 8)]
        [InlineData("x|1", -1)]
        [InlineData(null, -1)]
        public void StateReadsThePartBeforeTheBar(string value, int state)
        {
            Assert.Equal(state, WemoLink.state(value));
        }

        [Fact]
        public void PropertiesGatherEveryPropertyAndIgnoreCase()
        {
            var values = WemoLink.properties(
                "<e:propertyset xmlns:e=\"urn:schemas-upnp-org:event-1-0\">" +
                "<e:property><BinaryState>1</BinaryState></e:property>" +
                "<e:property><brightness>40</brightness><BinaryState>0</BinaryState></e:property>" +
                "</e:propertyset>");

            // Both property elements are gathered into two names. The later BinaryState 0 replaces
            // the earlier 1, and lookups ignore case. Broken XML, or a set with no properties,
            // gives an empty map.
            Assert.Equal(2, values.Count);
            Assert.Equal("0", values["binarystate"]);
            Assert.Equal("40", values["Brightness"]);
            Assert.Empty(WemoLink.properties("<not xml"));
            Assert.Empty(WemoLink.properties("<e:propertyset xmlns:e=\"urn:x\"/>"));
        }

        [Fact]
        public void NamesGiveTheModelAndGroupTheMac()
        {
            Assert.Equal("Outdoor Plug", WemoNames.kind(WemoKind.outdoorPlug));
            Assert.Equal("Light Dimmer", WemoNames.kind(WemoKind.dimmerV2));
            Assert.Equal("Unknown", WemoNames.kind(WemoKind.unknown));
            // Separators are dropped and letters upper-cased. Six pairs come out joined by dots,
            // ab-c gives just ABC, and null gives the empty string.
            Assert.Equal("AA.BB.CC.DD.EE.0F", WemoNames.mac("aa:bb:cc:dd:ee:0f"));
            Assert.Equal("ABC", WemoNames.mac("ab-c"));
            Assert.Equal(string.Empty, WemoNames.mac(null));
        }
    }
}
