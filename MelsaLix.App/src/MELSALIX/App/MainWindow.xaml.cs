/*
 * The main window hides to the tray instead of closing. It fades and scales Frame when it appears,
 * minimizes, hides or exits. Flags order these transitions: _readyToClose lets a close through
 * OnClosing, _exiting blocks hiding and reactivation, _hiding stops hide animations from
 * overlapping, and _hidden replays the entry animation when the window is shown again. The window
 * also mirrors the shell's StaysOnTop into Topmost.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelsaLix.App.Controls;
using MelsaLix.App.Services;
using MelsaLix.App.ViewModels;

namespace MelsaLix.App;

public partial class MainWindow : Window
{
	private const double CornerRadius = 22;
	private bool _readyToClose;
	private bool _exiting;
	private bool _hiding;
	private bool _closed;
	private bool _hidden;

	public MainWindow()
	{
		InitializeComponent();
		// The clip rounds Card's corners with a radius of 22 and is rebuilt on every resize so it
		// follows the new size.
		Card.SizeChanged += (_, e) => Card.Clip = new RectangleGeometry(new Rect(e.NewSize), CornerRadius, CornerRadius);
		Loaded += (_, _) => AnimateIn();
		StateChanged += (_, _) => { if (WindowState == WindowState.Normal) AnimateIn(); };
		Activated += (_, _) => (DataContext as ShellViewModel)?.OnWindowActivated();
		// The entry animation replays here only after HideToTray has hidden the window. The first
		// show is covered by Loaded.
		IsVisibleChanged += (_, e) => { if (e.NewValue is true && _hidden) { _hidden = false; AnimateIn(); } };
		// Moving the subscription means only the current shell drives Topmost.
		DataContextChanged += (_, e) =>
		{
			if (e.OldValue is ShellViewModel previous) previous.PropertyChanged -= OnShellChanged;
			if (e.NewValue is ShellViewModel shell) shell.PropertyChanged += OnShellChanged;
		};
	}

	public void BringToFront()
	{
		// Once exiting, tray or second-instance requests cannot bring back a closing window.
		if (_exiting) return;
		if (!IsVisible) Show();
		if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
		Activate();
		Focus();
	}

	public event EventHandler? HiddenToTray;

	private void OnShellChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		if (e.PropertyName != nameof(ShellViewModel.StaysOnTop) || sender is not ShellViewModel shell) return;
		Topmost = shell.StaysOnTop;
		// Turning StaysOnTop off also pushes the window behind the others.
		if (!shell.StaysOnTop) WindowsIntegration.SendToBack(this);
		else if (IsVisible) Activate(); // чтобы сразу не надо было кликать по окну ещё раз
	}

	private void OnSurfaceMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState != MouseButtonState.Pressed) return;
		try { DragMove(); } catch (InvalidOperationException) { } // уже перетаскивается
	}

	private void OnMinimize(object sender, RoutedEventArgs e)
	{
		if (!Motion.IsEnabled) { WindowState = WindowState.Minimized; return; }
		// The window fades to 0 and shrinks to 0.94 over 0.16 s, then minimizes. Restoring it
		// triggers AnimateIn through StateChanged.
		Animate(0, 0.94, TimeSpan.FromSeconds(0.16), CubicBezierEase.Standard, () => WindowState = WindowState.Minimized);
	}
	private void OnClose(object sender, RoutedEventArgs e) => HideToTray();

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		base.OnClosing(e);
		// Any close not started by CloseNow or ExitNow is cancelled and becomes a hide to the
		// tray.
		if (_readyToClose) return;

		e.Cancel = true;
		HideToTray();
	}

	/// <summary>
	/// The window is disabled and shell shutdown is awaited before it closes. Closing raises
	/// Closed, which ends the process in App.
	/// </summary>
	public async Task ExitAsync()
	{
		if (_exiting) return;
		_exiting = true;
		IsEnabled = false;
		if (DataContext is ShellViewModel shell) await shell.ShutdownAsync();
		if (IsVisible && Motion.IsEnabled && WindowState == WindowState.Normal)
			Animate(0, 0.96, TimeSpan.FromSeconds(0.18), CubicBezierEase.Standard, CloseNow);
		else CloseNow();
	}

	/// <summary>
	/// This only sets flags and does not close the window. During session end it lets the system's
	/// close pass through OnClosing.
	/// </summary>
	public void ExitNow() { _exiting = true; _readyToClose = true; }

	private void HideToTray()
	{
		if (_exiting || _hiding || !IsVisible) return;

		_hiding = true;
		void Hidden()
		{
			_hiding = false;
			// If an exit or close happened during the hide animation, the hide is abandoned.
			if (_exiting || _closed) return;

			_hidden = true;
			Hide();
			HiddenToTray?.Invoke(this, EventArgs.Empty);
		}

		if (Motion.IsEnabled && WindowState == WindowState.Normal)
			Animate(0, 0.96, TimeSpan.FromSeconds(0.18), CubicBezierEase.Standard, Hidden);
		else Hidden();
	}

	protected override void OnClosed(EventArgs e) { _closed = true; base.OnClosed(e); }
	private void CloseNow() { _readyToClose = true; Close(); }

	private void AnimateIn()
	{
		// Any running animation is cleared first, because an active animation would override the
		// local opacity value.
		if (!Motion.IsEnabled) { Frame.BeginAnimation(OpacityProperty, null); Frame.Opacity = 1; return; }
		Frame.Opacity = 0;
		Animate(1, 1, TimeSpan.FromSeconds(0.38), CubicBezierEase.Out, null, 0.96);
	}

	/// <summary>
	/// The fade and one scale animation drive opacity, ScaleX and ScaleY together, and done runs
	/// when the fade completes. For example, AnimateIn passes a fromScale of 0.96, so Frame grows
	/// from 0.96 to 1 while fading in.
	/// </summary>
	private void Animate(
		double opacity, double scale, TimeSpan duration, IEasingFunction ease, Action? done, double? fromScale = null)
	{
		var fade = new DoubleAnimation(opacity, duration) { EasingFunction = ease };
		if (done is not null) fade.Completed += (_, _) => done();
		var transform = (ScaleTransform)Frame.RenderTransform;
		var size = new DoubleAnimation(scale, duration) { EasingFunction = ease };
		if (fromScale is { } start) size.From = start;

		Frame.BeginAnimation(OpacityProperty, fade);
		transform.BeginAnimation(ScaleTransform.ScaleXProperty, size);
		transform.BeginAnimation(ScaleTransform.ScaleYProperty, size);
	}
}
