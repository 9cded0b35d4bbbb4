/*
 * Builds the Xray JSON configuration text for a TUN-based tunnel from server outbound objects, an
 * optional routing object and CoreOptions. Build reads the routing keys rules, balancer,
 * balancers, domainStrategy, domainMatcher and observatory, then assembles three parts: one tun
 * inbound, the outbound list, and routing rules. The rules go in a fixed order: the DNS rule
 * first, then the optional private-network bypass, then the caller's rules. When a main balancer
 * or balancer groups are present, AddBalancers then adds balancer definitions, a catch-all rule
 * and an observatory section to the same config object, and the result is returned as indented
 * JSON.
 */
namespace MelsaLix.Core.Xray;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using MelsaLix.Core.Links;
using MelsaLix.Core.Models;

public static class XrayConfigBuilder
{
    /// <summary>
    /// The port-53 rule below sends DNS traffic to this outbound.
    /// </summary>
    public const string DnsOutboundTag = "dns-out";

    /// <summary>
    /// Loopback, private, link-local, multicast and broadcast ranges for IPv4 and IPv6, routed to
    /// "direct" when BypassPrivateNetworks is set.
    /// </summary>
    public static readonly string[] LocalNetworks =
    [
        "10.0.0.0/8",
        "100.64.0.0/10",
        "127.0.0.0/8",
        "169.254.0.0/16",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "224.0.0.0/4",
        "255.255.255.255/32",
        "::1/128",
        "fc00::/7",
        "fe80::/10",
        "ff00::/8"
    ];

    /// <summary>
    /// Without routing there are no user rules, no sniffing and no balancers, and domainStrategy
    /// falls back to "AsIs".
    /// </summary>
    public static string Build(JsonArray serverOutbounds, CoreOptions options) =>
        Build(serverOutbounds, null, options);

    public static string Build(JsonArray serverOutbounds, JsonObject? routing, CoreOptions options)
    {
        // A missing routing object or missing key gives an empty rule list, no main balancer and
        // no groups.
        var rules = routing?["rules"] as JsonArray ?? [];
        var main = routing?["balancer"] as JsonObject;
        var groups = (routing?["balancers"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        // Two /1 halves together cover the whole address space, and each is more specific than a
        // /0 default route; IPv6 halves are added only when IPv6 is enabled.
        var allRoutes = options.EnableIpv6 ? new[] { "0.0.0.0/1", "128.0.0.0/1", "::/1", "8000::/1" } : new[] { "0.0.0.0/1", "128.0.0.0/1" };
        var gateways = options.EnableIpv6 ? new[] { "172.19.0.1/30", "fdfe:dcba:9876::1/126" } : new[] { "172.19.0.1/30" };
        var inbound = new JsonObject
        {
            ["tag"] = "tun-in",
            ["port"] = 0,
            ["protocol"] = "tun",
            ["settings"] = new JsonObject
            {
                ["name"] = options.AdapterName,
                ["mtu"] = options.Mtu,
                ["gateway"] = Json.Array(gateways),
                ["dns"] = Json.Array(options.DnsServers),
                ["autoSystemRoutingTable"] = Json.Array(allRoutes),
                ["autoSystemWfpBlockLeak"] = Json.Array(["dns", "misconfigtun"])
            }
        };
        // Sniffing is turned on only when there are user rules that could match on a sniffed
        // domain.
        if (rules.Count > 0)
        {
            inbound["sniffing"] = new JsonObject
            {
                ["enabled"] = true,
                ["destOverride"] = Json.Array(["http", "tls", "quic"]),
                ["routeOnly"] = true
            };
        }

        var outbounds = new JsonArray();
        // Each node is deep-cloned because a JsonNode can have only one parent, and adding the
        // caller's nodes directly would fail since they already belong to serverOutbounds.
        foreach (var outbound in serverOutbounds)
        {
            outbounds.Add(outbound?.DeepClone());
        }
        outbounds.Add(new JsonObject { ["tag"] = "direct", ["protocol"] = "freedom" });
        outbounds.Add(new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" });
        // The DNS outbound hijacks query types 1 and 28 (A and AAAA) and passes other queries on
        // directly; its dialer goes through the outbound tagged "proxy".
        outbounds.Add(new JsonObject
        {
            ["tag"] = DnsOutboundTag,
            ["protocol"] = "dns",
            ["settings"] = new JsonObject
            {
                ["rules"] = new JsonArray
                {
                    new JsonObject { ["action"] = "hijack", ["qType"] = "1,28" },
                    new JsonObject { ["action"] = "direct" }
                }
            },
            ["streamSettings"] = new JsonObject { ["sockopt"] = new JsonObject { ["dialerProxy"] = "proxy" } }
        });

        // This rule comes first so port-53 traffic from the tunnel reaches the DNS outbound before
        // any user rule can claim it.
        var configuredRules = new JsonArray
        {
            new JsonObject()
            {
                ["type"] = "field",
                ["inboundTag"] = Json.Array(["tun-in"]),
                ["port"] = "53",
                ["outboundTag"] = DnsOutboundTag
            }
        };
        if (options.BypassPrivateNetworks)
        {
            configuredRules.Add(new JsonObject
            {
                ["type"] = "field",
                ["ip"] = Json.Array(LocalNetworks),
                ["outboundTag"] = "direct"
            });
        }
        // Entries that are not objects are skipped, and every rule is tied to "tun-in". When a
        // main balancer exists, "outboundTag":"proxy" becomes "balancerTag":"auto"; for example, a
        // domain rule aimed at proxy is then load-balanced.
        foreach (var configuredRule in rules.OfType<JsonObject>())
        {
            var rule = (JsonObject)configuredRule.DeepClone();
            rule["inboundTag"] = Json.Array(["tun-in"]);
            if (main != null && Json.Text(rule["outboundTag"]) == "proxy")
            {
                rule.Remove("outboundTag");
                rule["balancerTag"] = "auto";
            }
            configuredRules.Add(rule);
        }
        var config = new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none", ["dnsLog"] = false },
            ["dns"] = new JsonObject
            {
                ["tag"] = "dns-internal",
                ["queryStrategy"] = options.EnableIpv6 ? "UseIP" : "UseIPv4",
                ["servers"] = Json.Array(options.DnsServers.Select(ip => DohEndpoints.TryGetValue(ip, out var endpoint) ? endpoint : ip))
            },
            ["inbounds"] = new JsonArray { inbound },
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject
            {
                ["domainStrategy"] = Json.Text(routing?["domainStrategy"]) is { Length: > 0 } strategy ? strategy : "AsIs",
                ["rules"] = configuredRules
            }
        };
        // The routing node was set just above, so this cast holds.
        var routingSection = (JsonObject)config["routing"]!;
        if (Json.Text(routing?["domainMatcher"]) is { Length: > 0 } matcher)
        {
            routingSection["domainMatcher"] = matcher;
        }
        if (main != null || groups.Count > 0)
        {
            AddBalancers(config, routingSection, configuredRules, main, groups, routing?["observatory"] as JsonObject);
        }

        return config.ToJsonString(Json.Indented);
    }

    private static readonly Dictionary<string, string> DohEndpoints = new()
    {
        ["1.1.1.1"] = "https://1.1.1.1/dns-query",
        ["1.0.0.1"] = "https://1.0.0.1/dns-query",
        ["8.8.8.8"] = "https://8.8.8.8/dns-query",
        ["8.8.4.4"] = "https://8.8.4.4/dns-query",
        ["9.9.9.9"] = "https://9.9.9.9/dns-query",
        ["149.112.112.112"] = "https://149.112.112.112/dns-query"
    };

    /// <summary>
    /// Writes routing.balancers and, if probe is given, one observatory section whose subjects are
    /// every tag the balancers select.
    /// </summary>
    private static void AddBalancers(JsonObject config, JsonObject routingSection, JsonArray rules, JsonObject? main, List<JsonObject> extra, JsonObject? probe)
    {
        var definitions = new JsonArray();
        var subjects = new List<string>();
        // The fallback defaults to "proxy" when absent or empty, and the strategy is cloned for
        // the same single-parent reason as above.
        JsonObject Definition(string tag, IEnumerable<string> selector, JsonObject balancer)
        {
            var node = new JsonObject
            {
                ["tag"] = tag,
                ["selector"] = Json.Array(selector),
                ["fallbackTag"] = Json.Text(balancer["fallback"]) is { Length: > 0 } fallback ? fallback : "proxy"
            };
            if (balancer["strategy"] is JsonObject strategy) node["strategy"] = strategy.DeepClone();
            return node;
        }
        if (main != null)
        {
            definitions.Add(Definition("auto", ["proxy"], main));
            subjects.Add("proxy");
            // This catch-all rule is appended after all other rules, so only traffic that matched
            // nothing else goes to the "auto" balancer.
            rules.Add(new JsonObject { ["type"] = "field", ["network"] = "tcp,udp", ["balancerTag"] = "auto" });
        }
        foreach (var group in extra)
        {
            var selector = group["selector"] as JsonArray ?? [];
            var tags = selector.Select(Json.Text).ToList();
            definitions.Add(Definition(Json.Text(group["tag"]), tags, group));
            // Subjects accumulate without repeats across balancers: main gives ["proxy"], and a
            // group selecting ["a","proxy"] adds only "a".
            subjects.AddRange(tags.Where(tag => !subjects.Contains(tag)));
        }
        routingSection["balancers"] = definitions;
        if (probe == null) return;
        // A "burst" probe writes burstObservatory with a ping config; any other kind writes the
        // plain observatory with concurrency on, so only one of the two is set.
        if (Json.Text(probe["kind"]) == "burst")
        {
            config["burstObservatory"] = new JsonObject
            {
                ["subjectSelector"] = Json.Array(subjects),
                ["pingConfig"] = new JsonObject
                {
                    ["destination"] = Json.Text(probe["url"]),
                    ["interval"] = Json.Text(probe["interval"]),
                    ["sampling"] = Json.Int(probe["sampling"]),
                    ["timeout"] = Json.Text(probe["timeout"])
                }
            };
            return;
        }
        config["observatory"] = new JsonObject
        {
            ["subjectSelector"] = Json.Array(subjects),
            ["probeURL"] = Json.Text(probe["url"]),
            ["probeInterval"] = Json.Text(probe["interval"]),
            ["enableConcurrency"] = true
        };
    }
}
