/*
 * Covers the Xray side of the core: importing a balanced Xray JSON profile, sanitizing outbounds
 * and routing, building the full config, validating options, listing endpoints, planning
 * availability checks and buffering log lines. Balanced is the shared fixture: two outbounds
 * picked by a balancer with selector "de-", one of them dialing through a fragmenting freedom
 * outbound, plus direct and block outbounds and three rules. Imported turns it into the one
 * profile that later tests reuse.
 */
using System.Text.Json.Nodes;
using MelsaLix.Core.Engine;
using MelsaLix.Core.Links;
using MelsaLix.Core.Models;
using MelsaLix.Core.Subscriptions;
using MelsaLix.Core.Xray;

namespace MelsaLix.Core.Tests;

public class XrayTests
{
    private const string Balanced = """
        {
          "remarks": "Auto",
          "outbounds": [
            { "tag": "de-1", "protocol": "vless", "settings": { "vnext": [ { "address": "de1.example.com", "port": 443 } ] } },
            { "tag": "de-2", "protocol": "trojan", "settings": { "servers": [ { "address": "de2.example.com", "port": 443 } ] },
              "streamSettings": { "sockopt": { "dialerProxy": "frag" } } },
            { "tag": "frag", "protocol": "freedom", "settings": { "fragment": { "packets": "tlshello" } } },
            { "tag": "direct", "protocol": "freedom" },
            { "tag": "block", "protocol": "blackhole" }
          ],
          "routing": {
            "domainStrategy": "IPIfNonMatch",
            "balancers": [ { "tag": "b", "selector": [ "de-" ], "strategy": { "type": "leastPing" } } ],
            "rules": [
              { "type": "field", "domain": [ "geosite:ads", "ads.example.com" ], "outboundTag": "block" },
              { "type": "field", "ip": [ "geoip:private" ], "outboundTag": "direct" },
              { "type": "field", "network": "tcp,udp", "balancerTag": "b" }
            ]
          }
        }
        """;

    private static ServerProfile Imported()
    {
        var errors = new List<string>();
        // The error list must stay empty: every part of Balanced is expected to import without a
        // complaint.
        var profile = Assert.Single(XrayJsonImporter.Import(JsonNode.Parse(Balanced), errors));
        Assert.Empty(errors);
        return profile;
    }

    [Fact]
    public void ImportTurnsBalancerMembersIntoServersAndKeepsRules()
    {
        var profile = Imported();
        Assert.Equal(("Auto", 2), (profile.Name, profile.AutoServers));
        var tags = JsonNode.Parse(profile.OutboundsJson)!.AsArray().Select(o => o!["tag"].Text()).ToList();
        // Balancer members become proxy and proxy-2 in order, the dialer target frag becomes
        // aux-frag, and direct and block are not carried over.
        Assert.Equal(["proxy", "proxy-2", "aux-frag"], tags);
        var routing = JsonNode.Parse(profile.RoutingJson!)!;
        Assert.Equal("leastPing", routing["balancer"]!["strategy"]!["type"].Text());
        var rules = routing["rules"]!.AsArray();
        // The geo entry is dropped from the first rule, the all-geo rule goes, the catch-all ends the list.
        Assert.Equal(2, rules.Count);
        // ToJsonString writes compact JSON, so the expected text has no spaces.
        Assert.Equal("""["ads.example.com"]""", rules[0]!["domain"]!.ToJsonString());
        Assert.Equal("proxy", rules[1]!["outboundTag"].Text());
    }

    [Fact]
    public void RoutingSanitizerKeepsGoodRulesAndRefusesBrokenSection()
    {
        var profile = Imported();
        var outbounds = OutboundSanitizer.Sanitize(profile.OutboundsJson);
        var routing = RoutingSanitizer.Sanitize(profile.RoutingJson, outbounds)!;
        Assert.Equal(2, routing["rules"]!.AsArray().Count);
        // Sanitize adds an observatory whose interval is 1m.
        Assert.Equal("1m", routing["observatory"]!["interval"].Text());

        // Each must throw CoreException: a rule with only an outboundTag, a geosite-only rule, a
        // rule with both outboundTag and balancerTag, a section with only dns, and text that is
        // not JSON.
        foreach (var broken in new[]
        {
            """{ "rules": [ { "outboundTag": "proxy-2" } ] }""",
            """{ "rules": [ { "domain": [ "geosite:cn" ], "outboundTag": "direct" } ] }""",
            """{ "rules": [ { "outboundTag": "direct", "balancerTag": "auto-2" } ] }""",
            """{ "dns": {} }""",
            "not json",
        })
            Assert.Throws<CoreException>(() => RoutingSanitizer.Sanitize(broken, outbounds));
    }

    [Fact]
    public void OutboundSanitizerRefusesBrokenOutboundsAndDropsLocalFields()
    {
        var clean = OutboundSanitizer.Sanitize("""
            [ { "tag": "proxy", "protocol": "vless", "sendThrough": "10.0.0.5",
                "streamSettings": { "tlsSettings": { "masterKeyLog": "C:\\keys.txt" } } } ]
            """);
        // sendThrough and masterKeyLog are removed, while the emptied tlsSettings object stays.
        Assert.Equal("""[{"tag":"proxy","protocol":"vless","streamSettings":{"tlsSettings":{}}}]""", clean.ToJsonString());

        // Refused: an object instead of an array, cut-off JSON, a lone outbound not tagged proxy,
        // proxy with protocol dns, a repeated proxy tag, and an extra outbound tagged direct.
        foreach (var broken in new[]
        {
            "{}", "[", """[ { "tag": "exit", "protocol": "vless" } ]""",
            """[ { "tag": "proxy", "protocol": "dns" } ]""",
            """[ { "tag": "proxy", "protocol": "vless" }, { "tag": "proxy", "protocol": "trojan" } ]""",
            """[ { "tag": "proxy", "protocol": "vless" }, { "tag": "direct", "protocol": "freedom" } ]""",
        })
            Assert.Throws<CoreException>(() => OutboundSanitizer.Sanitize(broken));
    }

    [Fact]
    public void ConfigForParsedServerCapturesDnsFirstAndBypassesPrivateNetworks()
    {
        var server = ShareLinkParser.Parse("trojan://secret@us.example.com:443#US");
        var options = new CoreOptions { AdapterName = "MELSALIX 2" };
        var config = JsonNode.Parse(XrayConfigBuilder.Build(OutboundSanitizer.Sanitize(server.OutboundsJson), options))!;

        var tun = config["inbounds"]![0]!;
        Assert.Equal(("tun", "MELSALIX 2"), (tun["protocol"].Text(), tun["settings"]!["name"].Text()));
        var rules = config["routing"]!["rules"]!.AsArray();
        // The first rule sends port 53 to the DNS outbound, ahead of every other rule.
        Assert.Equal((XrayConfigBuilder.DnsOutboundTag, "53"), (rules[0]!["outboundTag"].Text(), rules[0]!["port"].Text()));
        Assert.Equal("direct", rules[1]!["outboundTag"].Text());
        Assert.Contains("192.168.0.0/16", rules[1]!["ip"]!.AsArray().Select(ip => ip.Text()));
        // The built outbounds are the server's proxy, then direct, block and dns-out, in that
        // order.
        Assert.Equal(["proxy", "direct", "block", "dns-out"], config["outbounds"]!.AsArray().Select(o => o!["tag"].Text()));
        Assert.Equal("https://1.1.1.1/dns-query", config["dns"]!["servers"]![0].Text());

        options.BypassPrivateNetworks = false;
        var plain = JsonNode.Parse(XrayConfigBuilder.Build(OutboundSanitizer.Sanitize(server.OutboundsJson), options))!;
        // With BypassPrivateNetworks off, the private-range rule is gone and a single rule
        // remains.
        Assert.Single(plain["routing"]!["rules"]!.AsArray());
    }

    [Theory]
    [InlineData("1.1.1.1", 1500, true)]
    [InlineData("dns.example.com", 1500, false)]
    [InlineData("1.1.1.1", 100, false)]
    public void OptionsAreCheckedBeforeTheCoreStarts(string dns, int mtu, bool valid)
    {
        var options = new CoreOptions { DnsServers = [dns], Mtu = mtu };
        var error = Record.Exception(options.Validate);
        Assert.Equal(valid, error is null);
        Assert.True(error is null or CoreException);
    }

    [Fact]
    public void EndpointsOfServerAreItsServerOutbounds()
    {
        var endpoints = ServerEndpoints.Of(Imported());
        Assert.Equal([("de1.example.com", 443), ("de2.example.com", 443)], endpoints);
        // OutboundsJson that cannot be parsed yields an empty list instead of throwing.
        Assert.Empty(ServerEndpoints.Of(new ServerProfile { OutboundsJson = "broken" }));
    }

    [Fact]
    public void AvailabilityPlanSharesOneUnitBetweenTwoServers()
    {
        var single = ShareLinkParser.Parse("trojan://secret@de2.example.com:443#DE");
        var auto = Imported();
        var broken = new ServerProfile { Id = "bad", OutboundsJson = "[]" };
        // Plan returns the check units and, for each server Id, the indexes of the units it uses.
        var (units, servers) = AvailabilityCheck.Plan([auto, single, broken]);

        Assert.Equal(3, units.Count);
        // de-1 and de-2 give units 0 and 1. The single trojan server reaches the same address as
        // de-2 but without the fragment dialer, so it gets its own unit, 2.
        Assert.Equal([0, 1], servers[auto.Id]);
        Assert.Empty(servers["bad"]);
        // The trojan server behind the fragmenting outbound carries it; the plain one does not.
        Assert.Equal(["server", "aux-frag"], units[1].Select(o => o!["tag"].Text()));
        Assert.Equal([2], servers[single.Id]);

        var twin = ShareLinkParser.Parse("trojan://secret@de2.example.com:443#Twin");
        // Two links that differ only in name share one unit and map to the same indexes.
        var (shared, map) = AvailabilityCheck.Plan([single, twin]);
        Assert.Single(shared);
        Assert.Equal(map[single.Id], map[twin.Id]);
    }

    [Fact]
    public void LogBufferKeepsTheLastLinesAndFindsTheError()
    {
        var log = new LogBuffer(3);
        log.Add("Xray started");
        // Written counts every line ever added, so this mark lets Since return the three later
        // lines even after "Xray started" has been pushed out by the capacity of 3.
        var mark = log.Written;
        foreach (var line in new[] { "Failed to setup adapter", "a", "b" })
            log.Add(line);
        Assert.Equal(["Failed to setup adapter", "a", "b"], log.Since(mark));
        Assert.Equal("Failed to setup adapter", log.LastError());
        // Snapshot(1) returns only the newest line.
        Assert.Equal(["b"], log.Snapshot(1));
    }
}
