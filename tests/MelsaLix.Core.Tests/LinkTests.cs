/*
 * Checks that ShareLinkParser turns share links of several schemes into profiles. The table test
 * compares protocol, address, port and name with the link, then reads one setting from the
 * outbound tagged "proxy", which must come first in OutboundsJson. Other tests check that a
 * description carried in the link survives parsing, that one link always yields one Id, and that
 * broken or unsupported links throw FormatException.
 */
using System.Text;
using System.Text.Json.Nodes;
using MelsaLix.Core.Links;

namespace MelsaLix.Core.Tests;

public class LinkTests
{
    /// <summary>
    /// UTF-8 before base64, so the Cyrillic description keeps its characters after parsing.
    /// </summary>
    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static JsonObject MainOutbound(string link)
    {
        var profile = ShareLinkParser.Parse(link);
        var main = (JsonObject)JsonNode.Parse(profile.OutboundsJson)!.AsArray()[0]!;
        Assert.Equal("proxy", main["tag"].Text());
        return main;
    }

    /// <summary>
    /// Each row holds a link, then the expected protocol, host, port and name, then a dotted
    /// path=value inside the main outbound. The hysteria2 row has a bracketed IPv6 host and no
    /// port, so 443 is expected and the protocol is "hysteria".
    /// </summary>
    public static TheoryData<string, string, string, int, string, string> Links => new()
    {
        { "vless://uuid-1@de.example.com:443?type=ws&path=%2Fws&security=tls&sni=cdn.example.com#Germany",
          "vless", "de.example.com", 443, "Germany", "streamSettings.tlsSettings.serverName=cdn.example.com" },
        { "vmess://uuid-2@nl.example.com:8443?type=grpc&serviceName=svc&security=reality&pbk=KEY&sid=ab#NL",
          "vmess", "nl.example.com", 8443, "NL", "streamSettings.realitySettings.publicKey=KEY" },
        { "vmess://" + B64("{\"v\":\"2\",\"ps\":\"Old\",\"add\":\"old.example.com\",\"port\":\"80\",\"id\":\"uuid-3\",\"net\":\"ws\",\"host\":\"h.example.com\",\"path\":\"/p\",\"tls\":\"tls\"}"),
          "vmess", "old.example.com", 80, "Old", "streamSettings.wsSettings.path=/p" },
        { "trojan://secret@us.example.com:443#US", "trojan", "us.example.com", 443, "US", "streamSettings.security=tls" },
        { "ss://" + B64("aes-128-gcm:pass") + "@kz.example.com:8388#KZ", "shadowsocks", "kz.example.com", 8388, "KZ", "settings.method=aes-128-gcm" },
        { "hysteria2://auth@[2001:db8::1]?sni=tr.example.com&obfs=salamander&obfs-password=longpass#TR",
          "hysteria", "2001:db8::1", 443, "TR", "streamSettings.hysteriaSettings.auth=auth" },
    };

    [Theory]
    [MemberData(nameof(Links))]
    public void ShareLinkBecomesProfileCarryingItsSettings(string link, string protocol, string host, int port, string name, string setting)
    {
        var profile = ShareLinkParser.Parse(link);
        Assert.Equal((protocol, host, port, name), (profile.Protocol, profile.Address, profile.Port, profile.Name));
        // Only the first two pieces of the split are used, so table values must not contain '='.
        var (path, value) = (setting.Split('=')[0], setting.Split('=')[1]);
        JsonNode? node = MainOutbound(link);
        // Walks the dotted path one key at a time; ?. keeps a missing key as null instead of
        // throwing during the walk.
        foreach (var key in path.Split('.'))
            node = node?[key];
        Assert.Equal(value, node.Text());
    }

    [Fact]
    public void DescriptionRidesInTheLinkAndSameLinkGivesSameId()
    {
        var link = "trojan://secret@us.example.com:443#US?serverDescription=" + B64("Быстрый");
        Assert.Equal("Быстрый", ShareLinkParser.Parse(link).Description);
        // Two separate parses must agree on Id, so Id cannot be random per call.
        Assert.Equal(ShareLinkParser.Parse(link).Id, ShareLinkParser.Parse(link).Id);
    }

    [Theory]
    [InlineData("wireguard://key@host.example.com:51820")]
    [InlineData("vless://@host.example.com:443")]
    [InlineData("vless://id@host.example.com:99999")]
    [InlineData("vless://id@host.example.com:443?type=h2")]
    [InlineData("vless://id@host.example.com:443?security=xtls")]
    [InlineData("hysteria2://auth@host.example.com:443?insecure=1")]
    [InlineData("hysteria2://auth@host.example.com:20000-30000")]
    [InlineData("ss://YWVzOnBhc3M@host.example.com:8388?plugin=obfs-local")]
    [InlineData("vmess://bm90IGpzb24")]
    public void BrokenOrUnsupportedLinkIsRefused(string link)
        => Assert.Throws<FormatException>(() => ShareLinkParser.Parse(link));
}
