using System.Windows;
using System.Windows.Media;

namespace MelsaLix.App.Controls;

/// <summary>How much the planet on the login page moves.</summary>
public enum MotionLevel
{
    /// <summary>One still frame, drawn once.</summary>
    Still,
    /// <summary>Animated at a lower frame rate.</summary>
    Low,
    /// <summary>Animated on every frame WPF renders.</summary>
    Full,
}

/// <summary>Whether the window animates at all: fades, scaling and the planet.</summary>
public static class Motion
{
    /// <summary>
    /// A forced level decides (Still means no motion); otherwise Windows' own "animate windows"
    /// setting and hardware rendering must both be on.
    /// </summary>
    public static bool IsEnabled => MotionBudget.Forced is { } forced
        ? forced != MotionLevel.Still
        : SystemParameters.ClientAreaAnimation && RenderCapability.Tier >> 16 > 0;
}

/// <summary>
/// What this machine can afford: the planet's frame cost is measured once, on its first frames,
/// and sets the level for the rest of the run.
/// </summary>
public static class MotionBudget
{
    /// <summary>Frames drawn before measuring, so start-up costs do not count.</summary>
    internal const int WarmUp = 10;
    /// <summary>Frames measured.</summary>
    internal const int Sampled = 30;

    /// <summary>A level set from outside (the developer switches); it replaces the measurement.</summary>
    public static MotionLevel? Forced { get; set; }

    /// <summary>Milliseconds one planet frame took on average; 0 until measured.</summary>
    public static double MeasuredFrame { get; private set; }

    /// <summary>The level to start with: forced, else still without motion, else full until measured.</summary>
    public static MotionLevel Initial => Forced ?? (!Motion.IsEnabled ? MotionLevel.Still
        : MeasuredFrame > 0 ? For(MeasuredFrame) : MotionLevel.Full);

    /// <summary>Up to 4 ms a frame animates fully, up to 10 ms at a lower rate, dearer frames stay still.</summary>
    internal static MotionLevel For(double frameMs) =>
        frameMs <= 4 ? MotionLevel.Full : frameMs <= 10 ? MotionLevel.Low : MotionLevel.Still;

    internal static MotionLevel Record(double frameMs)
    {
        MeasuredFrame = frameMs;
        return For(frameMs);
    }
}
