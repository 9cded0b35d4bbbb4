using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using MelsaLix.Core;

namespace MelsaLix.App.Services;

/// <summary>What the window asks of Windows itself: the browser and the window order.</summary>
public static class WindowsIntegration
{
    private static readonly IntPtr Bottom = new(1);
    private const uint NoSize = 0x0001, NoMove = 0x0002, NoActivate = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Opens an http or https address in the default browser. True when the browser was started;
    /// an empty address, another scheme or a failed start gives false (the failure is logged).
    /// </summary>
    public static bool OpenUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var address) || address.Scheme is not ("http" or "https")) return false;
        try
        {
            Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            ErrorLog.Write("Не удалось открыть страницу в браузере: " + address.AbsoluteUri, ex);
            return false;
        }
    }

    /// <summary>Puts the window under all others without activating anything, so an opened page shows in front.</summary>
    public static void SendToBack(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != IntPtr.Zero) SetWindowPos(handle, Bottom, 0, 0, 0, 0, NoSize | NoMove | NoActivate);
    }
}
