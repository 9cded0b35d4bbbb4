using System.Net.NetworkInformation;

namespace MelsaLix.Core.Engine;

/// <summary>Замер трафика туннеля: скорость приёма и передачи в байтах в секунду и объём с начала замера.</summary>
public readonly record struct TrafficSample(double DownPerSecond, double UpPerSecond, long TotalDown, long TotalUp);

/// <summary>
/// Скорость и объём трафика туннеля по системным счётчикам байт его адаптера.
/// </summary>
public sealed class TrafficMeter
{
    /// <summary>
    /// The adapter found by name is kept even if a different name is passed later. Only Reset or a
    /// NetworkInformationException clears it.
    /// </summary>
    private NetworkInterface? _adapter;
    private long _startReceived;
    private long _startSent;
    private long _lastReceived;
    private long _lastSent;
    private DateTime _lastAt;

    public void Reset() => (_adapter, _lastAt) = (null, default);

    public TrafficSample? Read(string adapterName)
    {
        try
        {
            _adapter ??= NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Name.Equals(adapterName, StringComparison.OrdinalIgnoreCase));
            if (_adapter is null)
            {
                return null;
            }

            var stats = _adapter.GetIPv4Statistics();
            var received = stats.BytesReceived;
            var sent = stats.BytesSent;
            var now = DateTime.UtcNow;

            // Первый замер — точка отсчёта для объёма и скорости
            if (_lastAt == default)
            {
                _startReceived = _lastReceived = received;
                _startSent = _lastSent = sent;
                _lastAt = now;
                return new TrafficSample(0, 0, 0, 0);
            }

            // The 0.2 s floor damps rates from back-to-back reads. For example, 1000 bytes in 50
            // ms reads as 5000 B/s, not 20000.
            var seconds = Math.Max(0.2, (now - _lastAt).TotalSeconds);
            // Max(0, …) keeps rates and totals from going negative when the counters restart
            // lower.
            var sample = new TrafficSample(
                Math.Max(0, received - _lastReceived) / seconds,
                Math.Max(0, sent - _lastSent) / seconds,
                Math.Max(0, received - _startReceived),
                Math.Max(0, sent - _startSent));
            _lastReceived = received;
            _lastSent = sent;
            _lastAt = now;
            return sample;
        }
        catch (NetworkInformationException)
        {
            // The next Read then searches for the adapter by name again. A new adapter counts from
            // zero, so the baselines move down by what was counted and the totals carry on.
            _adapter = null;
            (_startReceived, _lastReceived) = (_startReceived - _lastReceived, 0);
            (_startSent, _lastSent) = (_startSent - _lastSent, 0);
            return null;
        }
    }
}
