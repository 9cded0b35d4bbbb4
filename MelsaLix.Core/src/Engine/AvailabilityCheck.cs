/*
 * Checks whether servers respond by running every server-type outbound, together with the
 * outbounds it dials through, inside one Xray process and sending a test request through each.
 * Plan turns each server's sanitized outbounds into units and merges identical units, so each is
 * checked once. Config gives every unit its own authenticated loopback HTTP inbound and prefixes
 * its tags. CheckUnitsAsync starts Xray and probes every port in parallel. RunAsync then counts,
 * for each server, how many of its units answered. Ports, units and probe results share one index
 * order throughout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using MelsaLix.Core.Links;
using MelsaLix.Core.Models;
using MelsaLix.Core.Xray;

namespace MelsaLix.Core.Engine;

/// <summary>Сколько узлов ответило из запрошенных.</summary>
public sealed record Availability(int Working, int Total)
{
    /// <summary>Ответил хотя бы один.</summary>
    public bool IsAvailable => Working > 0;
}

/// <summary>
/// Готовность серверов к работе: готовит по конфигу на сервер, поднимает все разом в одном экземпляре Xray
/// и просит каждый открыть одну ссылку через свой входящий порт.
/// </summary>
public static class AvailabilityCheck
{
    /// <summary>
    /// Limit for a single HTTP attempt; ProbeAsync can make two attempts, so one port can take up
    /// to about twenty seconds.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Проверяет все серверы.
    /// </summary>
    /// <returns>Доступность по идентификатору сервера.</returns>
    public static async Task<IReadOnlyDictionary<string, Availability>> RunAsync(
        IReadOnlyList<ServerProfile> servers, CancellationToken ct)
    {
        XrayProcess.EnsureCoreFiles();
        var (units, serverUnits) = Plan(servers);
        // With no units at all, Xray is not started and every server gets zero working units.
        bool[] working = units.Count == 0 ? [] : await CheckUnitsAsync(units, ct).ConfigureAwait(false);
        // Total is at least 1, so a server with no units reports 0 of 1 and not 0 of 0. Example:
        // unit indexes [0, 2] with working [true, false, false] give Availability(1, 2).
        return serverUnits.ToDictionary(
            pair => pair.Key,
            pair => new Availability(pair.Value.Count(i => working[i]), Math.Max(1, pair.Value.Count)));
    }

    /// <summary>
    /// Собирает уникальные единицы проверки и относит каждый сервер к одной-трём из них.
    /// </summary>
    internal static (List<JsonArray> Units, Dictionary<string, List<int>> ServerUnits) Plan(IReadOnlyList<ServerProfile> servers)
    {
        List<JsonArray> units = [];
        Dictionary<string, int> indexes = [];
        Dictionary<string, List<int>> serverUnits = [];
        foreach (var server in servers)
        {
            List<int> own = [];
            // The server is registered before sanitizing, so a server whose config fails still
            // appears in the result, with an empty list.
            serverUnits[server.Id] = own;
            JsonArray outbounds;
            try
            {
                outbounds = OutboundSanitizer.Sanitize(server.OutboundsJson);
            }
            catch (CoreException)
            {
                continue; // в ядро такой конфиг уже не пройдёт, проверять нечего
            }

            // Проверяются только узлы-серверы.
            foreach (var node in outbounds.OfType<JsonObject>().Where(ServerEndpoints.IsServer).ToList())
            {
                var unit = Unit(node, outbounds);
                var json = unit.ToJsonString();
                // Units are merged by their serialized JSON text, so an identical node in two
                // servers is started and probed only once.
                if (!indexes.TryGetValue(json, out var index))
                {
                    index = units.Count;
                    indexes[json] = index;
                    units.Add(unit);
                }
                // Two identical nodes in one server add the same index twice, and both entries
                // count in Working and Total.
                own.Add(index);
            }
        }
        return (units, serverUnits);
    }

    /// <summary>Узел с зависимыми outbounds.</summary>
    private static JsonArray Unit(JsonObject member, JsonArray outbounds)
    {
        // ToDictionary throws if two outbounds produce the same tag text.
        var byTag = outbounds.OfType<JsonObject>().ToDictionary(o => Json.Text(o["tag"]));
        JsonArray unit = [];
        var server = (member.DeepClone() as JsonObject)!;
        // The unit's entry point is always tagged "server", which is the tag Config's routing rule
        // targets after prefixing.
        server["tag"] = "server";
        unit.Add(server);
        // Breadth-first walk over dialerProxy and proxySettings references, so chains of any depth
        // are pulled in. Dependencies keep their own tags, so the references still resolve.
        Queue<JsonObject> queue = new([server]);
        // Each tag is followed at most once, which ends reference cycles and avoids adding
        // duplicate copies.
        HashSet<string> taken = [];
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            foreach (string tag in new[] { Json.Text(node["streamSettings"]?["sockopt"]?["dialerProxy"]),
                Json.Text(node["proxySettings"]?["tag"]) })
            {
                // Referenced tags that match no outbound are skipped without error.
                if (tag.Length > 0 && taken.Add(tag) && byTag.TryGetValue(tag, out var dependency) &&
                    dependency.DeepClone() is JsonObject copy)
                {
                    unit.Add(copy);
                    queue.Enqueue(copy);
                }
            }
        }
        return unit;
    }

    /// <summary>
    /// Поднимает один экземпляр Xray и просит каждый из узлов открыть по ссылке. Узлы проверяются параллельно.
    /// </summary>
    private static async Task<bool[]> CheckUnitsAsync(List<JsonArray> units, CancellationToken ct)
    {
        // Fresh random credentials on each run mean the test inbounds only accept requests from
        // this call.
        var user = Secret();
        var password = Secret();
        var ports = FreePorts(units.Count);
        LogBuffer output = new(100);
        // Config takes the ports in the same order as the units, so port i leads to unit i.
        XrayProcess xray = XrayProcess.Start(Config(units, ports, user, password), output.Add);

        try
        {
            // If Xray has not started within 15 seconds, the last 40 lines of its output are
            // logged and the check fails with a CoreException.
            if (!await xray.WaitForStartAsync(TimeSpan.FromSeconds(15), ct).ConfigureAwait(false))
            {
                ErrorLog.Write("Проверка доступности: ядро не запустилось", null, output.Snapshot(40));
                throw new CoreException($"Ядро не запустилось для проверки: {output.LastError()}");
            }

            // Task.WhenAll keeps input order, so result i belongs to units[i].
            return await Task.WhenAll(ports.Select(port => ProbeAsync(port, user, password, ct))).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success, failure and cancellation, so the Xray process does not outlive the
            // check.
            await xray.StopAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Конфигурация проверки: каждой единице — свой входящий порт, своё правило маршрутизации и теги.
    /// Чтобы теги разных единиц не совпадали, к ним добавляется префикс единицы, в которой узел лежит.
    /// </summary>
    internal static string Config(List<JsonArray> units, int[] ports, string user, string password)
    {
        // The blackhole comes first, which makes it Xray's default outbound, so traffic that
        // matches no rule is dropped.
        JsonArray inbounds = [], outbounds = [new JsonObject { ["tag"] = "block", ["protocol"] = "blackhole" }], rules = [];
        for (int i = 0; i < units.Count; i++)
        {
            // Example: for unit 0, the tags "server" and "chain" become "u0-server" and
            // "u0-chain", and dialerProxy "chain" becomes "u0-chain". Units that share tag names
            // therefore stay apart.
            var prefix = $"u{i}-";
            inbounds.Add(new JsonObject
            {
                ["tag"] = $"{prefix}in",
                ["listen"] = "127.0.0.1",
                ["port"] = ports[i],
                ["protocol"] = "http",
                ["settings"] = new JsonObject { ["accounts"] = new JsonArray(new JsonObject { ["user"] = user, ["pass"] = password }) }
            });
            foreach (var outbound in units[i].OfType<JsonObject>())
            {
                var tagged = (outbound.DeepClone() as JsonObject)!;
                tagged["tag"] = prefix + Json.Text(tagged["tag"]);
                if (tagged["streamSettings"]?["sockopt"] is JsonObject sockopt)
                {
                    var proxy = Json.Text(sockopt["dialerProxy"]);
                    if (proxy is { Length: > 0 })
                        sockopt["dialerProxy"] = prefix + proxy;
                }
                if (tagged["proxySettings"] is JsonObject link)
                {
                    var proxy = Json.Text(link["tag"]);
                    if (proxy is { Length: > 0 })
                        link["tag"] = prefix + proxy;
                }
                outbounds.Add(tagged);
            }
            // Everything entering on this unit's inbound goes to its own "server" outbound.
            rules.Add(new JsonObject { ["type"] = "field", ["inboundTag"] = Json.Array(new[] { prefix + "in" }), ["outboundTag"] = prefix + "server" });
        }

        return new JsonObject
        {
            ["log"] = new JsonObject { ["loglevel"] = "warning", ["access"] = "none", ["dnsLog"] = false },
            ["inbounds"] = inbounds,
            ["outbounds"] = outbounds,
            ["routing"] = new JsonObject { ["domainStrategy"] = "AsIs", ["rules"] = rules }
        }.ToJsonString();
    }

    private static async Task<bool> ProbeAsync(int port, string user, string password, CancellationToken ct)
    {
        // Credentials go to the local inbound. Redirects are not followed, so a 3xx reply already
        // counts as an answer.
        HttpClientHandler handler = new()
        {
            Proxy = new WebProxy(new Uri($"http://127.0.0.1:{port}")) { Credentials = new NetworkCredential(user, password) },
            UseProxy = true,
            AllowAutoRedirect = false
        };
        using HttpClient http = new(handler) { Timeout = RequestTimeout };

        for (int attempt = 0; attempt < 2; attempt++)
        {
            // Время меряется только для самой попытки.
            Stopwatch clock = Stopwatch.StartNew();
            try
            {
                using HttpResponseMessage response = await http.GetAsync(
                    "https://www.gstatic.com/generate_204", HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                // Ответ 5xx — прокси не достучался до цели.
                return (int)response.StatusCode < 500;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
            {
                // Example: a reset after 1 second is retried once, while a 10-second timeout
                // returns false at once.
                if (clock.Elapsed > TimeSpan.FromSeconds(3))
                    return false; // долгий отказ — повтор только вдвое удлинил бы ожидание
            }
        }
        return false;
    }

    private static int[] FreePorts(int count)
    {
        List<TcpListener> listeners = [];
        try
        {
            for (int i = 0; i < count; i++)
            {
                // Port 0 lets the OS pick a free loopback port. Keeping every listener open until
                // all ports are read keeps the ports distinct.
                TcpListener listener = new(IPAddress.Loopback, 0);
                listener.Start();
                listeners.Add(listener);
            }
            return listeners.Select(l => ((IPEndPoint)l.LocalEndpoint).Port).ToArray();
        }
        finally
        {
            // Listeners are released so that Xray can bind those ports.
            foreach (var listener in listeners)
                listener.Stop();
        }
    }

    private static string Secret()
    {
        byte[] bytes = new byte[16];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            random.GetBytes(bytes);
        // 16 random bytes become 32 lowercase hex characters.
        return string.Concat(bytes.Select(b => b.ToString("x2")));
    }
}
