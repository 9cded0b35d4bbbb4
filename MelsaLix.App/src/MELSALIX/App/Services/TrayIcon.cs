using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using MelsaLix.App.ViewModels;
using MelsaLix.App.Views;
using Forms = System.Windows.Forms;

namespace MelsaLix.App.Services;

/// <summary>
/// The icon in the notification area. Its tooltip tells the state, a click opens the window, a
/// right click opens the menu beside the cursor, and a dropped connection or a shell notice
/// comes as a notice while the window is not in sight.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly TrayMenuViewModel _menu;
    private readonly Func<bool> _windowShown;
    private readonly Forms.NotifyIcon _icon;
    private Window? _popup;
    private bool _disposed;

    public TrayIcon(TrayMenuViewModel menu, Func<bool> windowShown)
    {
        _menu = menu;
        _windowShown = windowShown;
        _icon = new Forms.NotifyIcon { Icon = AppIcons.Tray, Text = menu.ToolTip, Visible = true };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) Open();
            else if (e.Button == Forms.MouseButtons.Right) ToggleMenu();
        };
        _icon.BalloonTipClicked += (_, _) => Open();
        menu.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(TrayMenuViewModel.ToolTip) && !_disposed) _icon.Text = menu.ToolTip;
        };
        // Открытое окно покажет беду само.
        menu.Failed += (title, text) => { if (!_windowShown()) Notify(title, text); };
    }

    /// <summary>A notice from the icon; a click on it opens the window.</summary>
    public void Notify(string title, string text)
    {
        if (!_disposed) _icon.ShowBalloonTip(5000, title, text, Forms.ToolTipIcon.None);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Hidden first, so the icon does not linger in the tray until the mouse passes over it.
        _icon.Visible = false;
        _icon.Dispose();
        _popup?.Close();
    }

    private void Open()
    {
        _popup?.Hide();
        if (_menu.OpenCommand.CanExecute(null)) _menu.OpenCommand.Execute(null);
    }

    /// <summary>The menu opens with its corner at the cursor, kept inside the screen's work area; a second right click closes it.</summary>
    private void ToggleMenu()
    {
        if (_popup is { IsVisible: true })
        {
            _popup.Hide();
            return;
        }
        _popup ??= CreatePopup();
        var cursor = Forms.Control.MousePosition;
        var area = Forms.Screen.FromPoint(cursor).WorkingArea;
        // Shown off screen first: its size in pixels is known only once it is laid out.
        _popup.Left = _popup.Top = -32000;
        _popup.Show();
        var toDevice = PresentationSource.FromVisual(_popup)!.CompositionTarget.TransformToDevice;
        double width = _popup.ActualWidth * toDevice.M11, height = _popup.ActualHeight * toDevice.M22;
        _popup.Left = Math.Max(area.Left, Math.Min(cursor.X - width, area.Right - width)) / toDevice.M11;
        _popup.Top = Math.Max(area.Top, Math.Min(cursor.Y - height, area.Bottom - height)) / toDevice.M22;
        _popup.Activate();
    }

    private Window CreatePopup()
    {
        var popup = new Window
        {
            Content = new TrayMenuView { DataContext = _menu },
            SizeToContent = SizeToContent.WidthAndHeight, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true, Background = Brushes.Transparent, ShowInTaskbar = false, Topmost = true,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // Like a menu: a click elsewhere or on any of its buttons closes it.
        popup.Deactivated += (_, _) => popup.Hide();
        popup.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) => popup.Hide()));
        return popup;
    }
}
