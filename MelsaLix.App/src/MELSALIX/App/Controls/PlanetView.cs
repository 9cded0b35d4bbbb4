using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaLix.App.Controls;

/// <summary>
/// The planet on the login page: <see cref="PlanetRenderer"/> frames drawn into a bitmap on each
/// WPF frame, tilting toward the pointer. It takes <see cref="Box"/> square in layout and its
/// halo spills <see cref="PlanetRenderer.Bleed"/> past each edge. The level of motion comes from
/// <see cref="MotionBudget"/>; it pauses while hidden.
/// </summary>
public sealed class PlanetView : FrameworkElement
{
    public static readonly DependencyProperty BoxProperty = DependencyProperty.Register(nameof(Box), typeof(double),
        typeof(PlanetView), new FrameworkPropertyMetadata(190.0, FrameworkPropertyMetadataOptions.AffectsMeasure, (d, _) => ((PlanetView)d).Reset()));

    /// <summary>Seconds between frames at the low level: 24 a second.</summary>
    private const double LowFrame = 1 / 24.0;

    private readonly Stopwatch _clock = new();
    private PlanetRenderer? _planet;
    private WriteableBitmap? _bitmap;
    private byte[] _buffer = Array.Empty<byte>();
    private double _last;
    private bool _animating;
    private bool _stillShown;
    private bool _frozen;
    private int _sampled;
    private long _spent;

    public PlanetView()
    {
        IsHitTestVisible = false;
        Loaded += (_, _) => Update();
        Unloaded += (_, _) => Animate(false);
        IsVisibleChanged += (_, _) => Update();
    }

    /// <summary>The globe's box in device-independent pixels.</summary>
    public double Box
    {
        get => (double)GetValue(BoxProperty);
        set => SetValue(BoxProperty, value);
    }

    public MotionLevel Level { get; private set; } = MotionBudget.Initial;

    public long FramesDrawn { get; private set; }

    /// <summary>Draws the frame at <paramref name="time"/> seconds, the tilt settled, and keeps it: the animation stops.</summary>
    public void ShowFrame(double time)
    {
        _frozen = true;
        Animate(false);
        Prepare();
        Draw(time, 100, 0, 0);
    }

    protected override Size MeasureOverride(Size availableSize) => new(Box, Box);

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_bitmap is not null && _planet is not null)
            drawingContext.DrawImage(_bitmap, new Rect(-PlanetRenderer.Bleed, -PlanetRenderer.Bleed, _planet.CssSize, _planet.CssSize));
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) => Reset();

    private void Reset()
    {
        _planet = null;
        _bitmap = null;
        _stillShown = false;
        InvalidateVisual();
        if (_frozen) ShowFrame(PlanetRenderer.StillTime);
        else Update();
    }

    private void Update()
    {
        if (!IsLoaded || !IsVisible || _frozen)
        {
            Animate(false);
            return;
        }
        Prepare();
        if (Level != MotionLevel.Still)
        {
            Animate(true);
            return;
        }
        Animate(false);
        if (!_stillShown) Draw(PlanetRenderer.StillTime, 100, 0, 0);
        _stillShown = true;
    }

    private void Prepare()
    {
        if (_planet is not null) return;
        var scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        // Looping: the globe turns into place and stays, the arcs and the ring repeat.
        _planet = new PlanetRenderer(Box, scale, loop: true);
        int side = _planet.PixelSize;
        _bitmap = new WriteableBitmap(side, side, 96 * scale, 96 * scale, PixelFormats.Pbgra32, null);
        _buffer = new byte[side * side * 4];
        InvalidateVisual();
    }

    private void Animate(bool on)
    {
        if (on == _animating) return;
        _animating = on;
        // The clock runs only while animating, so a hidden planet resumes where it stopped.
        if (on)
        {
            _clock.Start();
            CompositionTarget.Rendering += OnRendering;
        }
        else
        {
            _clock.Stop();
            CompositionTarget.Rendering -= OnRendering;
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (Level == MotionLevel.Low && now - _last < LowFrame) return;
        // The pointer one box away from the centre tilts the globe fully.
        var pointer = Mouse.GetPosition(this);
        var x = Math.Max(-1, Math.Min(1, (pointer.X - Box / 2) / Box));
        var y = Math.Max(-1, Math.Min(1, (pointer.Y - Box / 2) / Box));
        var started = Stopwatch.GetTimestamp();
        Draw(now, now - _last, x, y);
        _last = now;
        Budget(Stopwatch.GetTimestamp() - started);
    }

    private void Draw(double time, double step, double pointerX, double pointerY)
    {
        _planet!.Render(time, step, pointerX, pointerY);
        _planet.CopyChanged(_buffer, out var changed);
        if (changed.W > 0 && changed.H > 0)
            _bitmap!.WritePixels(new Int32Rect(changed.X, changed.Y, changed.W, changed.H), _buffer, changed.W * 4, 0);
        FramesDrawn++;
    }

    /// <summary>Measures the first frames once per run, unless a level is forced, and settles the level.</summary>
    private void Budget(long ticks)
    {
        if (MotionBudget.Forced is not null || MotionBudget.MeasuredFrame > 0) return;
        if (++_sampled <= MotionBudget.WarmUp) return;
        _spent += ticks;
        if (_sampled < MotionBudget.WarmUp + MotionBudget.Sampled) return;
        Level = MotionBudget.Record(_spent * 1000.0 / Stopwatch.Frequency / MotionBudget.Sampled);
        if (Level == MotionLevel.Still) Update();
    }
}
