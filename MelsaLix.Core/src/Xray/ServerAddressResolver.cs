using MelsaLix.Core.Links;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace MelsaLix.Core.Xray;

/// <summary>
/// Заранее находит адреса серверов, чьи домены записаны в профиле, и подставляет IP в план ядра.
/// Каждый результат попадает в журнал.
/// </summary>
public static class ServerAddressResolver
{
    /// <summary>
    /// Outbounds with any other protocol are never rewritten, even when their settings hold an
    /// address.
    /// </summary>
    static readonly HashSet<string> ServerProtocols = ["vless", "vmess", "trojan", "shadowsocks", "hysteria", "socks", "http"];
    static readonly TimeSpan LookupTimeout = TimeSpan.FromSeconds(10);

    /// <summary>Уникальные домены серверов в порядке плана.</summary>
    public static IReadOnlyList<string> DomainsToResolve(JsonArray outbounds) =>
        outbounds.OfType<JsonObject>().SelectMany(Targets).Select(o => o["address"].Text()).Where(IsDomain)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>Ищет каждый домен по разу, заранее, и подставляет найденные адреса в план.</summary>
    public static async Task<IReadOnlyList<string>> ResolveAsync(JsonArray outbounds, Action<string> log, CancellationToken ct)
    {
        // Case-insensitive, so "Example.com" and "example.com" share one lookup, and Apply matches
        // either spelling.
        var resolved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var failed = new List<string>();
        var domains = DomainsToResolve(outbounds);
        // Пакетом: каждый ждёт сам только свой, секунды складываются уже не друг с другом.
        var ips = await Task.WhenAll(domains.Select(d => LookupAsync(d, ct))).ConfigureAwait(false);
        for (var i = 0; i < domains.Count; i++)
        {
            // Task.WhenAll keeps input order, so ips[i] belongs to domains[i].
            if (ips[i] is { } ip) { resolved[domains[i]] = ip; log($"Адрес сервера {domains[i]} → {ip}"); }
            else { failed.Add(domains[i]); log($"Не удалось заранее найти адрес {domains[i]}: ядро будет искать его само, соединения могут открываться медленнее"); }
        }
        Apply(outbounds, resolved);
        // Failed domains stay as names in the plan.
        return failed;
    }

    public static void Apply(JsonArray outbounds, IReadOnlyDictionary<string, string> resolved)
    {
        foreach (var outbound in outbounds.OfType<JsonObject>())
            foreach (var target in Targets(outbound))
            {
                var address = target["address"].Text();
                if (IsDomain(address) && resolved.TryGetValue(address, out var ip))
                {
                    // With several servers in one outbound, only the first resolved domain is
                    // pinned, because SetIfEmpty keeps a value once set.
                    PinNames(outbound, address);
                    target["address"] = ip;
                }
            }
    }

    /// <summary>Записи с адресом сервера в настройках исходящего: сами настройки и элементы vnext/servers.</summary>
    private static IEnumerable<JsonObject> Targets(JsonObject outbound)
    {
        if (!ServerProtocols.Contains(outbound["protocol"].Text())) yield break;
        if (outbound["settings"] is not JsonObject settings) yield break;
        if (settings["address"] is not null) yield return settings;
        foreach (var key in new[] { "vnext", "servers" })
            if (settings[key] is JsonArray list)
                foreach (var server in list.OfType<JsonObject>().Where(s => s["address"] is not null))
                    yield return server;
    }

    /// <summary>Сохраняет доменное имя сервера в настройках защиты или транспорта, чтобы после замены адреса
    /// на IP сервер по-прежнему получал своё имя.</summary>
    private static void PinNames(JsonObject outbound, string domain)
    {
        if (outbound["streamSettings"] is not JsonObject stream) return;
        // Поле, куда ставится имя сервера свойством, и группа его параметров, к которой имя относится.
        (string settings, string field) = stream["security"].Text() switch
        {
            "tls" => ("tlsSettings", "serverName"),
            "reality" => ("realitySettings", "serverName"),
            // Без TLS имя сервера задаётся в настройках транспорта.
            _ => stream["network"].Text() switch
            {
                "ws" or "websocket" => ("wsSettings", "host"),
                "httpupgrade" => ("httpupgradeSettings", "host"),
                "splithttp" or "xhttp" => (stream["splithttpSettings"] is not null ? "splithttpSettings" : "xhttpSettings", "host"),
                "grpc" or "gun" => ("grpcSettings", "authority"),
                _ => ("", ""),
            },
        };
        // An unknown network without TLS pins nothing, but the address is still replaced by the
        // IP.
        if (settings.Length == 0) return;
        // A missing group, or one that is not an object, is replaced by a new empty object.
        if (stream[settings] is not JsonObject target) stream[settings] = target = new JsonObject();
        // Задаёт только пустое: указанное в профиле остаётся как есть.
        SetIfEmpty(target, field, domain);
    }

    private static void SetIfEmpty(JsonObject obj, string key, string value)
    {
        if (obj[key].Text().Length == 0) obj[key] = value;
    }

    /// <summary>
    /// IPv4 and IPv6 literals and empty addresses are never looked up.
    /// </summary>
    private static bool IsDomain(string address) => address.Length > 0 && !IPAddress.TryParse(address, out _);

    /// <summary>Ищет адрес системным резолвером с ограничением по времени; предпочитает IPv4, иначе берёт IPv6.</summary>
    private static async Task<string?> LookupAsync(string domain, CancellationToken ct)
    {
        try
        {
            // Сам поиск не отменяется: по истечении времени его исход просто не ждём, а ошибку забираем,
            // чтобы она не осталась ненаблюдаемой.
            var lookup = Dns.GetHostAddressesAsync(domain);
            // Cancelling ct ends the delay early, so WhenAny returns it and the next check throws;
            // a plain timeout returns null.
            if (await Task.WhenAny(lookup, Task.Delay(LookupTimeout, ct)).ConfigureAwait(false) != lookup)
            {
                _ = lookup.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                ct.ThrowIfCancellationRequested();
                return null;
            }
            // The lookup has already finished; awaiting it only rethrows its failure, and only
            // SocketException becomes null.
            var addresses = await lookup.ConfigureAwait(false);
            return (addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork)
                    ?? addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6))?.ToString();
        }
        catch (SocketException) { return null; }
    }
}
