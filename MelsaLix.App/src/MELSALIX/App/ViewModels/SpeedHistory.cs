using System.Collections.Generic;
using System.Linq;

namespace MelsaLix.App.ViewModels;

/// <summary>
/// The last minute of tunnel speed, one sample a second, for the graph on the main screen.
/// Each push hands the graph fresh lists, so bindings see a new value.
/// </summary>
[System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
public sealed class SpeedHistory : ObservableObject
{
    /// <summary>Samples kept: a minute at one a second.</summary>
    public const int Capacity = 60;

    private readonly Queue<(double Down, double Up)> _samples = new();

    /// <summary>Download speeds in bytes a second, oldest first.</summary>
    public IReadOnlyList<double> Down => _samples.Select(s => s.Down).ToArray();

    /// <summary>Upload speeds in bytes a second, oldest first.</summary>
    public IReadOnlyList<double> Up => _samples.Select(s => s.Up).ToArray();

    /// <summary>The highest speed either way, the graph's top; never below 1 so it can divide.</summary>
    public double Peak => _samples.Count == 0 ? 1 : Math.Max(1, _samples.Max(s => Math.Max(s.Down, s.Up)));

    public bool IsEmpty => _samples.Count == 0;

    public void Push(double down, double up)
    {
        _samples.Enqueue((Math.Max(0, down), Math.Max(0, up)));
        while (_samples.Count > Capacity) _samples.Dequeue();
        Changed();
    }

    public void Clear()
    {
        if (_samples.Count == 0) return;
        _samples.Clear();
        Changed();
    }

    private void Changed() => OnPropertiesChanged(nameof(Down), nameof(Up), nameof(Peak), nameof(IsEmpty));
}
