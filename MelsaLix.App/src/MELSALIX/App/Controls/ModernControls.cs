/*
 * Renders emoji sequences as coloured vector art by reading a bundled colour font's OpenType
 * tables byte by byte, and hands that art to WPF through an attached TextBlock property and value
 * converters. ColorEmoji loads the font at most once, shapes a sequence into a single glyph,
 * stacks that glyph's colour layers into a frozen DrawingGroup, and caches the result per
 * sequence, misses included. EmojiText splits text into plain and emoji pieces and inlines an
 * Image sized from the TextBlock's font size for each emoji that has art. The file also holds a
 * cubic-bezier easing function, an inverted bool-to-visibility converter, and an attached
 * PasswordBox helper that keeps an emptiness flag for a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelsaLix.App.Services;

namespace MelsaLix.App.Controls;

// Emoji renderer: draws glyphs from the bundled Twemoji font as coloured art.
// Each glyph's colour layers (COLR) are filled with their colours from the
// font's palette (CPAL). Sequences are first shaped with the font's ligatures
// (skin tones, ZWJ sequences), and the result is composed into a frozen WPF
// DrawingImage. Glyphs the font lacks return null, so the caller draws plain
// text for those.
public static class ColorEmoji
{
    /// <summary>
    /// Lazy caches whatever Load returns, including null, so a font that failed to load is never
    /// retried and Image then yields null for every sequence.
    /// </summary>
    private static readonly Lazy<EmojiFont> Font = new(EmojiFont.Load);
    /// <summary>
    /// Holds null results as well as images, so a sequence with no colour art is shaped only once.
    /// </summary>
    private static readonly Dictionary<string, DrawingImage> Images = new();

    /// <summary>
    /// One frozen instance is returned to every caller of the same sequence; freezing makes it
    /// unchangeable and lets WPF share it.
    /// </summary>
    public static DrawingImage Image(string sequence)
    {
        if (Images.TryGetValue(sequence, out var cached)) return cached;
        var image = Font.Value?.Draw(sequence) is { } drawing
            ? new DrawingImage(drawing)
            : null;
        image?.Freeze();
        Images[sequence] = image;
        return image;
    }

    // A square brush cut from the centre of an emoji's colour layers (without
    // the sizing rectangle), e.g. to fill a shape with a flag's field.
    public static Brush FlagFill(string sequence)
    {
        // Child 0 is the transparent sizing rectangle, so at least two children means at least one
        // colour layer to cut from.
        if (Image(sequence)?.Drawing is not DrawingGroup group || group.Children.Count < 2) return null;
        var bounds = Rect.Empty;
        // Starting at 1 skips the sizing rectangle, so the bounds cover only the painted art.
        for (var i = 1; i < group.Children.Count; i++) bounds.Union(group.Children[i].Bounds);
        var side = Math.Min(bounds.Width, bounds.Height);
        // The viewbox is the largest centred square; e.g. bounds 60 wide and 40 high give side 40
        // and a viewbox starting 10 units right of the bounds' left edge.
        var brush = new DrawingBrush(group) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new(bounds.X + (bounds.Width - side) / 2, bounds.Y + (bounds.Height - side) / 2, side, side), Stretch = Stretch.Fill };
        brush.Freeze();
        return brush;
    }

    private sealed class EmojiFont
    {
        private readonly GlyphTypeface _typeface;
        /// <summary>
        /// Maps a Unicode code point to a glyph id, as used by Shape.
        /// </summary>
        private readonly IDictionary<int, ushort> _cmap;
        /// <summary>
        /// Keyed by a ligature's first glyph; each entry lists the glyphs that must follow it and
        /// the glyph that replaces the whole run.
        /// </summary>
        private readonly Dictionary<ushort, List<(ushort[] Input, ushort Output)>> _ligatures;
        // base glyph -> (first layer, count)
        private readonly Dictionary<ushort, (int Start, int Count)> _bases;
        /// <summary>
        /// Indexed by the Start and Count held in _bases; Colour is an index into _palette.
        /// </summary>
        private readonly (ushort Glyph, ushort Colour)[] _layers;
        private readonly Color[] _palette;
        /// <summary>
        /// Ascent as a fraction of the em, used to place the 64-unit sizing box above the baseline.
        /// </summary>
        private readonly double _ascent;

        private EmojiFont(GlyphTypeface typeface, byte[] data)
        {
            _typeface = typeface;
            _cmap = typeface.CharacterToGlyphMap;
            // Every later parser takes its table offset from this directory; a missing table
            // throws KeyNotFoundException, which Load catches.
            var tables = Tables(data);
            // sTypoAscender (signed, hence the short cast) divided by unitsPerEm; e.g. 1638 / 2048
            // ≈ 0.8, putting the box from y = -51.2 down to 12.8.
            _ascent = (short)U16(data, tables["OS/2"] + 68) / (double)U16(data, tables["head"] + 18);
            _ligatures = Ligatures(data, tables["GSUB"]);
            (_bases, _layers) = Layers(data, tables["COLR"]);
            _palette = Palette(data, tables["CPAL"]);
        }

        /// <summary>
        /// Returns null when reading or parsing throws one of the listed exception types; any other
        /// exception propagates to the first Font.Value access.
        /// </summary>
        public static EmojiFont Load()
        {
            try
            {
                var typeface = new GlyphTypeface(new Uri("pack://application:,,,/MELSALIX;component/Assets/TwemojiMozilla.ttf"));
                // The whole font is copied into a byte array so that the parsers can index any
                // table by absolute offset.
                using var stream = typeface.GetFontStream();
                using var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return new EmojiFont(typeface, buffer.ToArray());
            }
            catch (Exception e) when (e is IOException or FormatException or ArgumentException
                or KeyNotFoundException or IndexOutOfRangeException or NotSupportedException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        public Drawing Draw(string sequence)
        {
            // If the exact sequence doesn't map and collapse to one glyph, it is retried with
            // every U+FE0F variation selector removed.
            var glyph = Shape(sequence) ?? Shape(sequence.Replace("\uFE0F", ""));
            // A glyph with no COLR base record has no colour art, so null is returned and the
            // caller falls back to text.
            if (glyph is not { } id || !_bases.TryGetValue(id, out var layers)) return null;

            var group = new DrawingGroup();
            //a transparent rectangle fixes the group's bounds at the real emoji size
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new(0, -_ascent * 64, 64, 64))));
            // Layers are added in record order, so each later layer paints over the earlier ones.
            for (var i = layers.Start; i < layers.Start + layers.Count; i++)
            {
                var (layerGlyph, colour) = _layers[i];
                //outline at 64 units per em, matching the rectangle above
                var geometry = _typeface.GetGlyphOutline(layerGlyph, 64, 64);
                // A palette index past the end of the palette, such as COLR's 0xFFFF text-colour
                // index, is drawn white.
                var brush = new SolidColorBrush(colour < _palette.Length ? _palette[colour] : Colors.White);
                brush.Freeze();
                group.Children.Add(new GeometryDrawing(brush, null, geometry));
            }
            group.Freeze();
            return group;
        }

        // Greedy GSUB ligature shaping: cmap glyphs in sequence, longest first.
        private ushort? Shape(string sequence)
        {
            var glyphs = new List<ushort>();
            // Each code point is mapped separately, with a surrogate pair counting as one; a
            // single unmapped code point fails the whole sequence.
            for (var i = 0; i < sequence.Length;)
            {
                if (!_cmap.TryGetValue(char.ConvertToUtf32(sequence, i), out var glyph)) return null;
                glyphs.Add(glyph);
                i += char.IsSurrogatePair(sequence, i) ? 2 : 1;
            }
            // After a ligature is applied, i moves on, so the new glyph is not matched again as
            // the start of another ligature.
            for (var i = 0; i < glyphs.Count; i++)
            {
                if (!_ligatures.TryGetValue(glyphs[i], out var options)) continue;
                // The bounds check ensures every required following glyph exists; e.g. for [A, B,
                // C] with ligatures A+[B]→X and A+[B, C]→Y, both match, Y wins by length, and the
                // list becomes [Y].
                var match = options
                    .Where(l => i + l.Input.Length < glyphs.Count && l.Input.Select((g, k) => glyphs[i + 1 + k] == g).All(m => m))
                    .OrderByDescending(l => l.Input.Length).FirstOrDefault();
                // With no match, FirstOrDefault returns the default tuple, whose Input is null.
                if (match.Input == null) continue;
                glyphs.RemoveRange(i + 1, match.Input.Length);
                glyphs[i] = match.Output;
            }
            // Only a run that collapses completely counts; two emoji that don't form a ligature
            // leave two glyphs, and the result is null.
            return glyphs.Count == 1 ? glyphs[0] : null;
        }

        // --- OpenType plumbing: table directory + COLR/CPAL + GSUB ligatures.
        private static Dictionary<string, int> Tables(byte[] data)
        {
            var tables = new Dictionary<string, int>();
            for (var i = 0; i < U16(data, 4); i++)
            {
                var record = 12 + i * 16;
                tables[System.Text.Encoding.ASCII.GetString(data, record, 4)] = (int)U32(data, record + 8);
            }
            return tables;
        }

        /// <summary>
        /// Collects every format-1 ligature substitution in every lookup, ignoring scripts and
        /// features.
        /// </summary>
        private static Dictionary<ushort, List<(ushort[] Input, ushort Output)>> Ligatures(byte[] data, int gsub)
        {
            var result = new Dictionary<ushort, List<(ushort[], ushort)>>();
            // lookup list -> GSUB type 4 (ligature) and 7 (via extensions)
            var lookups = gsub + U16(data, gsub + 8);
            for (var i = 0; i < U16(data, lookups); i++)
            {
                var lookup = lookups + U16(data, lookups + 2 + i * 2);
                var type = U16(data, lookup);
                // A lookup has its type at +0, its subtable count at +4, and subtable offsets from
                // +6.
                for (var k = 0; k < U16(data, lookup + 4); k++)
                {
                    var sub = lookup + U16(data, lookup + 6 + k * 2);
                    var kind = type;
                    // An extension subtable stores the real lookup type at +2 and a 32-bit offset,
                    // relative to itself, at +4.
                    if (type == 7) { kind = U16(data, sub + 2); sub += (int)U32(data, sub + 4); }
                    if (kind != 4 || U16(data, sub) != 1) continue;
                    var coverage = Coverage(data, sub + U16(data, sub + 2));
                    // Coverage index c pairs with ligature set c, so the loop stops at whichever
                    // of the two counts is smaller.
                    for (var c = 0; c < coverage.Count && c < U16(data, sub + 4); c++)
                    {
                        var set = sub + U16(data, sub + 6 + c * 2);
                        for (var l = 0; l < U16(data, set); l++)
                        {
                            var ligature = set + U16(data, set + 2 + l * 2);
                            // The value read into output is the ligature's component count, which
                            // includes the covered first glyph, so the input array holds one
                            // fewer; Max keeps a zero count from producing a negative length.
                            var output = U16(data, ligature + 2);
                            var input = new ushort[Math.Max(0, output - 1)];
                            for (var j = 0; j < input.Length; j++) input[j] = U16(data, ligature + 4 + j * 2);
                            if (!result.TryGetValue(coverage[c], out var list)) result[coverage[c]] = list = [];
                            // The ligature table's first field, at +0, is the glyph that replaces
                            // the run.
                            list.Add((input, U16(data, ligature)));
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns glyphs in coverage-index order, matching how Ligatures pairs them with ligature
        /// sets.
        /// </summary>
        private static List<ushort> Coverage(byte[] data, int table)
        {
            var list = new List<ushort>();
            var count = U16(data, table + 2);
            // Format 1 lists glyphs directly; any other format is read as format 2, with 6-byte
            // ranges of start, end and start index.
            if (U16(data, table) == 1)
                for (var i = 0; i < count; i++) list.Add(U16(data, table + 4 + i * 2));
            else
                for (var i = 0; i < count; i++)
                {
                    var range = table + 4 + i * 6;
                    // The int counter lets a range ending at glyph 65535 terminate, which a ushort
                    // counter could not.
                    for (int g = U16(data, range); g <= U16(data, range + 2); g++) list.Add((ushort)g);
                }
            return list;
        }

        /// <summary>
        /// Reads the version 0 COLR header: base record count at +2, base and layer record offsets
        /// at +4 and +8, and the layer count at +12.
        /// </summary>
        private static (Dictionary<ushort, (int, int)>, (ushort, ushort)[]) Layers(byte[] data, int colr)
        {
            var bases = new Dictionary<ushort, (int, int)>();
            var baseRecords = colr + (int)U32(data, colr + 4);
            for (var i = 0; i < U16(data, colr + 2); i++)
            {
                var record = baseRecords + i * 6;
                // Each 6-byte base record gives a glyph, its first layer index and its layer
                // count.
                bases[U16(data, record)] = (U16(data, record + 2), U16(data, record + 4));
            }
            var layerRecords = colr + (int)U32(data, colr + 8);
            var layers = new (ushort, ushort)[U16(data, colr + 12)];
            // Each 4-byte layer record gives the outline glyph and its palette index.
            for (var i = 0; i < layers.Length; i++) layers[i] = (U16(data, layerRecords + i * 4), U16(data, layerRecords + i * 4 + 2));
            return (bases, layers);
        }

        /// <summary>
        /// Reads only the first palette: the entry count comes from +2, the colour record array
        /// offset from +8, and the first palette's starting record index from +12.
        /// </summary>
        private static Color[] Palette(byte[] data, int cpal)
        {
            var count = U16(data, cpal + 2);
            var records = cpal + (int)U32(data, cpal + 8);
            var first = U16(data, cpal + 12);
            var palette = new Color[count];
            for (var i = 0; i < count; i++)
            {
                var record = records + (first + i) * 4; //BGRA
                // Records are stored blue, green, red, alpha, so the bytes are reordered for
                // FromArgb's alpha, red, green, blue.
                palette[i] = Color.FromArgb(data[record + 3], data[record + 2], data[record + 1], data[record]);
            }
            return palette;
        }

        /// <summary>
        /// OpenType values are big-endian, so the first byte is the high byte.
        /// </summary>
        private static ushort U16(byte[] data, int at) => (ushort)(data[at] << 8 | data[at + 1]);
        private static uint U32(byte[] data, int at) => (uint)U16(data, at) << 16 | U16(data, at + 2);
    }
}

// ---- Controls ----
public sealed class InverseBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true collapses; false, null or any non-bool value gives Visible.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Collapsed maps back to true; Visible and Hidden both map back to false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is Visibility v && v == Visibility.Collapsed;
}

// CSS cubic-bezier(x1, y1, x2, y2) timing function as a WPF easing function,
// with a few ready-made frozen curves.
public sealed class CubicBezierEase : EasingFunctionBase
{
    /// <summary>
    /// The defaults 0.25, 0.1, 0.25, 1.0 match the CSS "ease" curve.
    /// </summary>
    public static readonly DependencyProperty X1Property = DependencyProperty.Register(
        nameof(X1), typeof(double), typeof(CubicBezierEase), new PropertyMetadata(0.25));

    public static readonly DependencyProperty Y1Property = DependencyProperty.Register(
        nameof(Y1), typeof(double), typeof(CubicBezierEase), new PropertyMetadata(0.1));

    public static readonly DependencyProperty X2Property = DependencyProperty.Register(
        nameof(X2), typeof(double), typeof(CubicBezierEase), new PropertyMetadata(0.25));

    public static readonly DependencyProperty Y2Property = DependencyProperty.Register(
        nameof(Y2), typeof(double), typeof(CubicBezierEase), new PropertyMetadata(1.0));

    public CubicBezierEase()
    {
        // EaseIn passes the curve through unchanged.
        EasingMode = EasingMode.EaseIn;
    }

    public CubicBezierEase(double x1, double y1, double x2, double y2) : this()
    {
        X1 = x1; Y1 = y1; X2 = x2; Y2 = y2;
    }

    /// <summary>
    /// Each access builds a new frozen instance rather than returning a shared one.
    /// </summary>
    public static CubicBezierEase Standard => Frozen(0.28, 0.11, 0.32, 1.0);

    public static CubicBezierEase Out => Frozen(0.22, 0.61, 0.36, 1.0);

    /// <summary>
    /// Y1 above 1 lets the output overshoot past 1 before it settles, giving a spring-like finish.
    /// </summary>
    public static CubicBezierEase Spring => Frozen(0.22, 1.2, 0.36, 1.0);

    public static CubicBezierEase Sheet => Frozen(0.32, 0.72, 0.0, 1.0);

    public double X1
    {
        get => (double)GetValue(X1Property);
        set => SetValue(X1Property, value);
    }

    public double Y1
    {
        get => (double)GetValue(Y1Property);
        set => SetValue(Y1Property, value);
    }

    public double X2
    {
        get => (double)GetValue(X2Property);
        set => SetValue(X2Property, value);
    }

    public double Y2
    {
        get => (double)GetValue(Y2Property);
        set => SetValue(Y2Property, value);
    }

    protected override double EaseInCore(double normalizedTime) => Evaluate(X1, Y1, X2, Y2, normalizedTime);

    /// <summary>
    /// Freezable needs this to create the blank instance that clones and frozen copies are filled
    /// into.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new CubicBezierEase();

    // CSS-compatible evaluator: solve x(u)=t for u, then evaluate y(u).
    // Newton first, bounded bisection fallback.
    public static double Evaluate(double x1, double y1, double x2, double y2, double t)
    {
        // The endpoints are pinned, so times outside 0 to 1 never reach the solver.
        if (t <= 0) return 0;
        if (t >= 1) return 1;

        var u = t;
        for (var i = 0; i < 8; i++)
        {
            var error = Bezier(x1, x2, u) - t;
            if (Math.Abs(error) < 1e-6) return Bezier(y1, y2, u);
            var slope = Slope(x1, x2, u);
            // A near-flat x slope would make the Newton step blow up, so the search moves on to
            // bisection instead.
            if (Math.Abs(slope) < 1e-6) break;
            u -= error / slope;
        }

        // Bisection starts again from u = t and assumes x rises with u, which holds when X1 and X2
        // lie in 0 to 1; after 40 halvings it returns y at the last u even if the tolerance was
        // not met.
        var low = 0.0;
        var high = 1.0;
        u = t;
        for (var i = 0; i < 40; i++)
        {
            var x = Bezier(x1, x2, u);
            if (Math.Abs(x - t) < 1e-6) break;
            if (x < t) low = u; else high = u;
            u = (low + high) / 2;
        }
        return Bezier(y1, y2, u);
    }

    /// <summary>
    /// One coordinate of a cubic Bezier whose ends are fixed at 0 and 1, so only the two control
    /// values vary.
    /// </summary>
    private static double Bezier(double p1, double p2, double u)
    {
        var inverse = 1 - u;
        return 3 * inverse * inverse * u * p1 + 3 * inverse * u * u * p2 + u * u * u;
    }

    /// <summary>
    /// The derivative of Bezier with respect to u, used for the Newton step.
    /// </summary>
    private static double Slope(double p1, double p2, double u)
    {
        var inverse = 1 - u;
        return 3 * inverse * inverse * p1 + 6 * inverse * u * (p2 - p1) + 3 * u * u * (1 - p2);
    }

    private static CubicBezierEase Frozen(double x1, double y1, double x2, double y2)
    {
        var e = new CubicBezierEase(x1, y1, x2, y2);
        e.Freeze();
        return e;
    }
}

public static class EmojiText
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached("Text", typeof(string), typeof(EmojiText), new PropertyMetadata(null, OnTextChanged));

    // Emoji images are 1.15 times the text's font size, rounded to whole pixels.
    private static readonly IValueConverter EmojiSize = new ScaleConverter(1.15);

    /// <summary>
    /// E.g. a font size of 14 gives 16.1, rounded to 16; a value that isn't a double gives
    /// UnsetValue, so the binding falls back to the property's default.
    /// </summary>
    private sealed class ScaleConverter(double factor) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is double d ? Math.Round(d * factor) : DependencyProperty.UnsetValue;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }

    public static string GetText(DependencyObject element) => (string)element.GetValue(TextProperty);

    public static void SetText(DependencyObject element, string value) => element.SetValue(TextProperty, value);

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only TextBlocks are handled; setting the property on any other element does nothing.
        if (d is not TextBlock text) return;
        // Each new value rebuilds the inlines from scratch, so no earlier run or image survives.
        text.Inlines.Clear();
        // A null or non-string value is treated as empty and leaves the TextBlock with no inlines.
        foreach (var (value, isEmoji) in Services.Emoji.Split(e.NewValue as string ?? ""))
        {
            if (isEmoji && ColorEmoji.Image(value) is { } colour)
            {
                var image = new Image { Source = colour, Stretch = Stretch.Uniform };
                //sized off the text it sits in
                var size = new Binding(nameof(TextBlock.FontSize)) { Source = text, Converter = EmojiSize };
                image.SetBinding(FrameworkElement.WidthProperty, size);
                image.SetBinding(FrameworkElement.HeightProperty, size);
                text.Inlines.Add(new InlineUIContainer(image) { BaselineAlignment = BaselineAlignment.Center });
            }
            else
            {
                // plain text, and the fallback for emoji the font has no colour
                // art for or when the font failed to load.
                text.Inlines.Add(new Run(value));
            }
        }
    }
}

// Converts an emoji sequence to its colour image, for binding onto Image.Source.
public sealed class EmojiImageConverter : IValueConverter
{
    /// <summary>
    /// Non-strings, null and empty strings give null; otherwise the result is the shared cached
    /// image, which can also be null.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string { Length: > 0 } sequence ? ColorEmoji.Image(sequence) : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

// Converts an emoji sequence to a square brush cut from its colour art.
public sealed class FlagFillConverter : IValueConverter
{
    /// <summary>
    /// Gives null for the same inputs as EmojiImageConverter, and also when the emoji has no colour
    /// layers.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string { Length: > 0 } sequence ? ColorEmoji.FlagFill(sequence) : null;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

// Attached behavior on PasswordBox (which can't be data-bound): supplies the
// Placeholder and, while TracksEmpty is set, keeps the IsEmpty flag that
// shows it up to date.
public static class Field
{
    /// <summary>
    /// Defaults to an empty string, so a box with no Placeholder set shows nothing.
    /// </summary>
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.RegisterAttached("Placeholder", typeof(string), typeof(Field), new FrameworkPropertyMetadata(""));

    /// <summary>
    /// Starts as true, so the placeholder shows until tracking reports otherwise.
    /// </summary>
    public static readonly DependencyProperty IsEmptyProperty =
        DependencyProperty.RegisterAttached("IsEmpty", typeof(bool), typeof(Field), new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty TracksEmptyProperty =
        DependencyProperty.RegisterAttached("TracksEmpty", typeof(bool), typeof(Field), new PropertyMetadata(false, OnTracksEmptyChanged));

    public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);

    public static bool GetIsEmpty(DependencyObject element) => (bool)element.GetValue(IsEmptyProperty);

    public static void SetIsEmpty(DependencyObject element, bool value) => element.SetValue(IsEmptyProperty, value);

    public static bool GetTracksEmpty(DependencyObject element) => (bool)element.GetValue(TracksEmptyProperty);

    public static void SetTracksEmpty(DependencyObject element, bool value) => element.SetValue(TracksEmptyProperty, value);

    private static void OnTracksEmptyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox box) return;
        // Removing the handler first keeps repeated true settings from subscribing twice; when set
        // to false, IsEmpty keeps its last value.
        box.PasswordChanged -= OnPasswordChanged;
        if ((bool)e.NewValue)
        {
            box.PasswordChanged += OnPasswordChanged;
            // Syncs the flag at once, since a box may already hold a password before tracking
            // starts.
            SetIsEmpty(box, box.SecurePassword.Length == 0);
        }
    }

    private static void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        // The cast holds because this handler is only attached to PasswordBox instances in
        // OnTracksEmptyChanged.
        var box = (PasswordBox)sender;
        SetIsEmpty(box, box.SecurePassword.Length == 0);
    }
}
