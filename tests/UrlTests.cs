/*
 * Tests that web console URLs become remote control session records, covering refusal messages,
 * protocol aliases and ports, host capability and view-only flags, item key choice, query parsing
 * and the stored form of sign-on data. Refused URLs go through the inherited Manager and Factory
 * so the tests can check that nothing was left behind. Accepted URLs each use a fresh
 * RemoteControlSessionList, so no case depends on another's state.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Proxy.Mono.Master.CommonMaster.Tests
{
    /// <summary>
    /// Web console URLs and the parsing rules beneath them.
    /// </summary>
    public class UrlTests : SessionTest
    {
        [Theory]
        [InlineData("gatewayprotocol=WS&hostkey=pc1", "No gateway address specified")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=WS", "Neither host key or session key specified.")]
        [InlineData("gatewayspecifier=gw&hostkey=pc1", "No gateway protocol specified")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=UDP&hostkey=pc1", "UDP protocol not supported by gateway protocol")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=ftp&hostkey=pc1", "Unsupported protocol (FTP) used in URL.")]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=WS|port&hostkey=pc1", "Invalid port specified")]
        public void BadUrlIsRefusedWithItsMessage(string query, string message)
        {
            // The URL host is "gw", yet the first case still fails for a missing gateway address,
            // so the address comes from gatewayspecifier and not from the URL host.
            WebConsoleURLException error = Assert.Throws<WebConsoleURLException>(() => Manager.CreateOrFind(new Uri("wpi://gw/?" + query)));

            Assert.Equal("Invalid web console URL (" + message + ")", error.Message);
            // A refused URL must leave no container and no recent session behind.
            Assert.Empty(Factory.Containers);
            Assert.Empty(Manager.GetRecentRemoteControlSessions());
        }

        [Theory]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=TCP", "WS", "gw", 2303)]
        [InlineData("gatewayspecifier=gw:9000&gatewayprotocol=tcp/ip", "WS", "gw", 2303)]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=ssl", "WSS", "gw", 443)]
        [InlineData("gatewayspecifier=gw&gatewayprotocol=WSS|8443", "WSS", "gw", 8443)]
        public void ProtocolAliasesAndPorts(string query, string protocol, string address, int port)
        {
            RemoteControlSessionInfo session = new RemoteControlSessionList().CreateOrFind(new Uri("wpi://x/?hostkey=pc1&" + query));

            Assert.Equal(protocol, session.GatewayProtocol);
            Assert.Equal(address, session.GatewayAddress);
            Assert.Equal(port, session.GatewayPort);
        }

        [Theory]
        [InlineData("hostkey=pc1&hostcaps=8", 8, false)]
        [InlineData("hostkey=pc1&hostcaps=8&viewonly", 8, true)]
        [InlineData("hostkey=pc1&hostcaps=0", 0, true)]
        [InlineData("hostkey=pc1", -1, false)]
        [InlineData("hostkey=pc1&hostcaps=bad", -1, false)]
        public void HostCapsAndViewOnly(string query, int hostCaps, bool viewOnly)
        {
            RemoteControlSessionInfo session = new RemoteControlSessionList().CreateOrFind(new Uri("wpi://x/?gatewayspecifier=gw&gatewayprotocol=WS&" + query));

            Assert.Equal(hostCaps, session.HostCaps);
            Assert.Equal(viewOnly, session.ViewOnly);
        }

        [Fact]
        public void WReplacesHostKeyAndSessionKeyMakesRecording()
        {
            RemoteControlSessionList list = new RemoteControlSessionList();
            RemoteControlSessionInfo host = list.CreateOrFind(new Uri("wpi://x/?gatewayspecifier=gw&gatewayprotocol=WS&hostkey=pc1&w=abc&username=u"));
            // A sessionkey makes a recording item, and its Hostname comes from sessionname rather
            // than the hostname parameter.
            RemoteControlSessionInfo recording = list.CreateOrFind(new Uri("wpi://x/?gatewayspecifier=gw&gatewayprotocol=WS&sessionkey=rec1&sessionname=Demo&hostname=no"));

            // The w value takes the place of hostkey as the item key, and the session key joins
            // protocol, address, port, item key and username with dashes: WS-gw-2303-w=abc-u.
            Assert.Equal("w=abc", host.ItemKey);
            Assert.Equal("WS-gw-2303-w=abc-u", host.SessionKey);
            Assert.Equal(RemoteControlSessionInfo.ItemTypeEnum.Recording, recording.ItemType);
            Assert.Equal("rec1", recording.ItemKey);
            Assert.Equal("Demo", recording.Hostname);
        }

        [Fact]
        public void QueryBecomesLowerCaseKeysWithDecodedValues()
        {
            // Keys are lowercased, "+" and percent escapes are decoded, a bare key gets "1", an
            // empty key is dropped, and only the first "=" splits, so x=1=2 keeps "1=2".
            Dictionary<string, string> query = Utils.ConvertQueryToDictionary("HostName=Office+PC&t=a%2Bb%3D&viewonly&=skipped&x=1=2");

            Assert.Equal(new Dictionary<string, string> { { "hostname", "Office PC" }, { "t", "a+b=" }, { "viewonly", "1" }, { "x", "1=2" } }, query);
            // The lookup does not lowercase its key, so "HostName" misses and the default "d"
            // comes back.
            Assert.Equal("d", Utils.ExtractFromDictionary(query, "HostName", "d"));
        }

        [Fact]
        public void PimSignonInfoRoundTripsAndDropsAPartialSet()
        {
            RemoteControlSessionInfo info = new RemoteControlSessionInfo("WS", "gw", 2303, RemoteControlSessionInfo.ItemTypeEnum.Host, "pc1", "", "", "", "", -1);
            info.PimSignonInfo = new Dictionary<string, string> { { "PIMSignonURL", "https://a/?x=1,2" }, { "PIMSignonCompleteURL", "%done%" }, { "PIMSignonCookie", "ü" } };
            string stored = info.PimSignonInfoAsString;

            RemoteControlSessionInfo loaded = new RemoteControlSessionInfo("WS", "gw", 2303, RemoteControlSessionInfo.ItemTypeEnum.Host, "pc1", "", "", "", "", -1);
            loaded.PimSignonInfoAsString = stored;
            Assert.Equal(stored, loaded.PimSignonInfoAsString);
            // Each value is stored as UTF-8 Base64 after its name and a percent sign, so commas,
            // percent signs and non-ASCII characters survive the round trip.
            Assert.Contains("PIMSignonCookie%" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("ü")), stored);

            // A set that lacks one of the three names is dropped entirely and reads back as an
            // empty string.
            loaded.PimSignonInfoAsString = "PIMSignonURL%YQ==,PIMSignonCookie%Yg==";
            Assert.Equal("", loaded.PimSignonInfoAsString);
        }
    }
}
