/*
 * Converts complete Xray configurations, or bare outbound objects, into server profiles. Each
 * entry that fails with a FormatException adds a message to the error list, and the rest of the
 * batch still imports. For a full config, ConfigImport indexes outbounds by tag and routing
 * balancers by selector prefix. It picks a main balancer whose proxy members become the servers
 * proxy, proxy-2 and so on, or else falls back to a single proxy outbound. Rules are then filtered
 * and retargeted, which creates exit- copies, auto- balancers and aux- copies for dialerProxy or
 * proxySettings chains as needed. The final outbound list holds servers, then exits, then aux
 * copies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using MelsaLix.Core.Links;
using MelsaLix.Core.Models;

namespace MelsaLix.Core.Subscriptions
{
    /// <summary>
    /// Импорт готовых Xray конфигураций в профили серверов. Прокси-серверы
    /// главного балансера становятся серверами профиля, вторичные балансеры —
    /// дополнительными балансерами, настройки маршрутизации и наблюдателя
    /// переносятся. Правила с неподдерживаемыми полями отбрасываются.
    /// </summary>
    internal static class XrayJsonImporter
    {
        public static List<ServerProfile> Import(JsonNode? root, List<string> errors)
        {
            List<ServerProfile> result = new();
            // A single object is wrapped so that one config and an array of configs share the same
            // loop.
            JsonArray items = root as JsonArray ?? new JsonArray { root };
            foreach (JsonNode? item in items)
            {
                // Entries that are not JSON objects, including nulls, are skipped without an error
                // message.
                if (item is not JsonObject entry)
                {
                    continue;
                }
                try
                {
                    // An entry with an outbounds array is a full config. An entry with only a
                    // protocol is taken as one bare outbound and keeps its own tag.
                    if (entry["outbounds"] is JsonArray outbounds)
                    {
                        result.Add(FromConfig(entry, outbounds));
                    }
                    else if (entry["protocol"] != null)
                    {
                        result.Add(ServerProfiles.Create(
                            (JsonObject)entry.DeepClone(), Json.Text(entry["tag"]), Array.Empty<JsonObject>()));
                    }
                }
                catch (FormatException error)
                {
                    errors.Add(Json.Text(entry["remarks"]) + ": " + error.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Outbounds with these protocols are never treated as proxy servers, so they cannot be
        /// balancer members or the fallback server.
        /// </summary>
        private static readonly HashSet<string> NonProxyProtocols = new()
        {
            "freedom", "blackhole", "dns", "loopback",
        };

        /// <summary>
        /// Keys that make a rule match only some traffic. A rule with none of them matches
        /// everything, which is how IsCatchAll and ReadRules detect catch-all rules.
        /// </summary>
        internal static readonly HashSet<string> RuleConditions = new()
        {
            "domain", "ip", "port", "sourcePort", "localPort", "network", "source", "sourceIP", "protocol", "attrs",
        };
        /// <summary>
        /// Rule fields whose values may reference geo data files. DropGeo strips those entries from
        /// them.
        /// </summary>
        internal static readonly string[] GeoFields = { "domain", "ip", "source", "sourceIP" };
        private static readonly HashSet<string> DomainStrategies = new()
        {
            "AsIs", "IPIfNonMatch", "IPOnDemand",
        };
        private static readonly HashSet<string> BalancerStrategies = new()
        {
            "random", "roundRobin", "leastPing", "leastLoad",
        };

        /// <summary>
        /// Recognises references to geo data files by prefix, ignoring case. For example,
        /// "GeoIP:private" counts as geo, while "full:example.com" does not.
        /// </summary>
        internal static bool IsGeo(string value)
        {
            return value.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("geoip:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("ext:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("ext-domain:", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("ext-ip:", StringComparison.OrdinalIgnoreCase);
        }

        private static ServerProfile FromConfig(JsonObject config, JsonArray outboundArray)
        {
            return new ConfigImport(config, outboundArray.OfType<JsonObject>().ToList()).Build();
        }

        private static bool IsProxy(JsonObject outbound)
        {
            return !NonProxyProtocols.Contains(Json.Text(outbound["protocol"]));
        }

        /// <summary>
        /// One routing balancer from the source config, together with the proxy outbounds its
        /// selector prefixes matched.
        /// </summary>
        private sealed class TemplateBalancer
        {
            public TemplateBalancer(JsonObject source, List<JsonObject> members)
            {
                Source = source;
                Members = members;
            }

            public JsonObject Source { get; }
            public List<JsonObject> Members { get; }
            /// <summary>
            /// Cached result of BalancerTarget, so rules that point at the same balancer share one
            /// exit set or one auto- balancer.
            /// </summary>
            public (string Key, string Value)? Target { get; set; }
        }

        /// <summary>
        /// Holds the state of a single config conversion. An instance is built for one call to
        /// Build, and its maps fill as that call runs.
        /// </summary>
        private sealed class ConfigImport
        {
            private readonly JsonObject _config;
            private readonly List<JsonObject> _outbounds;
            /// <summary>
            /// Maps each tag to its outbound. When tags repeat, the first outbound wins, and
            /// untagged outbounds are left out.
            /// </summary>
            private readonly Dictionary<string, JsonObject> _byTag = new();
            private readonly Dictionary<string, TemplateBalancer> _balancers = new();
            private TemplateBalancer? _main;
            /// <summary>
            /// Maps an original outbound object to its new server tag. Lookups match by object, so
            /// two outbounds with equal content stay distinct.
            /// </summary>
            private readonly Dictionary<JsonObject, string> _servers = new();
            private readonly List<JsonObject> _result = new();
            /// <summary>
            /// Copies of outbounds that servers or exits dial through, kept apart from servers so
            /// that they come last in the final list.
            /// </summary>
            private readonly List<JsonObject> _aux = new();
            private readonly List<JsonObject> _exits = new();
            /// <summary>
            /// Maps original tags to their new aux- and exit- tags. These maps remove duplicates,
            /// so each source outbound is copied at most once per role.
            /// </summary>
            private readonly Dictionary<string, string> _auxTags = new();
            private readonly Dictionary<string, string> _exitTags = new();
            private readonly List<JsonObject> _extraBalancers = new();

            public ConfigImport(JsonObject config, List<JsonObject> outbounds)
            {
                _config = config;
                _outbounds = outbounds;
                foreach (JsonObject outbound in outbounds)
                {
                    string tag = Json.Text(outbound["tag"]);
                    // Empty tags are skipped, and a repeated tag keeps its first outbound.
                    if (tag.Length > 0 && !_byTag.ContainsKey(tag))
                    {
                        _byTag[tag] = outbound;
                    }
                }
                foreach (JsonObject source in Objects(config["routing"]?["balancers"]))
                {
                    string tag = Json.Text(source["tag"]);
                    // Balancers without a tag or with a repeated tag are ignored, so the first
                    // definition of a tag wins.
                    if (tag == null || tag.Length == 0 || _balancers.ContainsKey(tag))
                    {
                        continue;
                    }
                    JsonArray selector = source["selector"] as JsonArray ?? new JsonArray();
                    List<string> prefixes = selector.Select(Json.Text).Where(p => p.Length > 0).ToList();
                    // A member is any proxy outbound whose tag starts with one of the selector
                    // prefixes, compared ordinally and taken in outbound order. For example,
                    // selector ["srv-"] takes "srv-1" and "srv-2" but not "direct".
                    List<JsonObject> members = outbounds.Where(
                        o => IsProxy(o) && prefixes.Any(p => Json.Text(o["tag"]).StartsWith(p, StringComparison.Ordinal))).ToList();
                    _balancers[tag] = new TemplateBalancer(source, members);
                }
            }

            public ServerProfile Build()
            {
                _main = MainBalancer();
                // Without a main balancer there is exactly one server: the outbound tagged "proxy"
                // if it is a proxy, else the first proxy outbound. If there is none, the whole
                // config fails.
                List<JsonObject> members = _main?.Members
                    ?? new List<JsonObject>
                    {
                        _byTag.TryGetValue("proxy", out JsonObject? p) && IsProxy(p)
                        ? p
                        : _outbounds.FirstOrDefault(IsProxy) ?? throw new FormatException("в конфигурации нет прокси-сервера"),
                    };
                // Servers must be registered here before ReadRules and Definition run, because
                // both resolve new tags through _servers.
                for (int index = 0; index < members.Count; index++)
                {
                    JsonObject clone = (JsonObject)members[index].DeepClone();
                    // The first member becomes "proxy" and later ones become "proxy-2", "proxy-3"
                    // and so on. For example, members srv-a, srv-b and srv-c become proxy, proxy-2
                    // and proxy-3.
                    clone["tag"] = index == 0 ? "proxy" : "proxy-" + (index + 1);
                    _servers[members[index]] = Json.Text(clone["tag"]);
                    AttachDependencies(clone, 0);
                    _result.Add(clone);
                }
                JsonObject routing = new();
                string strategy = Json.Text(_config["routing"]?["domainStrategy"]);
                if (strategy != null && DomainStrategies.Contains(strategy))
                {
                    routing["domainStrategy"] = strategy;
                }
                string matcher = Json.Text(_config["routing"]?["domainMatcher"]);
                if (matcher == "hybrid" || matcher == "linear")
                {
                    routing["domainMatcher"] = matcher;
                }
                // Rules are read before the main balancer definition is built, so exits created
                // while retargeting rules can already serve as a fallback target.
                JsonArray? rules = ReadRules();
                if (rules != null && rules.Count > 0)
                {
                    routing["rules"] = rules;
                }
                if (_main != null)
                {
                    routing["balancer"] = Definition(_main);
                }
                if (_extraBalancers.Count > 0)
                {
                    JsonArray list = new();
                    foreach (JsonObject balancer in _extraBalancers)
                    {
                        list.Add(balancer);
                    }
                    routing["balancers"] = list;
                }
                // An observatory section is considered only when at least one balancer is
                // produced.
                if (_main != null || _extraBalancers.Count > 0)
                {
                    JsonObject? observatory = Observatory();
                    if (observatory != null)
                    {
                        routing["observatory"] = observatory;
                    }
                }
                string remarks = Json.Text(_config["remarks"]);
                // members[0] is the original outbound, not its clone, so this reads the source
                // tag. That tag names the profile when the config has no remarks and the tag is
                // not just "proxy".
                string firstTag = Json.Text(members[0]["tag"]);
                if (remarks.Length == 0 && firstTag.Length > 0 && firstTag != "proxy")
                {
                    remarks = firstTag;
                }
                // The last count is the number of main balancer members, or zero when a single
                // server was chosen.
                return ServerProfiles.Create(
                    _result.Concat(_exits).Concat(_aux).ToList(), remarks, routing.Count > 0 ? routing : null, _main?.Members.Count ?? 0,
                    Json.Text(_config["meta"]?["serverDescription"]));
            }

            /// <summary>
            /// Picks the balancer that the first catch-all rule targets. If no catch-all rule
            /// targets one, it picks the balancer of the first targeting rule. Balancers with fewer
            /// than two members are never chosen.
            /// </summary>
            private TemplateBalancer? MainBalancer()
            {
                TemplateBalancer? fallback = null;
                foreach (JsonObject rule in Objects(_config["routing"]?["rules"]))
                {
                    string target = Json.Text(rule["balancerTag"]);
                    // balancerTag takes precedence over outboundTag, the same order that Target
                    // uses.
                    if (target == null || target.Length == 0)
                    {
                        target = Json.Text(rule["outboundTag"]);
                    }
                    if (_balancers.TryGetValue(target, out TemplateBalancer? balancer) && balancer.Members.Count >= 2)
                    {
                        if (IsCatchAll(rule))
                        {
                            return balancer;
                        }
                        fallback ??= balancer;
                    }
                }
                return fallback;
            }

            private static bool IsCatchAll(JsonObject rule)
            {
                // The first pass rejects any rule with a real condition. A network condition is
                // allowed only when it covers both "tcp,udp" and "udp,tcp", with spaces ignored.
                // The second pass also rejects keys outside the known list. So {outboundTag,
                // network:"tcp,udp"} is catch-all, while {outboundTag, port:"443"} and
                // {outboundTag, foo:1} are not.
                if (rule.All(pair => !RuleConditions.Contains(pair.Key) ||
                    (pair.Key == "network" && Json.Text(pair.Value).Replace(" ", "") is "tcp,udp" or "udp,tcp")))
                {
                    return rule.All(pair => pair.Key switch
                    {
                        "type" or "outboundTag" or "balancerTag" or "inboundTag" or "ruleTag" or "network" or "domainMatcher" => true,
                        _ => false,
                    });
                }
                return false;
            }

            /// <summary>
            /// Builds the strategy and fallback part of a balancer definition. A strategy type
            /// outside BalancerStrategies drops the whole strategy, settings included.
            /// </summary>
            private JsonObject Definition(TemplateBalancer balancer)
            {
                JsonObject result = new();
                JsonObject? strategy = balancer.Source["strategy"] as JsonObject;
                string type = Json.Text(strategy?["type"]);
                if (BalancerStrategies.Contains(type))
                {
                    JsonObject item = new() { ["type"] = type };
                    if (strategy!["settings"] is JsonObject settingsObject)
                    {
                        JsonObject settings = (JsonObject)settingsObject.DeepClone();
                        // The source costs name the old outbound tags, so they are removed and
                        // rebuilt for the new tags.
                        settings.Remove("costs");
                        JsonArray? costs = Costs(settingsObject["costs"] as JsonArray, balancer);
                        if (costs != null && costs.Count > 0)
                        {
                            settings["costs"] = costs;
                        }
                        if (settings.Count > 0)
                        {
                            item["settings"] = settings;
                        }
                    }
                    result["strategy"] = item;
                }
                // A fallback is kept only if its outbound already has a new server or exit tag
                // other than "proxy". It is left out otherwise.
                if (_byTag.TryGetValue(Json.Text(balancer.Source["fallbackTag"]), out JsonObject? fallback) &&
                    NewTag(fallback) is string tag && tag != "proxy")
                {
                    result["fallback"] = tag;
                }
                return result;
            }

            /// <summary>
            /// Rewrites cost entries so that each entry points at one renamed member through an
            /// anchored regex. A member with no new tag, or with a cost of exactly 1, gets no
            /// entry.
            /// </summary>
            private JsonArray? Costs(JsonArray? source, TemplateBalancer balancer)
            {
                JsonArray result = new();
                if (source == null)
                {
                    return result;
                }
                foreach (JsonObject member in balancer.Members)
                {
                    string? newTag = NewTag(member);
                    if (newTag == null)
                    {
                        continue;
                    }
                    if (Cost(source, Json.Text(member["tag"])) is double cost && cost != 1d)
                    {
                        // For example, if srv-2 had a cost of 2.0 and is now proxy-2, this adds
                        // {match:"^proxy-2$", regexp:true, value:2}. Whole numbers are written as
                        // integers.
                        result.Add(new JsonObject
                        {
                            ["match"] = "^" + Regex.Escape(newTag) + "$",
                            ["regexp"] = true,
                            ["value"] = cost == Math.Floor(cost) && cost < long.MaxValue
                                ? (JsonNode)(long)cost
                                : (JsonNode)cost,
                        });
                    }
                }
                return result;
            }

            private static double? Cost(JsonArray costs, string tag)
            {
                // The first entry whose non-empty pattern matches decides the outcome. A value
                // that is unparsable, not positive, infinite or NaN gives null, and later entries
                // are not tried.
                foreach (JsonObject entry in costs.OfType<JsonObject>())
                {
                    string match = Json.Text(entry["match"]);
                    if (match.Length == 0 || !Matches(tag, match, Json.Text(entry["regexp"]) == "true"))
                    {
                        continue;
                    }
                    return double.TryParse(
                        Json.Text(entry["value"]), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                        && value > 0 && !double.IsInfinity(value) ? value : null;
                }
                return null;
            }

            private static bool Matches(string tag, string match, bool regexp)
            {
                if (!regexp)
                {
                    // A pattern that is not a regexp matches as an ordinal substring, so "srv"
                    // matches "srv-1".
                    return tag.IndexOf(match, StringComparison.Ordinal) >= 0;
                }
                try
                {
                    // The 100 ms timeout bounds regex evaluation. An invalid pattern or a timeout
                    // counts as no match.
                    Match found = Regex.Match(
                        tag, match, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
                    // A zero-length match is rejected, so a pattern such as "x*" does not match
                    // every tag.
                    return found != null && found.Success && found.Length > 0;
                }
                catch (Exception error) when (error is ArgumentException or RegexMatchTimeoutException)
                {
                    return false;
                }
            }

            private string? NewTag(JsonObject outbound)
            {
                // A server is found by object identity, and an exit by its original tag string.
                if (_servers.TryGetValue(outbound, out string? server))
                {
                    return server;
                }
                return _exitTags.TryGetValue(Json.Text(outbound["tag"]), out string? exit) ? exit : null;
            }

            /// <summary>
            /// Prefers an explicit burstObservatory over an observatory section. If neither exists,
            /// a leastLoad strategy on any imported balancer implies a burst observatory, and
            /// otherwise leastPing implies a plain one.
            /// </summary>
            private JsonObject? Observatory()
            {
                if (_config["burstObservatory"] is JsonObject burst)
                {
                    JsonObject? ping = burst["pingConfig"] as JsonObject;
                    return Observatory("burst", Json.Text(ping?["destination"]), Json.Text(ping?["interval"]), ping);
                }
                if (_config["observatory"] is JsonObject observatory)
                {
                    string probe = Json.Text(observatory["probeURL"]);
                    return Observatory(
                        "plain", probe.Length > 0 ? probe : Json.Text(observatory["probeUrl"]),
                        Json.Text(observatory["probeInterval"]), null);
                }
                // Every parsed balancer is checked here, including ones that no rule ever
                // targeted.
                List<string> strategies = new[] { _main?.Source }
                    .Concat(_balancers.Values.Select(b => b.Source))
                    .Select(source => Json.Text(source?["strategy"]?["type"]))
                    .ToList();
                if (strategies.Contains("leastLoad"))
                {
                    return Observatory("burst", "", "", null);
                }
                return strategies.Contains("leastPing") ? Observatory("plain", "", "", null) : null;
            }

            private JsonArray? ReadRules()
            {
                if (_config["routing"]?["rules"] is not JsonArray rules)
                {
                    return null;
                }
                // Tags of local socks, http and mixed inbounds. Only rules limited to these
                // inbounds, or not limited by inbound at all, are imported.
                HashSet<string> appInbounds = Objects(_config["inbounds"])
                    .Where(i => Json.Text(i["protocol"]) is "socks" or "http" or "mixed")
                    .Select(i => Json.Text(i["tag"]))
                    .ToHashSet();
                JsonArray result = new();
                foreach (JsonObject rule in rules.OfType<JsonObject>())
                {
                    if (rule["inboundTag"] is JsonNode inbound)
                    {
                        // An inboundTag that is not an array drops the rule. So does an array
                        // naming any other inbound. An empty array passes.
                        if (inbound is not JsonArray tags ||
                            tags.Any(t => !appInbounds.Contains(Json.Text(t))))
                        {
                            continue;
                        }
                    }
                    JsonObject item = new();
                    bool supported = true;
                    // Target keys are handled separately by Target. Any key that is neither a
                    // condition nor ruleTag or domainMatcher drops the whole rule.
                    foreach (KeyValuePair<string, JsonNode?> pair in rule)
                    {
                        if (pair.Key is "outboundTag" or "balancerTag" or "inboundTag" or "type")
                        {
                            continue;
                        }
                        if (pair.Key is "ruleTag" or "domainMatcher")
                        {
                            item[pair.Key] = pair.Value?.DeepClone();
                        }
                        else if (RuleConditions.Contains(pair.Key))
                        {
                            item[pair.Key] = pair.Value?.DeepClone();
                        }
                        else
                        {
                            supported = false;
                            break;
                        }
                    }
                    // Short-circuit order matters here. Target runs only for rules that survive
                    // the other checks, so exits and auto- balancers are created only for rules
                    // that are kept.
                    if (!supported || !DropGeo(item) || Target(rule) is not (var key, var value))
                    {
                        continue;
                    }
                    item[key] = value;
                    result.Add(item);
                    // A kept rule with no conditions matches all traffic, so any later rules could
                    // never apply and are not read.
                    if (item.All(pair => !RuleConditions.Contains(pair.Key)))
                    {
                        break;
                    }
                }
                return result.Count > 0 ? result : null;
            }

            /// <summary>
            /// Maps a rule's target to the imported tag set. Every server maps to "proxy", an
            /// unknown balancerTag also maps to "proxy", and freedom and blackhole outbounds map to
            /// direct and block. Null drops the rule.
            /// </summary>
            private (string Key, string Value)? Target(JsonObject rule)
            {
                string balancer = Json.Text(rule["balancerTag"]);
                string target = balancer.Length > 0 ? balancer : Json.Text(rule["outboundTag"]);
                if (target.Length == 0)
                {
                    return null;
                }
                if (_balancers.TryGetValue(target, out TemplateBalancer? imported))
                {
                    return BalancerTarget(imported);
                }
                if (balancer.Length > 0)
                {
                    return ("outboundTag", "proxy");
                }
                if (!_byTag.TryGetValue(target, out JsonObject? outbound))
                {
                    // An outboundTag that names no outbound is kept only for the names "direct"
                    // and "block".
                    return target is "direct" or "block" ? ("outboundTag", target) : null;
                }
                return Json.Text(outbound["protocol"]) switch
                {
                    "freedom" => ("outboundTag", "direct"),
                    "blackhole" => ("outboundTag", "block"),
                    "dns" or "loopback" => null,
                    _ => _servers.ContainsKey(outbound) ? ("outboundTag", "proxy") : ("outboundTag", Exit(target, outbound)),
                };
            }

            /// <summary>
            /// A rule that points at a secondary balancer goes to "proxy" unless that balancer adds
            /// outbounds beyond the servers. Mixing in only some of the servers also falls back to
            /// "proxy", because servers are reachable only as the whole "proxy" pool.
            /// </summary>
            private (string Key, string Value) BalancerTarget(TemplateBalancer balancer)
            {
                if (ReferenceEquals(balancer, _main))
                {
                    return ("outboundTag", "proxy");
                }
                if (balancer.Target.HasValue)
                {
                    return balancer.Target.Value;
                }
                int servers = balancer.Members.Count(_servers.ContainsKey);
                List<JsonObject> additional = balancer.Members.Where(m => !_servers.ContainsKey(m)).ToList();
                (string Key, string Value) target = ("outboundTag", "proxy");
                // The balancer either has no servers or covers all of them, and in both cases it
                // brings extra outbounds.
                if ((servers == 0 || servers == _servers.Count) && additional.Count > 0)
                {
                    JsonArray selector = new();
                    bool pool = false;
                    // Member order is kept, and the whole server pool takes a single "proxy" entry
                    // at the first server's position.
                    foreach (JsonObject member in balancer.Members)
                    {
                        if (!_servers.ContainsKey(member))
                        {
                            selector.Add(Exit(Json.Text(member["tag"]), member));
                        }
                        else if (!pool)
                        {
                            pool = true;
                            selector.Add("proxy");
                        }
                    }
                    // The check counts members, not selector entries. For example, a balancer
                    // whose only member is "backup" yields target outboundTag "exit-1-backup".
                    if (servers + additional.Count == 1)
                    {
                        // Единственный кандидат используется напрямую без дополнительного балансера.
                        target = ("outboundTag", Json.Text(selector[0]));
                    }
                    else
                    {
                        // Definition runs after the selector loop has created the exits, so its
                        // fallback can resolve to one of them.
                        JsonObject definition = Definition(balancer);
                        // Extra balancers are numbered from 2, giving auto-2, auto-3 and so on.
                        string tag = "auto-" + (_extraBalancers.Count + 2);
                        JsonObject extra = new() { ["tag"] = tag, ["selector"] = selector };
                        // Each node is removed from definition before it is added to extra,
                        // because a JsonNode can have only one parent.
                        foreach (KeyValuePair<string, JsonNode?> pair in definition.ToList())
                        {
                            definition.Remove(pair.Key);
                            extra[pair.Key] = pair.Value;
                        }
                        _extraBalancers.Add(extra);
                        target = ("balancerTag", tag);
                    }
                }
                balancer.Target = target;
                return target;
            }

            private string Exit(string tag, JsonObject outbound)
            {
                if (_exitTags.TryGetValue(tag, out string? existing))
                {
                    return existing;
                }
                // The count makes each name unique. For example, the first exit for tag
                // "backup.nl" becomes "exit-1-backupnl".
                string newTag = "exit-" + (_exitTags.Count + 1) + "-" + TagWord(tag);
                JsonObject clone = (JsonObject)outbound.DeepClone();
                clone["tag"] = newTag;
                // Exits get their own dependency copies, just as servers do.
                AttachDependencies(clone, 0);
                _exits.Add(clone);
                _exitTags[tag] = newTag;
                return newTag;
            }

            /// <summary>
            /// Points dialerProxy and proxySettings.tag at aux- copies of the outbounds they
            /// reference, editing the given clone in place.
            /// </summary>
            private void AttachDependencies(JsonObject outbound, int depth)
            {
                if (outbound["streamSettings"]?["sockopt"] is JsonObject sockopt)
                {
                    string through = Json.Text(sockopt["dialerProxy"]);
                    if (through != null && through.Length > 0)
                    {
                        sockopt["dialerProxy"] = Dependency(through, depth);
                    }
                }
                if (outbound["proxySettings"] is JsonObject proxySettings)
                {
                    string tag = Json.Text(proxySettings["tag"]);
                    if (tag != null && tag.Length > 0)
                    {
                        proxySettings["tag"] = Dependency(tag, depth);
                    }
                }
            }

            /// <summary>
            /// Копирует outbound, через который подключается сервер (dialerProxy или
            /// proxySettings.tag), в отдельную запись с новым тегом aux-.
            /// </summary>
            private string Dependency(string tag, int depth)
            {
                if (_auxTags.TryGetValue(tag, out string? existing))
                {
                    return existing;
                }
                // A missing source outbound fails the whole config through FormatException. So
                // does a chain deeper than four aux copies, which is when depth reaches 4.
                if (depth > 3 || !_byTag.TryGetValue(tag, out JsonObject? source))
                {
                    throw new FormatException("outbound «" + tag + "», через который подключается сервер, не найден");
                }
                string newTag = "aux-" + TagWord(tag);
                // Different tags can reduce to the same word. For example, "a.b" and "ab" become
                // "aux-ab" and "aux-ab-2".
                for (int suffix = 2; _auxTags.ContainsValue(newTag); suffix++)
                {
                    newTag = "aux-" + TagWord(tag) + "-" + suffix;
                }
                // The tag is registered before recursing, so a cycle such as A through B back to A
                // reuses the pending aux tag instead of looping.
                _auxTags[tag] = newTag;
                JsonObject clone = (JsonObject)source.DeepClone();
                clone["tag"] = newTag;
                AttachDependencies(clone, depth + 1);
                // The copy is added after its own dependencies, so deeper aux outbounds come
                // earlier in the list.
                _aux.Add(clone);
                return newTag;
            }

            /// <summary>
            /// Removes geo references and empty entries from each array-valued geo field. For
            /// example, domain ["geosite:cn", "example.com"] becomes ["example.com"]. Fields that
            /// are not arrays are left unchanged.
            /// </summary>
            private static bool DropGeo(JsonObject rule)
            {
                foreach (string field in GeoFields)
                {
                    if (rule[field] is not JsonArray values)
                    {
                        continue;
                    }
                    List<string> rest = values.Select(Json.Text).Where(v => v.Length > 0 && !IsGeo(v)).ToList();
                    if (rest.Count == 0)
                    {
                        return false; // условие целиком на geo-файлах: такое правило элемента не сработает
                    }
                    rule[field] = Json.Array(rest);
                }
                return true;
            }

            private static string TagWord(string tag)
            {
                // Keeps only ASCII letters, digits and underscores, up to 24 characters, and uses
                // "out" when nothing is left.
                string word = new(tag.Where(c => (c is >= 'a' and <= 'z') ||
                    (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9') || c == '_').Take(24).ToArray());
                return word.Length > 0 ? word : "out";
            }

            private static IEnumerable<JsonObject> Objects(JsonNode? node)
            {
                return node is JsonArray array ? array.OfType<JsonObject>() : Array.Empty<JsonObject>();
            }

            internal static JsonObject Observatory(string kind, string url, string interval, JsonObject? ping)
            {
                // Optional settings are added only when present. A URL is kept only if it is
                // absolute http or https, and sampling only if it is positive.
                JsonObject result = new() { ["kind"] = kind };
                if (SafeUrl(url) is string safe)
                {
                    result["url"] = safe;
                }
                if (interval.Length > 0)
                {
                    result["interval"] = interval;
                }
                if (ping != null)
                {
                    int sampling = Json.Int(ping["sampling"]);
                    if (sampling > 0)
                    {
                        result["sampling"] = sampling;
                    }
                    string timeout = Json.Text(ping["timeout"]);
                    if (timeout != null && timeout.Length > 0)
                    {
                        result["timeout"] = timeout;
                    }
                }
                return result;
            }

            internal static string? SafeUrl(string url)
            {
                // Returns the parsed URI's AbsoluteUri, which can differ in form from the input,
                // or null for other schemes or relative text.
                return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) &&
                    uri.Scheme is "https" or "http" ? uri.AbsoluteUri : null;
            }
        }
    }
}
