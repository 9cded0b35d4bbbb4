using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelsaLix.App.Services;

/// <summary>
/// The program's icon, drawn in code: a blue planet with a light ring across it. The tray takes
/// it at the size Windows wants; <c>--render-icons</c> writes it out at every size for the build.
/// </summary>
public static class AppIcons
{
    private static readonly int[] Sizes = { 16, 20, 24, 32, 40, 48, 64, 128, 256 };
    private static System.Drawing.Icon? _tray;

    /// <summary>The tray icon at the small-icon size of this screen's DPI.</summary>
    public static System.Drawing.Icon Tray => _tray ??= IconOf(System.Windows.Forms.SystemInformation.SmallIconSize.Width);

    /// <summary>Writes MELSALIX-{size}.png for each size and MELSALIX.ico holding them all.</summary>
    public static void RenderAll(string folder)
    {
        Directory.CreateDirectory(folder);
        var images = Sizes.Select(size => (Size: size, Png: Png(size))).ToList();
        foreach (var (size, png) in images)
            File.WriteAllBytes(Path.Combine(folder, $"MELSALIX-{size}.png"), png);
        File.WriteAllBytes(Path.Combine(folder, "MELSALIX.ico"), Ico(images));
    }

    private static System.Drawing.Icon IconOf(int size)
    {
        using var stream = new MemoryStream(Png(size));
        using var bitmap = new System.Drawing.Bitmap(stream);
        // The handle lives as long as the program: the tray holds this icon to the end.
        return System.Drawing.Icon.FromHandle(bitmap.GetHicon());
    }

    private static byte[] Png(int size)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen()) Draw(context, size);
        var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The ring's far half goes behind the globe, its near half (the lower one) in front.</summary>
    private static void Draw(DrawingContext context, double size)
    {
        var centre = new Point(size / 2, size / 2);
        double radius = size * 0.33;
        var globe = new RadialGradientBrush(Color.FromRgb(0x8F, 0xC0, 0xFF), Color.FromRgb(0x1E, 0x4C, 0xD6))
        {
            GradientOrigin = new Point(0.32, 0.3), Center = new Point(0.4, 0.38), RadiusX = 0.75, RadiusY = 0.75,
        };
        var ring = new Pen(new SolidColorBrush(Color.FromRgb(0xE6, 0xF0, 0xFF)), Math.Max(1, size * 0.07));

        context.PushTransform(new RotateTransform(-22, centre.X, centre.Y));
        context.DrawEllipse(null, ring, centre, radius * 1.45, radius * 0.42);
        context.DrawEllipse(globe, null, centre, radius, radius);
        context.PushClip(new RectangleGeometry(new Rect(0, centre.Y, size, size)));
        context.DrawEllipse(null, ring, centre, radius * 1.45, radius * 0.42);
        context.Pop();
        context.Pop();
    }

    /// <summary>An .ico file of PNG images (Windows Vista and later read these).</summary>
    private static byte[] Ico(IReadOnlyList<(int Size, byte[] Png)> images)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)images.Count);
        int offset = 6 + 16 * images.Count;
        foreach (var (size, png) in images)
        {
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((byte)(size >= 256 ? 0 : size));
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(png.Length);
            writer.Write(offset);
            offset += png.Length;
        }
        foreach (var (_, png) in images) writer.Write(png);
        writer.Flush();
        return stream.ToArray();
    }
}
