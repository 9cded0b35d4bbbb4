/*
 * Checks a user-supplied Xray routing JSON and rebuilds an accepted copy key by key, throwing a
 * CoreException on any key, value or reference it does not recognize. Sanitize parses the text and
 * collects the tags of outbounds whose protocol is in OutboundSanitizer.ServerProtocols, splitting
 * them into proxy-prefixed servers and exit- tags. Rules, Balancer and Balancers receive these
 * sets so that targets can only name known outbounds. Extra balancers are checked before rules so
 * that rules can reference them by balancerTag. Strategy and Observatory normalize nested objects,
 * and Observatory fills in defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MelsaLix.Core.Xray;

/// <summary>
/// Единственная точка допуска расширенной маршрутизации. Любое нарушение
/// отклоняется.
/// </summary>
public static class RoutingSanitizer {
    /// <summary>
    /// The caps cover rule count, list entries summed over all rules, raw JSON length in characters
    /// (4 * 1024 * 1024 = 4,194,304) and the number of extra balancers.
    /// </summary>
    public const int MaxRules = 1000;
    public const int MaxEntries = 100000;
    public const int MaxJsonLength = 4 * 1024 * 1024;
    public const int MaxBalancers = 8;

    /// <summary>
    /// Accepts 1 to 6 digits plus a unit, so "500ms" and "1m" pass but "1.5s" fails.
    /// </summary>
    static readonly Regex Duration = new("^[0-9]{1,6}(ms|s|m|h)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// The value must start with a digit, so "443" and "80, 1000-2000" pass while "-80" fails.
    /// </summary>
    static readonly Regex Ports = new("^[0-9][0-9,\\- ]{0,200}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts auto-1 through auto-99; "auto-0" and "auto-05" fail.
    /// </summary>
    static readonly Regex ExtraBalancerTag = new("^auto-[1-9][0-9]?$", RegexOptions.CultureInvariant);
    public const string DefaultProbeUrl = "https://www.gstatic.com/generate_204";

    /// <summary>
    /// List fields must be arrays of strings, while port fields take a single value. Networks holds
    /// the allowed network values after spaces are removed.
    /// </summary>
    static readonly HashSet<string> ListFields = new() { "domain", "ip", "source", "sourceIP", "protocol" };
    static readonly HashSet<string> PortFields = new() { "port", "sourcePort", "localPort" };
    static readonly HashSet<string> Networks = new() { "tcp", "udp", "tcp,udp", "udp,tcp" };

    /// <summary>
    /// Returns null for null, empty or whitespace input, meaning no extended routing. Otherwise it
    /// returns a new object holding only keys that passed validation.
    /// </summary>
    public static JsonObject? Sanitize(string? routingJson, JsonArray outbounds) {
        if (string.IsNullOrWhiteSpace(routingJson)) return null;
        if (routingJson.Length > MaxJsonLength) throw Broken();
        JsonObject src;
        try {
            // A root that parses but is not an object, such as an array, is rejected the same way
            // as malformed JSON.
            src = JsonNode.Parse(routingJson) as JsonObject ?? throw Broken();
        } catch (JsonException) {
            throw Broken();
        }
        var all = outbounds.OfType<JsonObject>()
            .Where(o => OutboundSanitizer.ServerProtocols.Contains(Links.Json.Text(o["protocol"])))
            .Select(o => Links.Json.Text(o["tag"])).ToList();
        var exits = all.Where(t => t.StartsWith("exit-", StringComparison.Ordinal)).ToHashSet();
        // proxy — базовый сервер, proxy-1…: несколько серверов подписки.
        var servers = all.Where(t => t.StartsWith("proxy", StringComparison.Ordinal)).ToHashSet();
        // One unknown top-level key rejects the whole document rather than being dropped.
        if (src.Any(pair => pair.Key is not ("domainStrategy" or "domainMatcher" or "rules" or "balancer" or "balancers" or "observatory")))
            throw Broken();
        var result = new JsonObject();
        if (src["domainStrategy"] is { } strategy) {
            result["domainStrategy"] = Links.Json.Text(strategy) is "AsIs" or "IPIfNonMatch" or "IPOnDemand"
                ? Links.Json.Text(strategy) : throw Broken();
        }
        if (src["domainMatcher"] is { } matcher)
            result["domainMatcher"] = Links.Json.Text(matcher) is "hybrid" or "linear" ? Links.Json.Text(matcher) : throw Broken();
        // A balancers key that is present but not an array, or that has more than 8 entries, is
        // rejected. Its validated tags feed knownBalancers for the balancerTag check in Rules.
        var extraBalancers = src.ContainsKey("balancers")
            ? (src["balancers"] as JsonArray is { Count: <= MaxBalancers } balancerArray
                ? Balancers(balancerArray, servers, exits) : throw Broken())
            : null;
        var knownBalancers = (extraBalancers ?? new JsonArray()).Select(b => Links.Json.Text(b["tag"]!)).ToHashSet();
        if (src.ContainsKey("rules")) {
            result["rules"] = Rules(src["rules"] as JsonArray is { Count: <= MaxRules } rs ? rs : throw Broken(),
                exits, knownBalancers);
        }
        var observatory = src["observatory"];
        // A single balancer needs at least two proxy-prefixed server tags. Its nested observatory
        // is used only when the top-level one is missing or null.
        if (src.ContainsKey("balancer")) {
            var balancer = src["balancer"] as JsonObject ?? throw Broken();
            if (servers.Count < 2) throw Broken();
            observatory ??= balancer["observatory"];
            result["balancer"] = Balancer(balancer, servers, exits);
        }
        if (extraBalancers is not null) result["balancers"] = extraBalancers;
        // An observatory is accepted only alongside a balancer or a non-empty balancers array. A
        // key that is present but still null at this point fails the JsonObject test.
        if (observatory is not null || src.ContainsKey("observatory")) {
            if (observatory is not JsonObject obs
                || (result["balancer"] is null && (extraBalancers is null || extraBalancers.Count <= 0)))
                throw Broken();
            result["observatory"] = Observatory(obs);
        }
        return result;
    }

    /// <summary>
    /// Each rule is rebuilt from scratch. The transcribed counter runs across all rules, so
    /// MaxEntries limits the total of list items, not the count per rule.
    /// </summary>
    static JsonArray Rules(JsonArray rules, HashSet<string> exits, HashSet<string> balancers) {
        var transcribed = 0;
        var accepted = new JsonArray();
        foreach (JsonNode? r in rules) {
            if (r is not JsonObject src) throw Broken();
            var rule = new JsonObject();
            foreach (var pair in src) {
                var name = pair.Key;
                var value = pair.Value;
                var text = Links.Json.Text(value);
                // outboundTag allows only proxy, direct, block or an exit- tag, so a tag such as
                // proxy-1 is rejected here.
                if (name == "outboundTag" && (text is "proxy" or "direct" or "block" || exits.Contains(text)))
                    rule[name] = text;
                else if (name == "balancerTag" && balancers.Contains(text)) rule[name] = text;
                else if (name == "ruleTag" && value is JsonValue && text.Length <= 64
                    || name == "domainMatcher" && text is "hybrid" or "linear")
                    rule[name] = text;
                else if (name == "network" && Networks.Contains(text.Replace(" ", ""))) rule[name] = text.Replace(" ", "");
                else if (PortFields.Contains(name) && value is JsonValue && Ports.IsMatch(text)) rule[name] = value.DeepClone();
                else if (ListFields.Contains(name) && value is JsonArray tokens) {
                    var copy = new JsonArray();
                    foreach (JsonNode? token in tokens) {
                        var item = Links.Json.Text(token);
                        // Each token must be a non-empty scalar of at most 2048 characters for
                        // which IsGeo returns false. Only its text is copied.
                        if (token is not JsonValue || item.Length > 2048 || item.Length == 0
                            || Subscriptions.XrayJsonImporter.IsGeo(item)) throw Broken();
                        copy.Add(item);
                    }
                    transcribed += copy.Count;
                    rule[name] = copy;
                } else if (name == "attrs" && value is JsonObject attrs && attrs.All(a => a.Value is JsonValue))
                    rule[name] = attrs.DeepClone();
                else throw Broken();
            }
            // Ровно одна цель маршрутизации.
            if ((rule["outboundTag"] is null) == (rule["balancerTag"] is null)
                || transcribed > MaxEntries) throw Broken();
            accepted.Add(rule);
        }
        return accepted;
    }

    /// <summary>
    /// Only strategy and fallback are copied. The observatory key is skipped here because Sanitize
    /// reads it. The fallback may be any server or exit tag.
    /// </summary>
    static JsonObject Balancer(JsonObject balancer, HashSet<string> servers, HashSet<string> exits) {
        var result = new JsonObject();
        foreach (var pair in balancer) {
            var name = pair.Key;
            var value = pair.Value;
            if (name == "strategy" && value is JsonObject strategy) result["strategy"] = Strategy(strategy);
            else if (name == "fallback" && (servers.Contains(Links.Json.Text(value)) || exits.Contains(Links.Json.Text(value))))
                result["fallback"] = Links.Json.Text(value);
            else if (name == "observatory") { }
            else throw Broken();
        }
        return result;
    }

    /// <summary>
    /// Дополнительные группы: ровно tag/selector/strategy/fallback, selector
    /// только из proxy и exit-тегов, tag только auto-N и все теги уникальны.
    /// </summary>
    static JsonArray Balancers(JsonArray balancers, HashSet<string> servers, HashSet<string> exits) {
        var result = new JsonArray();
        var tags = new HashSet<string>();
        foreach (JsonNode? node in balancers) {
            if (node is not JsonObject source || source.Any(p => p.Key is not ("tag" or "selector" or "strategy" or "fallback"))
                || source["tag"] is not JsonValue || source["selector"] is not JsonArray { Count: > 0 } sel)
                throw Broken();
            var tag = Links.Json.Text(source["tag"]);
            // tags.Add returns false for a repeated tag, so duplicate group names are rejected.
            if (!ExtraBalancerTag.IsMatch(tag) || !tags.Add(tag)) throw Broken();
            var selector = new JsonArray();
            var seen = new HashSet<string>();
            foreach (JsonNode? one in sel) {
                var value = Links.Json.Text(one);
                // Selector entries are limited to "proxy" or exit tags with no repeats, while the
                // fallback below may also be a proxy-N server.
                if (one is not JsonValue || (value != "proxy" && !exits.Contains(value)) || !seen.Add(value)) throw Broken();
                selector.Add(value);
            }
            var balancer = new JsonObject { ["tag"] = tag, ["selector"] = selector };
            if (source.ContainsKey("strategy"))
                balancer["strategy"] = Strategy(source["strategy"] as JsonObject ?? throw Broken());
            if (source.ContainsKey("fallback")) {
                var fallback = Links.Json.Text(source["fallback"]);
                balancer["fallback"] = servers.Contains(fallback) || exits.Contains(fallback) ? fallback : throw Broken();
            }
            result.Add(balancer);
        }
        return result;
    }

    /// <summary>
    /// The type must be one of four names, and only type and settings keys are allowed, with
    /// settings absent or an object. The cloned copy is then passed to
    /// OutboundSanitizer.RemoveForbiddenFields.
    /// </summary>
    static JsonObject Strategy(JsonObject strategy) {
        var type = Links.Json.Text(strategy["type"]);
        var wellFormed = type is "random" or "roundRobin" or "leastPing" or "leastLoad"
            && strategy.All(p => p.Key is "type" or "settings") && strategy["settings"] is null or JsonObject;
        if (!wellFormed) throw Broken();
        var copy = (JsonObject)strategy.DeepClone();
        OutboundSanitizer.RemoveForbiddenFields(copy);
        return copy;
    }

    /// <summary>
    /// Missing fields read as empty text and are replaced with defaults: the probe URL, "1m", "5s"
    /// and a sampling of 2. A connectivity key is allowed but is not copied to the output.
    /// </summary>
    static JsonObject Observatory(JsonObject observatory) {
        var kind = Links.Json.Text(observatory["kind"]);
        var url = Links.Json.Text(observatory["url"]);
        var interval = Links.Json.Text(observatory["interval"]);
        var timeout = Links.Json.Text(observatory["timeout"]);
        var sampling = Links.Json.Int(observatory["sampling"]);
        var valid = kind is "burst" or "plain"
            && observatory.All(p => p.Key is "kind" or "url" or "connectivity" or "interval" or "timeout" or "sampling")
            && (url.Length <= 0 || IsWeb(url))
            && (interval.Length <= 0 || Duration.IsMatch(interval))
            && (timeout.Length <= 0 || Duration.IsMatch(timeout));
        // Sampling outside 0..20 is rejected, and 0 falls back to 2, so 5 stays 5.
        if (!valid || sampling is < 0 or > 20) throw Broken();
        return new JsonObject {
            ["kind"] = kind,
            ["url"] = url.Length > 0 ? url : DefaultProbeUrl,
            ["interval"] = interval.Length > 0 ? interval : "1m",
            ["sampling"] = sampling > 0 ? sampling : 2,
            ["timeout"] = timeout.Length > 0 ? timeout : "5s"
        };

    }

    /// <summary>
    /// Only absolute http or https URLs pass.
    /// </summary>
    static bool IsWeb(string url) => Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme is "https" or "http";

    /// <summary>
    /// Each call builds a new exception with one shared message for every violation, and the
    /// callers throw it.
    /// </summary>
    static CoreException Broken() => new("Некорректные правила маршрутизации сервера");
}
