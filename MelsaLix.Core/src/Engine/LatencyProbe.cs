using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using MelsaLix.Core.Models;

namespace MelsaLix.Core.Engine;

/// <summary>
/// Быстрый пинг сервера: ICMP в обход туннеля, а если ответа нет — время TCP-рукопожатия.
/// </summary>
public static class LatencyProbe
{
    /// <summary>
    /// Applies per echo. With two spins an unreachable host can hold the probe for about 2 × 1500 =
    /// 3000 ms.
    /// </summary>
    private const int EchoTimeoutMs = 1500;

    /// <summary>Время рукопожатия TCP до самого сервера.</summary>
    private const int HandshakeTimeoutMs = 2000;

    /// <remarks>
    /// Таблица <c>MIB_IPFORWARDTABLE</c> начинается со счётчика строк (4 байта), за ним идут строки
    /// <c>MIB_IPFORWARDROW</c> по 14 DWORD — 56 байт. Поля берём по смещениям.
    /// </remarks>
    private const int SizeofForwardRow = 56;
    /// <summary>
    /// Row i starts at 4 + i × 56. For example, row 2 starts at byte 116. Inside a row, destination
    /// is at 0 and mask is at 4.
    /// </summary>
    private const int OffsetForwardRows = 4;
    /// <summary>
    /// This is the fifth DWORD of the row, dwForwardIfIndex.
    /// </summary>
    private const int OffsetForwardIfIndex = 16;
    /// <summary>
    /// This is the tenth DWORD of the row, dwForwardMetric1.
    /// </summary>
    private const int OffsetForwardMetric = 36;

    // Две посылки, берётся лучшая из них
    private const int EchoSpins = 2;

    /// <summary>
    /// The payload is 32 zero bytes.
    /// </summary>
    private static readonly byte[] EchoData = new byte[32];

    /// <summary>Адрес отправителя и время его определения: кэш на 30 секунд.</summary>
    private static (IPAddress? Source, DateTime CheckedAt) _source;

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern IntPtr IcmpCreateFile();

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern bool IcmpCloseHandle(IntPtr handle);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint IcmpSendEcho2Ex(IntPtr icmpHandle, IntPtr eventHandle, IntPtr apcRoutine,
        IntPtr apcContext, uint sourceAddress, uint destinationAddress, byte[] requestData, ushort requestSize,
        IntPtr requestOptions, IntPtr replyBuffer, uint replySize, uint timeout);

    [DllImport("iphlpapi.dll")]
    private static extern int GetIpForwardTable(IntPtr table, ref int size, bool order);

    /// <param name="host">Адрес сервера из подписки.</param>
    /// <param name="port">
    /// Порт для рукопожатия, если ICMP не ответил; <c>0</c> и меньше — без рукопожатия.
    /// </param>
    /// <returns>Мс до отзыва; <c>null</c> — недоступен или не отозвался за таймаут.</returns>
    public static async Task<int?> PingAsync(string host, int port, CancellationToken ct = default)
    {
        var address = await ResolveAsync(host).ConfigureAwait(false);
        if (address is null)
        {
            return null;
        }

        // Для петлевого адреса отправителя не привязываем
        var source = IPAddress.IsLoopback(address) ? null : PhysicalSource();
        // Echo blocks for up to the timeout on each spin, so it runs on the pool. The token only
        // stops it from starting.
        var icmp = await Task.Run(() => Echo(address, source), ct).ConfigureAwait(false);
        if (icmp is not null || port <= 0)
        {
            return icmp;
        }

        return await HandshakeAsync(address, port, source, ct).ConfigureAwait(false);
    }

    /// <summary>IPv4-адрес сервера: литерал как есть, имя — через системный резолв с таймаутом.</summary>
    private static async Task<IPAddress?> ResolveAsync(string host)
    {
        if (IPAddress.TryParse(host, out var literal))
        {
            // IPv6 literals give null because Echo and ToUInt handle only IPv4.
            return literal.AddressFamily == AddressFamily.InterNetwork ? literal : null;
        }

        // Резолв может зависнуть надолго: ждём не больше трёх секунд, а исключение
        // брошенной задачи наблюдаем продолжением
        try
        {
            Task<IPAddress[]> lookup = Dns.GetHostAddressesAsync(host);
            if (await Task.WhenAny(lookup, Task.Delay(3000))
                    .ConfigureAwait(false) != lookup)
            {
                // Observing the abandoned lookup's exception keeps it from surfacing as an
                // unobserved task exception.
                lookup.ContinueWith(t => t.Exception, TaskScheduler.Default);
                return null;
            }
            return (await lookup.ConfigureAwait(false))
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        }
        catch (SocketException)
        {
            return null;
        }
    }

    /// <remarks>
    /// ICMP только через <c>IcmpSendEcho2Ex</c> с привязанным отправителем: обычный
    /// <c>IcmpSendEcho</c> выходит с подставленного адреса, и «обход туннеля» оказывается
    /// пингом туннеля.
    /// </remarks>
    private static int? Echo(IPAddress destination, IPAddress? source)
    {
        var handle = IcmpCreateFile();
        // Failure comes back as INVALID_HANDLE_VALUE (-1), so both values are checked.
        if (handle == IntPtr.Zero || handle == new IntPtr(-1))
        {
            return null;
        }

        // Буфер ответа: ICMP_ECHO_REPLY + данные, с запасом
        var replySize = 256 + EchoData.Length;
        var buffer = Marshal.AllocHGlobal(replySize);
        try
        {
            int? best = null;
            for (var spin = 0; spin < EchoSpins; spin++)
            {
                var replies = IcmpSendEcho2Ex(handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero,
                    source is null ? 0 : ToUInt(source), ToUInt(destination),
                    EchoData, (ushort)EchoData.Length, IntPtr.Zero, buffer, (uint)replySize, EchoTimeoutMs);

                // IcmpStatus > 0 — свой код Win32 (DEST_HOST_UNREACHABLE, TTL_EXPIRED...):
                // пакет ушёл, но до сервера не дошёл
                if (replies == 0 || Marshal.ReadInt32(buffer, 4) != 0)
                {
                    continue;
                }

                // RoundTripTime ниже разрешения системных часов приходит нулём
                var ms = Math.Max(1, Marshal.ReadInt32(buffer, 8));
                best = best is null ? ms : Math.Min(best.Value, ms);
            }
            return best;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
            IcmpCloseHandle(handle);
        }
    }

    /// <summary>
    /// Время TCP-рукопожатия с сервером — когда ICMP до него не дошёл или отфильтрован.
    /// </summary>
    private static async Task<int?> HandshakeAsync(IPAddress destination, int port, IPAddress? source,
                                                   CancellationToken ct)
    {
        using var client = source is null
            ? new TcpClient(AddressFamily.InterNetwork)
            : new TcpClient(new IPEndPoint(source, 0));
        // The clock starts before ConnectAsync, so socket setup is included in the time.
        var clock = Stopwatch.StartNew();

        // Подключение не ждём дольше таймаута; исключение брошенной задачи наблюдаем продолжением
        var connect = client.ConnectAsync(destination, port);
        // The token cancels only the delay. A cancelled delay wins WhenAny and returns null, the
        // same as a timeout.
        var first = await Task.WhenAny(connect, Task.Delay(HandshakeTimeoutMs, ct)).ConfigureAwait(false);
        if (first != connect)
        {
            _ = connect.ContinueWith(t => t.Exception, TaskScheduler.Default);
            return null;
        }
        try
        {
            await connect.ConfigureAwait(false);
        }
        catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
        {
            // Отказ в соединении — тоже ответ сервера: он доступен
        }
        catch (SocketException)
        {
            return null;
        }

        return Math.Max(1, (int)clock.ElapsedMilliseconds);
    }

    /// <summary>
    /// IPv4-адрес интерфейса маршрута по умолчанию; результат кэшируется на 30 секунд.
    /// </summary>
    private static IPAddress? PhysicalSource()
    {
        var cached = _source;
        // A null result is cached too, so a machine with no default route is not rechecked for 30
        // s.
        if (DateTime.UtcNow - cached.CheckedAt < TimeSpan.FromSeconds(30))
        {
            return cached.Source;
        }

        IPAddress? address = null;
        try
        {
            if (DefaultRouteInterface() is { } index)
            {
                address = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && Ipv4Index(n) == index)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Select(u => u.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            }
        }
        catch (NetworkInformationException)
        {
        }

        _source = (address, DateTime.UtcNow);
        return address;
    }

    private static int? Ipv4Index(NetworkInterface adapter)
    {
        try
        {
            return adapter.GetIPProperties().GetIPv4Properties()?.Index;
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }

    /// <summary>Индекс интерфейса маршрута по умолчанию (0.0.0.0/0) с наименьшей метрикой.</summary>
    /// <remarks>
    /// Размер буфера узнаём первым вызовом; строки читаем по смещениям (см. <see cref="SizeofForwardRow"/>).
    /// </remarks>
    private static int? DefaultRouteInterface()
    {
        var size = 0;
        // The first call with a zero size only reports the size it needs. If the table grows
        // before the second call, that call fails and null is returned.
        GetIpForwardTable(IntPtr.Zero, ref size, false);
        if (size <= 0)
        {
            return null;
        }

        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetIpForwardTable(buffer, ref size, false) != 0)
            {
                return null;
            }

            int? best = null;
            var metric = int.MaxValue;
            var rows = Marshal.ReadInt32(buffer);
            for (var i = 0; i < rows; i++)
            {
                var row = buffer + OffsetForwardRows + i * SizeofForwardRow;
                // Destination 0 with mask 0 marks a default route.
                if (Marshal.ReadInt32(row) != 0 || Marshal.ReadInt32(row, 4) != 0)
                {
                    continue;
                }
                var score = Marshal.ReadInt32(row, OffsetForwardMetric);
                // Strict less-than means that on equal metrics the first row wins.
                if (score < metric)
                {
                    metric = score;
                    best = Marshal.ReadInt32(row, OffsetForwardIfIndex);
                }
            }
            return best;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Адрес IPv4 как в памяти <c>IPAddr</c>: первый октет в младшем байте. <c>BitConverter</c> на x86/x64 в этом же порядке.</summary>
    private static uint ToUInt(IPAddress address) => BitConverter.ToUInt32(address.GetAddressBytes(), 0);
}
