/*
 * Rasterizes an animated globe on the CPU into a square buffer of premultiplied RGBA floats, then
 * converts it to premultiplied BGRA bytes for the caller. The constructor precomputes the dot
 * lists, the node vectors, the shaded body and light sprites and the glow sprite. Each Render call
 * smooths the pointer tilt, rebuilds the rotation matrices and clears only the area the previous
 * frame drew. It then draws in a fixed order: the back half of the ring, the body with its land
 * and sea dots, the transfer arcs, and the front half of the ring. CopyTo or CopyChanged then read
 * the result, and dirty-rectangle tracking (_drawn, _stale) limits how much of the buffer is
 * cleared and copied. Scratch masks are shared between drawing steps and are left zeroed after
 * each use.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MelsaLix.App.Controls;

internal sealed class PlanetRenderer
{
    /// <summary>
    /// Bleed is padding added on each side of the requested box so glows and the ring fit in the
    /// frame. StillTime and LoopStart drive the spin easing in LoopSpin, and LoopLength is the
    /// period in seconds of the ring's bright sweep.
    /// </summary>
    public const double Bleed = 48, StillTime = 7.2, LoopStart = 3.4, LoopLength = 11;
    /// <summary>
    /// Angles here are radians after multiplying by Rad. Cam is the camera distance in sphere radii
    /// used by the perspective in Project. Step is the dot spacing in degrees for BuildDots. RingR
    /// is the ring radius in sphere radii. SeaAlpha caps how much sea dots add, and DotFlattening
    /// shrinks every dot radius slightly.
    /// </summary>
    const double Step = 3.6, Tau = Math.PI * 2, Rad = Math.PI / 180, Cam = 5.2, Spin = 0.08267349088394192, Lon0 = 38,
        Pitch = 24 * Rad, Roll = -13 * Rad, RingR = 1.34, RingTiltX = -64 * Rad,
        RingTiltY = 0, RingRoll = 22 * Rad, FlarePeriod = 11, SeaAlpha = 0.17, DotFlattening = 0.975;
    /// <summary>
    /// SampleCount is 8 so one byte holds a pixel's sub-sample coverage mask. ArcSlots is how many
    /// arcs can be in flight at once.
    /// </summary>
    const int ArcSlots = 4, GlowSize = 64, SampleCount = 8;
    /// <summary>
    /// Packed bit mask with one bit per dot in the order BuildDots generates them, least
    /// significant bit first within each byte. A set bit puts that dot in the land list.
    /// </summary>
    const string LandMask = "CMD57+P/AY//PwAA3T8AAAAEDAAAAAAAAAAAAAAAAAAAAAAAAAAAAAQAAAAAAAAAAwAAAAAAAAAwAAAAAAAQAAAwAAAAAACAAAAADgAAAAAAgwAAAB4AQAAAEA4AAADgAwA4AAD8BwAAAPADAD4AAPwHAAAAgB8A8BMAwH8AAAAA+AcAPwIA8A8QAAAA/gMAfwMAwAUAAAAA/wcA/gQAAAIAAAAA/D8A8AcAAAQBAAAA8P8BwD8AAAAOAAAAAP4HAPwHANgQAAAAAOAfAMD/AEBOAAAAAAD8AWD+HwAIAQAAAADwA4D//wCBAAAAAABAAAD+/wMERwAAAAAwAAD8/w6MRwAAAABMBAD+fx/OAQAAAIABAMD/9/H/AAAAABwAAPzf/f8HAAAA/wEA/P7//wEAAMB/AIAH/v+fAQCA/wEA0e//LwAA4P8AYFj9/wMAgP8DgN/9/wsAwP8F8P//PwDA/wP4//8PIPwdAP3/jyA/A7D//4X/SaD//wugfAAAMN4h/AfBAAfAEwAcAAAA";

    readonly double _scale;
    readonly bool _loop;
    /// <summary>
    /// Logical (unscaled) units: _css is the full frame side including bleed, _cx/_cy is its
    /// center, and _r is the projected sphere radius at depth zero.
    /// </summary>
    readonly double _css, _cx, _cy, _r;
    /// <summary>
    /// Side length of the square frame in device pixels. Every per-pixel array is _px * _px in
    /// size.
    /// </summary>
    readonly int _px;
    /// <summary>
    /// Frame accumulator with premultiplied RGBA floats in 0..1, four per pixel, in R, G, B, A
    /// order.
    /// </summary>
    readonly float[] _main;
    /// <summary>
    /// Per-pixel 8-bit sample masks for the dots. They are cleared each frame only inside the
    /// sprite square.
    /// </summary>
    readonly byte[] _seaMask, _landMask;
    /// <summary>
    /// Scratch coverage for FillDisk. It is zeroed before and after each disk so it can be reused
    /// without clearing the whole frame.
    /// </summary>
    readonly float[] _union;
    /// <summary>
    /// Scratch sample mask for StrokePolyline. Each pixel is zeroed as soon as its coverage has
    /// been consumed.
    /// </summary>
    readonly byte[] _unionMask;
    /// <summary>
    /// Top-left corner (used for both x and y) and side length, in pixels, of the square that holds
    /// the resampled body and light sprites.
    /// </summary>
    readonly int _spriteX0, _spriteW;
    /// <summary>
    /// Body shading with its halo, and the light colour that the dots reveal. Both are
    /// premultiplied and _spriteW squared in size.
    /// </summary>
    readonly float[] _body, _light;
    /// <summary>
    /// Flat quadruples: unit-sphere x, y, z, then the appearance delay that Plot compares against
    /// the wave time.
    /// </summary>
    readonly double[] _landDots, _seaDots;
    /// <summary>
    /// Unit vectors of the route endpoints, built from NodeLatLon in the constructor.
    /// </summary>
    readonly Vec3[] _nodes;
    readonly float[] _glow = new float[GlowSize * GlowSize * 4];
    /// <summary>
    /// Cached route per slot. A slot's route is picked once per cycle, and a null route means
    /// nothing is drawn for that cycle.
    /// </summary>
    readonly Slot?[] _slots = new Slot?[ArcSlots];
    /// <summary>
    /// _m rotates the globe and _ringM the ring. _routeA and _routeB are scratch matrices that
    /// PickRoute uses to test which nodes face the viewer.
    /// </summary>
    readonly double[] _m = new double[9], _ringM = new double[9], _routeA = new double[9], _routeB = new double[9];
    /// <summary>
    /// The matrix Project applies. It is _m except while DrawRing temporarily swaps in _ringM.
    /// </summary>
    double[] _cur;
    /// <summary>
    /// Pointer tilt after exponential smoothing. _tiltX follows pointer Y and _tiltY follows
    /// pointer X.
    /// </summary>
    double _tiltX, _tiltY;

    // pixels touched by the current frame, and those touched since the last copy
    Region _drawn = Region.Empty, _stale = Region.Empty;

    /// <summary>
    /// Half-open pixel rectangle [X0,X1) by [Y0,Y1). The all-zero default counts as empty.
    /// </summary>
    readonly record struct Region(int X0, int Y0, int X1, int Y1)
    {
        public static Region Empty => default;
        public bool IsEmpty => X1 <= X0 || Y1 <= Y0;
        public static Region Of(int x0, int y0, int x1, int y1) => new(x0, y0, x1, y1);

        /// <summary>
        /// Bounding box of the two rectangles, with an empty side ignored. Example: (0,0,10,10)
        /// combined with (5,5,20,8) gives (0,0,20,10).
        /// </summary>
        public Region Union(Region other) => IsEmpty ? other
            : other.IsEmpty ? this
            : new Region(Math.Min(X0, other.X0), Math.Min(Y0, other.Y0), Math.Max(X1, other.X1), Math.Max(Y1, other.Y1));
    }

    /// <summary>
    /// Node indices into _nodes plus the great-circle angle between them in radians.
    /// </summary>
    sealed record Route(int From, int To, double Angle);

    /// <summary>
    /// Remembers which cycle the route was chosen for, so PickRoute runs once per cycle rather than
    /// every frame.
    /// </summary>
    sealed record Slot(int Cycle, Route? Route);

    /// <summary>
    /// box is the logical size and scale the pixels per logical unit. Example: box 200 and scale 2
    /// give _css 296, _px 592 and _r 67.
    /// </summary>
    public PlanetRenderer(double box, double scale, bool loop = false)
    {
        _scale = scale;
        _loop = loop;
        _css = box + Bleed * 2;
        _px = (int)JsRound(_css * scale);
        _cx = _cy = _css / 2;
        _r = box * 0.335;
        // Project reads _cur, so it must point at a matrix before any drawing happens.
        _cur = _m;
        _main = new float[_px * _px * 4];
        _seaMask = new byte[_px * _px];
        _landMask = new byte[_px * _px];
        _union = new float[_px * _px];
        _unionMask = new byte[_px * _px];
        (_landDots, _seaDots) = BuildDots();
        _nodes = new Vec3[NodeLatLon.Length / 2];
        for (var i = 0; i < _nodes.Length; i++) _nodes[i] = Sphere(NodeLatLon[i * 2], NodeLatLon[i * 2 + 1]);
        (_body, _light, _spriteX0, _spriteW) = BuildSprites();
        BuildGlow();
    }

    public int PixelSize => _px;
    public double CssSize => _css;
    public double Scale => _scale;

    public void Render(double t, double dt, double pointerX, double pointerY)
    {
        // Frame-rate-independent smoothing. At dt = 1/60 s, k is about 0.072, so the tilt closes
        // about 7% of the gap to the pointer each frame.
        var k = 1 - Math.Exp(-dt * 4.5);
        _tiltX += (pointerY - _tiltX) * k;
        _tiltY += (pointerX - _tiltY) * k;

        // Yaw combines the timed spin with horizontal tilt, and pitch reacts to vertical tilt.
        // Roll stays fixed.
        Rotation(_m, SpinAt(t) + _tiltY * 0.3, Pitch - _tiltX * 0.2, Roll);
        Rotation(_ringM, RingTiltY + _tiltY * 0.17, RingTiltX - _tiltX * 0.13, RingRoll + _tiltY * 0.05);
        _cur = _m;
        // appear reaches 1 at t = 0.8 s. grow starts at 0.2 s and completes at 1.7 s.
        var appear = EaseOut(t / 0.8);
        var grow = EaseOut((t - 0.2) / 1.5);

        // Only the area touched last frame is cleared. That old area is moved into _stale so
        // CopyChanged still sends the now-cleared pixels.
        ClearRegion(_drawn);
        _stale = _stale.Union(_drawn);
        // The sprite square is marked up front because DrawBodyAndDots writes there without
        // calling Mark.
        _drawn = Region.Of(_spriteX0, _spriteX0, _spriteX0 + _spriteW, _spriteX0 + _spriteW);
        // The order gives the depth: the back ring first so the body covers it, then arcs over the
        // body, then the front ring on top.
        DrawRing(t, false, grow);
        DrawBodyAndDots(appear, t / 1.25);
        DrawArcs(t);
        DrawRing(t, true, grow);
    }

    /// <summary>
    /// bgra must hold _px * _px * 4 bytes. Sending the whole frame also clears any pending stale
    /// area.
    /// </summary>
    public void CopyTo(byte[] bgra)
    {
        CopyRegion(bgra, Region.Of(0, 0, _px, _px));
        _stale = Region.Empty;
    }

    /// <summary>
    /// Output is packed tightly from bgra[0] with a row stride of the region width, not at frame
    /// offsets. rect tells the caller where that block belongs. An empty union yields a zero-size
    /// rect.
    /// </summary>
    public void CopyChanged(byte[] bgra, out (int X, int Y, int W, int H) rect)
    {
        var region = _stale.Union(_drawn);
        CopyRegion(bgra, region);
        rect = (region.X0, region.Y0, region.X1 - region.X0, region.Y1 - region.Y0);
        _stale = Region.Empty;
    }

    void CopyRegion(byte[] bgra, Region region)
    {
        var main = _main;
        for (var y = region.Y0; y < region.Y1; y++)
        {
            // m indexes the frame at (x, y), while o indexes the packed output row of the region.
            for (int x = region.X0, m = (y * _px + region.X0) * 4, o = (y - region.Y0) * (region.X1 - region.X0) * 4;
                x < region.X1; x++, m += 4, o += 4)
            {
                // Each colour channel is capped at alpha so the bytes stay valid premultiplied
                // values. The channel order is swapped from RGBA to BGRA.
                var a = ToByte(main[m + 3]);
                if (a == 0)
                {
                    bgra[o] = bgra[o + 1] = bgra[o + 2] = bgra[o + 3] = 0;
                    continue;
                }
                bgra[o] = (byte)Math.Min(a, ToByte(main[m + 2]));
                bgra[o + 1] = (byte)Math.Min(a, ToByte(main[m + 1]));
                bgra[o + 2] = (byte)Math.Min(a, ToByte(main[m]));
                bgra[o + 3] = a;
            }
        }
    }

    /// <summary>
    /// Row by row, only the region's span is zeroed. An empty region runs no iterations.
    /// </summary>
    void ClearRegion(Region region)
    {
        for (var y = region.Y0; y < region.Y1; y++)
            Array.Clear(_main, (y * _px + region.X0) * 4, (region.X1 - region.X0) * 4);
    }

    /// <summary>
    /// Callers pass inclusive pixel bounds, and the +1 turns them into the half-open Region form.
    /// </summary>
    void Mark(int x0, int y0, int x1, int y1) => _drawn = _drawn.Union(Region.Of(x0, y0, x1 + 1, y1 + 1));

    // ---------------- raster body ----------------

    void DrawBodyAndDots(double appear, double wave)
    {
        // The masks are rebuilt from scratch every frame, but only inside the sprite square, which
        // is where the dots are read back below.
        int x0 = _spriteX0, size = _spriteW, px = _px;
        for (var y = 0; y < size; y++)
        {
            Array.Clear(_seaMask, (x0 + y) * px + x0, size);
            Array.Clear(_landMask, (x0 + y) * px + x0, size);
        }
        // Sea dots are stamped smaller (0.62) than land dots (0.98), in logical units before depth
        // scaling.
        Plot(_seaDots, 0.62, wave, _seaMask);
        Plot(_landDots, 0.98, wave, _landMask);

        // Porter-Duff "over"
        var main = _main;
        var body = _body;
        var light = _light;
        // The body sprite is premultiplied, so scaling all four channels by appear fades it
        // correctly before blending it over the frame.
        var a0 = (float)appear;
        for (var y = 0; y < size; y++)
        {
            var row = (x0 + y) * px + x0;
            for (var x = 0; x < size; x++)
            {
                var pixel = row + x;
                var m = pixel * 4;
                var s = (y * size + x) * 4;

                // sprite faded by appear
                var a = body[s + 3] * a0;
                if (a > 0)
                {
                    var keep = 1 - a;
                    main[m] = body[s] * a0 + main[m] * keep;
                    main[m + 1] = body[s + 1] * a0 + main[m + 1] * keep;
                    main[m + 2] = body[s + 2] * a0 + main[m + 2] * keep;
                    main[m + 3] = a + main[m + 3] * keep;
                }

                var land = _landMask[pixel];
                var sea = _seaMask[pixel];
                // Pixels with no dot samples get only the body layer.
                if ((land | sea) == 0) continue;
                // Land coverage is the share of the 8 samples hit. Sea adds at most SeaAlpha (0.17),
                // an eighth of it a sample, and only over what land leaves uncovered.
                var cover = SampleBits[land] / 8f;
                // Example: 4 land samples give cover 0.5. A full sea mask then adds 8 × 0.17/8 ×
                // 0.5 = 0.085, for a total of 0.585.
                cover += SampleBits[sea] * (float)(SeaAlpha / SampleCount) * (1 - cover);
                // The light sprite's own alpha, scaled by dot coverage, decides how much of the
                // lit colour is laid over the body.
                var la = light[s + 3] * cover;
                if (la <= 0) continue;
                var kl = 1 - la;
                main[m] = light[s] * cover + main[m] * kl;
                main[m + 1] = light[s + 1] * cover + main[m + 1] * kl;
                main[m + 2] = light[s + 2] * cover + main[m + 2] * kl;
                main[m + 3] = la + main[m + 3] * kl;
            }
        }
    }

    // stamps each visible dot as a disk into the sample mask; the wave grows dots in by their delay
    void Plot(double[] list, double size, double wave, byte[] mask)
    {
        // Reads _m directly. c is the dot's rotated depth toward the viewer, so dots on the far
        // side or right at the limb (c < 0.02) are skipped.
        var m = _m;
        for (var i = 0; i < list.Length; i += 4)
        {
            var c = m[6] * list[i] + m[7] * list[i + 1] + m[8] * list[i + 2];
            if (c < 0.02) continue;
            // front ramps from 0 to 1 over 0.16 units of wave after the dot's delay. front * (2 -
            // front) eases it, so front 0.5 gives 0.75 of full size.
            var front = Clamp01((wave - list[i + 3]) / 0.16);
            if (front <= 0) continue;
            var p = Project(new Vec3(list[i], list[i + 1], list[i + 2]));
            // Dots shrink toward the limb (0.3 of full size at c = 0) and grow with perspective by
            // Cam / (Cam - c).
            var radius = size * (0.3 + 0.7 * c) * (Cam / (Cam - c)) * (front * (2 - front));
            SampleDisk(mask, p.X * _scale, p.Y * _scale, radius * _scale * DotFlattening);
        }
    }

    // ---------------- transfer arcs ----------------

    void DrawArcs(double t)
    {
        // Each slot has its own period and start offset. Example, outside loop mode: slot 2 has
        // period 5.2 and offset 2.9, so at t = 10 it is in cycle 1, which started at 8.1, with
        // local time 1.9.
        for (var i = 0; i < ArcSlots; i++)
        {
            var period = _loop ? 5.5 : 4.3 + i * 0.45;
            var offset = _loop ? 1 + i * 1.27 : 1 + i * 0.95;
            if (t < offset) continue;
            var cycle = (int)Math.Floor((t - offset) / period);
            var ts = offset + cycle * period;
            var local = t - ts;
            var slot = _slots[i];
            if (slot is null || slot.Cycle != cycle)
                slot = _slots[i] = new Slot(cycle, PickRoute(i, _loop ? cycle % 2 : cycle, ts, 3));
            if (slot.Route is not { } route) continue;

            var origin = _nodes[route.From];
            var target = _nodes[route.To];
            var ang = route.Angle;
            // Longer arcs take longer to travel and rise higher. An angle of 1.75 rad gives 2.5 s
            // of travel and a lift of 0.4.
            var travel = 1.5 + ang / 1.75;
            var head = EaseInOut(local / travel);
            // The tail trails the head by 1.25 s, so the visible stroke is the part of the path
            // between them.
            var bornAt = EaseInOut((local - 1.25) / travel);
            var lift = 0.1 + 0.3 * (ang / 1.75);
            // The origin node fades in over 0.25 s and fades out as the head approaches. The
            // target node fades in near arrival and out afterwards.
            DrawNode(origin, Smooth(0, 0.25, local) * (1 - Smooth(travel * 0.6, travel + 1.25, local)));
            DrawNode(target, Smooth(travel * 0.55, travel, local) * (1 - Smooth(travel + 0.5, travel + 1.5, local)));
            DrawPulse(origin, local / 0.9, 0.55);
            DrawPulse(target, (local - travel * 0.96) / 1.1, 0.85);
            // Nothing is stroked before the head leaves or once the tail has reached the target.
            // The nodes and pulses above still draw.
            if (bornAt >= 1 || head <= 0) continue;

            // Segment count scales with the visible fraction of the path, with a minimum of 8.
            var segs = Math.Max(8, (int)Math.Ceiling(44 * (head - bornAt)));
            var prev = ArcPoint(origin, target, ang, bornAt, lift);
            for (var j = 1; j <= segs; j++)
            {
                var u = (double)j / segs;
                var s0 = bornAt + (head - bornAt) * u;
                var next = ArcPoint(origin, target, ang, s0, lift);
                // Segments whose endpoint is behind the globe's disk are skipped, but prev still
                // advances so the next visible segment starts in the right place.
                if (!Hidden(next))
                {
                    var bright = Math.Pow(u, 1.6);
                    // A wide, faint halo is drawn first, then a thin core. Both brighten toward
                    // the head through u^1.6.
                    StrokeSegment(prev, next, 4.2, 41, 130, 255, CssAlpha(0.22 * bright));
                    StrokeSegment(prev, next, 0.9 + 0.8 * bright,
                        JsRound(90 + 150 * bright), JsRound(165 + 80 * bright), 255,
                        CssAlpha(0.1 + 0.88 * bright));
                }
                prev = next;
            }
            if (head < 1 && !Hidden(prev)) Glow(prev.X, prev.Y, 13, 0.95);
        }
    }

    /// <summary>
    /// A node qualifies only if its rotated depth exceeds 0.3 both at the cycle start and dur
    /// seconds later, so the whole arc stays on the front face.
    /// </summary>
    Route? PickRoute(int slot, int cycle, double ts, double dur)
    {
        Rotation(_routeA, SpinAt(_loop ? Math.Max(ts, LoopStart) : ts), Pitch, Roll);
        Rotation(_routeB, SpinAt(_loop ? Math.Max(ts + dur, LoopStart) : ts + dur), Pitch, Roll);
        var seen = new List<int>();
        for (var i = 0; i < _nodes.Length; i++)
        {
            var n = _nodes[i];
            if (_routeA[6] * n.X + _routeA[7] * n.Y + _routeA[8] * n.Z > 0.3
                && _routeB[6] * n.X + _routeB[7] * n.Y + _routeB[8] * n.Z > 0.3)
                seen.Add(i);
        }
        var routes = new List<Route>();
        for (var i = 0; i < seen.Count; i++)
            for (var j = i + 1; j < seen.Count; j++)
            {
                // Dot product clamped to [-1, 1] so Acos never receives a value rounded past the
                // valid range.
                var d = Math.Acos(Math.Max(-1, Math.Min(1, _nodes[seen[i]].Dot(_nodes[seen[j]]))));
                // Routes are limited to angles between 0.42 and 1.75 rad, which also keeps
                // sin(angle) in ArcPoint away from zero.
                if (d is > 0.42 and < 1.75) routes.Add(new Route(seen[i], seen[j], d));
            }
        if (routes.Count == 0) return null;
        // Hash makes the choice deterministic for a given slot and cycle. A second hash picks the
        // direction of travel.
        var pick = routes[(int)Math.Floor(Hash(slot * 131 + 17, cycle) * routes.Count) % routes.Count];
        return Hash(cycle, slot + 5) < 0.5 ? pick : new Route(pick.To, pick.From, pick.Angle);
    }

    /// <summary>
    /// Spherical linear interpolation between two unit vectors, where s runs from 0 to 1. The
    /// radius is raised by lift × sin(πs), so the arc peaks above the surface at its midpoint.
    /// </summary>
    Vec3 ArcPoint(Vec3 a, Vec3 b, double ang, double s, double lift)
    {
        var sinA = Math.Sin(ang);
        var wa = Math.Sin((1 - s) * ang) / sinA;
        var wb = Math.Sin(s * ang) / sinA;
        var l = 1 + lift * Math.Sin(Math.PI * s);
        return Project(new Vec3((a.X * wa + b.X * wb) * l, (a.Y * wa + b.Y * wb) * l, (a.Z * wa + b.Z * wb) * l));
    }

    void DrawPulse(Vec3 node, double age, double strength)
    {
        // age is the pulse's normalized lifetime, and pulses outside 0..1 are not drawn.
        if (age is < 0 or > 1) return;
        var front = _m[6] * node.X + _m[7] * node.Y + _m[8] * node.Z;
        var radius = 0.03 + 0.14 * EaseOut(age);
        // The alpha fades quadratically with age and also fades as the node turns toward the limb.
        var alpha = (1 - age) * (1 - age) * strength * Smooth(0.2, 0.55, front);
        if (alpha <= 0.004) return;
        // The helper axis is switched near the poles so its cross product with the node does not
        // collapse toward zero.
        var arbitrary = Math.Abs(node.Y) > 0.95 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
        var u = arbitrary.Cross(node).Normalized();
        var v = node.Cross(u);
        var ca = Math.Cos(radius);
        var sa = Math.Sin(radius);
        // The ring's angular radius grows from 0.03 to 0.17 rad. The 29th point repeats the first
        // to close the loop, and 1.004 lifts the ring just off the surface.
        var points = new Vec3[29];
        for (var i = 0; i <= 28; i++)
        {
            var th = i / 28d * Tau;
            double cx = Math.Cos(th) * sa, cy = Math.Sin(th) * sa;
            points[i] = Project(new Vec3((node.X * ca + u.X * cx + v.X * cy) * 1.004,
                (node.Y * ca + u.Y * cx + v.Y * cy) * 1.004,
                (node.Z * ca + u.Z * cx + v.Z * cy) * 1.004));
        }
        StrokePolyline(points, 1, 120, 190, 255, CssAlpha(alpha));
    }

    void DrawNode(Vec3 node, double alpha)
    {
        if (alpha <= 0) return;
        // The node is lifted slightly and hidden once its depth drops below 0.05. Its brightness
        // ramps in between depths 0.05 and 0.35.
        var p = Project(new Vec3(node.X * 1.004, node.Y * 1.004, node.Z * 1.004));
        if (p.Z < 0.05) return;
        alpha *= Smooth(0.05, 0.35, p.Z);
        Glow(p.X, p.Y, 15, alpha * 0.9);
        FillDisk(p.X * _scale, p.Y * _scale, 1.35 * _scale, 240, 248, 255, CssAlpha(alpha));
    }

    void DrawRing(double t, bool frontHalf, double grow)
    {
        // The ring lies in its own z = 0 plane at radius RingR and is projected through _ringM,
        // which is swapped into _cur and restored at the end.
        const int segments = 168;
        // Angle of the bright head. It completes one turn every LoopLength seconds, starting 0.9
        // rad in.
        var loopT = t / LoopLength * Tau + 0.9;
        var saved = _cur;
        _cur = _ringM;
        for (var i = 0; i < segments; i++)
        {
            var a1 = i / (double)segments * Tau;
            var a2 = (i + 1) / (double)segments * Tau;
            var mid = (a1 + a2) / 2;
            var p1 = Project(new Vec3(Math.Cos(a1) * RingR, Math.Sin(a1) * RingR, 0));
            var p2 = Project(new Vec3(Math.Cos(a2) * RingR, Math.Sin(a2) * RingR, 0));
            var z = (p1.Z + p2.Z) / 2;
            // A segment belongs to the front pass when its mean depth is at least zero, otherwise
            // to the back pass. The back pass also drops segments covered by the globe.
            if (z >= 0 != frontHalf) continue;
            if (!frontHalf && Hidden((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, z)) continue;
            var gap = mid - loopT;
            // Wraps gap into [-π, π]. Example: gap 4 becomes 4 - 2π ≈ -2.28.
            gap -= JsRound(gap / Tau) * Tau;
            // Only segments within π × grow of the head are drawn, so the ring grows outward from
            // the head as the intro plays.
            if (Math.Abs(gap) > Math.PI * grow) continue;
            // Ahead of the head (gap > 0) there is only a narrow Gaussian spike. Behind it, a long
            // exponential tail carries most of the brightness.
            var bright = gap > 0 ? Math.Exp(-gap * gap / 0.012)
                : Math.Exp(gap / 0.85) * 0.92 + Math.Exp(-gap * gap / 0.012) * 0.08;
            // near maps depth -RingR..RingR to 0..1, so nearer segments are thicker and brighter.
            var near = 0.5 + 0.5 * z / RingR;
            var alpha = 0.1 + 0.2 * near + 0.78 * bright;
            StrokeSegment(p1, p2, 0.75 + 0.35 * near + 0.9 * bright,
                JsRound(150 + 90 * bright), JsRound(176 + 70 * bright), JsRound(222 + 33 * bright), CssAlpha(alpha));
        }
        var head = Project(new Vec3(Math.Cos(loopT) * RingR, Math.Sin(loopT) * RingR, 0));
        if (head.Z >= 0 == frontHalf && (frontHalf || !Hidden(head)) && grow > 0.02)
            Glow(head.X, head.Y, 26, 0.9 * Math.Min(1, grow * 4));
        _cur = saved;
    }

    // ---------------- projection ----------------

    Vec3 Project(Vec3 p)
    {
        // Rotates by _cur and then applies perspective with the camera Cam units along +z. Screen
        // y is flipped. The returned Z is the rotated depth, which callers use for front and back
        // tests. Example: z = 1 scales by 5.2/4.2, about 1.24 times _r.
        var m = _cur;
        var x = m[0] * p.X + m[1] * p.Y + m[2] * p.Z;
        var y = m[3] * p.X + m[4] * p.Y + m[5] * p.Z;
        var z = m[6] * p.X + m[7] * p.Y + m[8] * p.Z;
        var scale = _r * Cam / (Cam - z);
        return new Vec3(_cx + x * scale, _cy - y * scale, z);
    }

    bool Hidden(Vec3 p) => Hidden(p.X, p.Y, p.Z);

    bool Hidden(double sx, double sy, double z)
    {
        // Points facing the viewer are never hidden. Points behind are hidden when they fall
        // inside the silhouette disk, whose radius is _r × Limb.
        if (z >= 0) return false;
        var u = (sx - _cx) / (_r * Limb);
        var v = (sy - _cy) / (_r * Limb);
        return u * u + v * v < 1;
    }

    // ---------------- rasterizer ----------------

    // box-filtered segment: coverage is the overlap of a pixel-wide footprint along and across the line
    void StrokeSegment(Vec3 a, Vec3 b, double lineWidth, double r, double g, double bl, double alpha)
    {
        // Endpoints are converted to pixels, and colours are premultiplied by alpha before being
        // added.
        var x1 = a.X * _scale;
        var y1 = a.Y * _scale;
        var x2 = b.X * _scale;
        var y2 = b.Y * _scale;
        var dx = x2 - x1;
        var dy = y2 - y1;
        var len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9 || alpha <= 0) return;
        var ux = dx / len;
        var uy = dy / len;
        var half = lineWidth * _scale / 2;
        // smear is how far a one-pixel square extends when projected onto the line direction. It
        // is 1 for axis-aligned lines and √2 at 45°. reach is half of it.
        var smear = Math.Abs(ux) + Math.Abs(uy);
        var reach = smear / 2;
        var pad = half + smear;
        var first = Math.Max(0, (int)Math.Floor(Math.Min(x1, x2) - pad));
        var last = Math.Min(_px - 1, (int)Math.Ceiling(Math.Max(x1, x2) + pad));
        var top = Math.Max(0, (int)Math.Floor(Math.Min(y1, y2) - pad));
        var bottom = Math.Min(_px - 1, (int)Math.Ceiling(Math.Max(y1, y2) + pad));
        Mark(first, top, last, bottom);
        var sr = (float)(r / 255 * alpha);
        var sg = (float)(g / 255 * alpha);
        var sb = (float)(bl / 255 * alpha);
        var sa = (float)alpha;
        var main = _main;
        for (var yy = top; yy <= bottom; yy++)
        {
            var dyp = yy + 0.5 - y1;
            for (var xx = first; xx <= last; xx++)
            {
                var dxp = xx + 0.5 - x1;
                var along = dxp * ux + dyp * uy;
                // Overlap of the pixel's projected footprint with the segment's length. It is zero
                // beyond either end.
                double fromStart = Math.Max(0, along - reach), fromEnd = Math.Min(len, along + reach);
                if (fromEnd <= fromStart) continue;
                var cross = dyp * ux - dxp * uy;
                var acrossInk = Math.Min(half, cross + reach) - Math.Max(-half, cross - reach);
                if (acrossInk <= 0) continue;
                // Coverage is the smaller of the along and across overlaps, normalized by the
                // footprint width. For axis-aligned lines this gives the exact box overlap.
                AddPixel(main, (yy * _px + xx) * 4, (float)(Math.Min(fromEnd - fromStart, acrossInk) / smear), sr, sg, sb, sa);
            }
        }
    }

    // polyline coverage gathered in the 8-sample mask first, so pixels where segments meet are not counted twice
    void StrokePolyline(Vec3[] points, double lineWidth, double r, double g, double bl, double alpha)
    {
        // Segment coverages are OR-ed into one sample mask and converted to coverage only once, so
        // shared pixels are not added twice.
        if (alpha <= 0) return;
        var half = lineWidth * _scale / 2;
        var halfSq = half * half;
        var pad = half + 1;
        // Starts the bounding box inverted so that, with no segments, nothing is marked and the
        // blend loops run zero times.
        var minX = _px;
        var minY = _px;
        var maxX = -1;
        var maxY = -1;
        for (var i = 1; i < points.Length; i++)
        {
            var ax = points[i - 1].X * _scale;
            var ay = points[i - 1].Y * _scale;
            var bx = points[i].X * _scale;
            var by = points[i].Y * _scale;
            var first = Math.Max(0, (int)Math.Floor(Math.Min(ax, bx) - pad));
            var last = Math.Min(_px - 1, (int)Math.Ceiling(Math.Max(ax, bx) + pad));
            var top = Math.Max(0, (int)Math.Floor(Math.Min(ay, by) - pad));
            var bottom = Math.Min(_px - 1, (int)Math.Ceiling(Math.Max(ay, by) + pad));
            var dx = bx - ax;
            var dy = by - ay;
            var lenSq = dx * dx + dy * dy;
            for (var yy = top; yy <= bottom; yy++)
                for (var xx = first; xx <= last; xx++)
                {
                    var pixel = yy * _px + xx;
                    int bits = _unionMask[pixel];
                    for (var bit = 0; bit < SampleCount; bit++)
                    {
                        var px = xx + 0.5 + SampleX[bit] - ax;
                        var py = yy + 0.5 + SampleY[bit] - ay;
                        // Closest point on the segment, clamped to its ends. A zero-length segment
                        // is treated as a single point.
                        var along = lenSq > 0 ? Math.Max(0, Math.Min(1, (px * dx + py * dy) / lenSq)) : 0;
                        double ox = px - dx * along, oy = py - dy * along;
                        if (ox * ox + oy * oy <= halfSq) bits |= 1 << bit;
                    }
                    _unionMask[pixel] = (byte)bits;
                }
            minX = Math.Min(minX, first);
            minY = Math.Min(minY, top);
            maxX = Math.Max(maxX, last);
            maxY = Math.Max(maxY, bottom);
        }

        if (maxX >= minX && maxY >= minY) Mark(minX, minY, maxX, maxY);
        var sr = (float)(r / 255 * alpha);
        var sg = (float)(g / 255 * alpha);
        var sb = (float)(bl / 255 * alpha);
        var sa = (float)alpha;
        var main = _main;
        for (var yy = minY; yy <= maxY; yy++)
            for (var xx = minX; xx <= maxX; xx++)
            {
                var i = yy * _px + xx;
                var bits = _unionMask[i];
                if (bits == 0) continue;
                AddPixel(main, i * 4, SampleBits[bits] / 8f, sr, sg, sb, sa);
                // Zeroes each mask pixel after use, which leaves _unionMask clean for the next
                // call. Every set bit lies inside this bounding box.
                _unionMask[i] = 0;
            }
    }

    // sets the sample bits of every sub-pixel sample inside the disk
    void SampleDisk(byte[] mask, double cx, double cy, double radius)
    {
        // A disk whose padded box would leave the frame is skipped entirely rather than clipped.
        if (radius <= 0) return;
        var first = (int)Math.Floor(cx - radius) - 1;
        var last = (int)Math.Floor(cx + radius) + 1;
        var top = (int)Math.Floor(cy - radius) - 1;
        var bottom = (int)Math.Floor(cy + radius) + 1;
        if (first < 0 || top < 0 || last >= _px || bottom >= _px) return;
        var r2 = radius * radius;
        for (var y = top; y <= bottom; y++)
        {
            var row = y * _px;
            for (var bit = 0; bit < SampleCount; bit++)
            {
                // For each sample row, the horizontal half-chord gives the x range in which that
                // row's sample lies inside the disk.
                var dy = y + 0.5 + SampleY[bit] - cy;
                var rest = r2 - dy * dy;
                if (rest <= 0) continue;
                var span = Math.Sqrt(rest);
                var shift = 0.5 + SampleX[bit];
                var sampleBit = (byte)(1 << bit);
                // The sample x position is x + shift, so solving for x gives the loop bounds. They
                // are clamped to the padded box.
                for (int x = Math.Max(first, (int)Math.Floor(cx - span - shift)), end = Math.Min(last, (int)Math.Ceiling(cx + span - shift));
                    x <= end; x++)
                {
                    var dx = x + shift - cx;
                    if (dx * dx < rest) mask[row + x] |= sampleBit;
                }
            }
        }
    }

    // solid disk with exact per-pixel coverage, added "lighter"
    void FillDisk(double cx, double cy, double radius, double r, double g, double bl, double alpha)
    {
        // The disk's box is cleared in _union, filled by AddDisk, blended, and zeroed again. A
        // disk touching the frame edge is skipped.
        if (alpha <= 0) return;
        var first = (int)Math.Floor(cx - radius);
        var last = (int)Math.Floor(cx + radius);
        var top = (int)Math.Floor(cy - radius);
        var bottom = (int)Math.Floor(cy + radius);
        if (first < 0 || top < 0 || last >= _px || bottom >= _px) return;
        for (var y = top; y <= bottom; y++)
            Array.Clear(_union, y * _px + first, last - first + 1);
        AddDisk(_union, cx, cy, radius);
        Mark(first, top, last, bottom);
        var sr = (float)(r / 255 * alpha);
        var sg = (float)(g / 255 * alpha);
        var sb = (float)(bl / 255 * alpha);
        var sa = (float)alpha;
        var main = _main;
        for (var y = top; y <= bottom; y++)
            for (var x = first; x <= last; x++)
            {
                var i = y * _px + x;
                // Coverage is capped at 1 before the colour is added to the frame.
                var cover = Math.Min(1f, _union[i]);
                if (cover > 0) AddPixel(main, i * 4, cover, sr, sg, sb, sa);
                _union[i] = 0;
            }
    }

    // adds a disk's coverage: area of the circle inside each pixel, from 8 sub-columns per pixel column
    void AddDisk(float[] cover, double cx, double cy, double radius)
    {
        // Each pixel column is split into 8 vertical sub-columns. Each sub-column adds an eighth
        // of its chord's overlap with every pixel row. A pixel fully inside the disk sums to 1.
        if (radius <= 0) return;
        var left = (int)Math.Floor(cx - radius);
        var right = (int)Math.Floor(cx + radius);
        if (left < 0 || right >= _px || cy - radius < 0 || cy + radius >= _px) return;
        var r2 = radius * radius;
        for (var x = left; x <= right; x++)
            for (var sub = 0; sub < SampleCount; sub++)
            {
                var px = x + (sub + 0.5) / SampleCount - cx;
                var rest = r2 - px * px;
                if (rest <= 0) continue;
                var dy = Math.Sqrt(rest);
                var top = cy - dy;
                var bottom = cy + dy;
                for (int y = (int)top, end = (int)bottom; y <= end; y++)
                {
                    var over = Math.Min(bottom, y + 1) - Math.Max(top, y);
                    if (over > 0) cover[y * _px + x] += (float)over / SampleCount;
                }
            }
    }

    // bilinear-stamps the 64px glow sprite into the float target
    void Glow(double x, double y, double size, double alpha)
    {
        // The sprite covers size logical units centered at (x, y) and is added, with clamping,
        // into the frame.
        if (alpha <= 0) return;
        var sw = size * _scale;
        double nx = (x - size / 2) * _scale, ny = (y - size / 2) * _scale;
        var left = Math.Max(0, (int)Math.Floor(nx));
        var right = Math.Min(_px - 1, (int)Math.Ceiling(nx + sw) - 1);
        var top = Math.Max(0, (int)Math.Floor(ny));
        var bottom = Math.Min(_px - 1, (int)Math.Ceiling(ny + sw) - 1);
        if (right < left || bottom < top) return;
        Mark(left, top, right, bottom);
        // Texels per device pixel. Each pixel center is mapped into texel space and sampled
        // bilinearly, while edge pixels are also weighted by their fractional box overlap.
        var unit = GlowSize / sw;
        var sa = (float)alpha;
        for (var yy = top; yy <= bottom; yy++)
        {
            var overY = Overlap(ny, ny + sw, yy);
            var v = (yy + 0.5 - ny) * unit - 0.5;
            for (var xx = left; xx <= right; xx++)
            {
                var over = Overlap(nx, nx + sw, xx) * overY;
                if (over <= 0) continue;
                var u = (xx + 0.5 - nx) * unit - 0.5;
                Sample(_glow, GlowSize, u, v, out var gr, out var gg, out var gb, out var ga);
                var cover = sa * (float)over;
                var o = (yy * _px + xx) * 4;
                _main[o] = Math.Min(1, _main[o] + gr * cover);
                _main[o + 1] = Math.Min(1, _main[o + 1] + gg * cover);
                _main[o + 2] = Math.Min(1, _main[o + 2] + gb * cover);
                _main[o + 3] = Math.Min(1, _main[o + 3] + ga * cover);
            }
        }
    }

    // "lighter": channels and coverage alike
    static void AddPixel(float[] main, int o, float cover, float r, float g, float b, float a)
    {
        // Additive blend with each channel, including alpha, clamped to 1.
        main[o] = Math.Min(1, main[o] + r * cover);
        main[o + 1] = Math.Min(1, main[o + 1] + g * cover);
        main[o + 2] = Math.Min(1, main[o + 2] + b * cover);
        main[o + 3] = Math.Min(1, main[o + 3] + a * cover);
    }

    // 0..1 overlap of [a1,a2) with the cell [b,b+1)
    static double Overlap(double a1, double a2, double b)
    {
        // Example: the span [2.3, 5) against the cell [2, 3) overlaps by 0.7.
        var o1 = Math.Max(a1, b);
        var o2 = Math.Min(a2, b + 1);
        return o2 > o1 ? o2 - o1 : 0;
    }

    // bilinear sample of a premultiplied float sprite at fractional texel coords
    static void Sample(float[] image, int size, double u, double v,
        out float r, out float g, out float b, out float a)
    {
        // Texel centers sit at integer coordinates. Out-of-range neighbours are clamped to the
        // edge, and the four weights always sum to 1.
        var x0 = (int)Math.Floor(u);
        var y0 = (int)Math.Floor(v);
        var fx = (float)(u - x0);
        var fy = (float)(v - y0);
        var x0c = Clamp(x0, size);
        var x1c = Clamp(x0 + 1, size);
        var y0c = Clamp(y0, size);
        var y1c = Clamp(y0 + 1, size);
        int i00 = (y0c * size + x0c) * 4, i10 = (y0c * size + x1c) * 4,
            i01 = (y1c * size + x0c) * 4, i11 = (y1c * size + x1c) * 4;
        var w00 = (1 - fx) * (1 - fy);
        var w10 = fx * (1 - fy);
        var w01 = (1 - fx) * fy;
        var w11 = fx * fy;
        r = image[i00] * w00 + image[i10] * w10 + image[i01] * w01 + image[i11] * w11;
        g = image[i00 + 1] * w00 + image[i10 + 1] * w10 + image[i01 + 1] * w01 + image[i11 + 1] * w11;
        b = image[i00 + 2] * w00 + image[i10 + 2] * w10 + image[i01 + 2] * w01 + image[i11 + 2] * w11;
        a = image[i00 + 3] * w00 + image[i10 + 3] * w10 + image[i01 + 3] * w01 + image[i11 + 3] * w11;
    }

    /// <summary>
    /// Clamps an index into 0..size-1.
    /// </summary>
    static int Clamp(int i, int size) => i < 0 ? 0 : i >= size ? size - 1 : i;

    // dots on latitude rings, split into land and sea by an embedded packed-bit mask
    static (double[] Land, double[] Sea) BuildDots()
    {
        // Each row of latitude gets about 360 cos(lat)/3.6 dots, and odd rows are shifted by half
        // a spacing. Example: row 25 is at latitude 1.8° and gets 100 dots.
        var bits = Convert.FromBase64String(LandMask);
        var land = new List<double>();
        var sea = new List<double>();
        var rows = 50;
        // Reference point at latitude 28 and longitude Lon0. The dots' appearance delay grows with
        // angular distance from it.
        var polar = Sphere(28, Lon0);
        var index = 0;
        for (var row = 0; row < rows; row++)
        {
            var lat = -90 + (row + 0.5) * Step;
            var count = Math.Max(1, (int)JsRound(360 * Math.Cos(lat * Rad) / Step));
            for (var col = 0; col < count; col++, index++)
            {
                var lon = -180 + (col + (row % 2 == 1 ? 0.5 : 0)) * (360d / count);
                var v = Sphere(lat, lon);
                var angle = Math.Acos(Math.Max(-1, Math.Min(1, v.Dot(polar)))) / Math.PI;
                // index is a running count across all rows. Bit index&7 of byte index>>3 decides
                // land. Dots past the end of the mask count as sea.
                var bucket = (index >> 3) < bits.Length && (bits[index >> 3] & (1 << (index & 7))) != 0 ? land : sea;
                bucket.Add(v.X);
                bucket.Add(v.Y);
                bucket.Add(v.Z);
                // The delay is 0.62 × the normalized angle from the reference point plus up to
                // 0.22 of hash jitter, so dots fill in as a ragged wave.
                bucket.Add(0.62 * angle + 0.22 * Hash(index, 7));
            }
        }
        return (land.ToArray(), sea.ToArray());
    }

    // analytic shading of the body, its halo and its light layer, resampled onto the pixel grid
    (float[] Body, float[] Light, int X0, int W) BuildSprites()
    {
        // r is the silhouette radius in pixels. The sprite side is about 3.3r, forced odd so the
        // center c falls on a pixel.
        var r = _r * _scale * Limb;
        var size = (int)Math.Ceiling(r * 3.3) | 1;
        var c = (size - 1) / 2.0;
        var body = new float[size * size * 4];
        var light = new float[size * size * 4];
        // Half-vector between the key light and the view direction (0,0,1), used for the specular
        // highlight.
        var keyUnit = new Vec3(Key.X, Key.Y, Key.Z + 1).Normalized();
        var o = 0;
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++, o += 4)
            {
                var nx = (x - c) / r;
                var ny = -(y - c) / r;
                var d2 = nx * nx + ny * ny;
                var dist = Math.Sqrt(d2);
                var along = Smooth(-0.35, 0.95, (nx * 0.86 + ny * 0.42) / (dist == 0 ? 1 : dist));
                var outside = Math.Max(0, dist - 1);
                // Two exponential falloffs outside the silhouette, biased toward one side by along
                // and faded to zero between 1.15 and 1.6 radii.
                var halo = (Math.Exp(-outside * 13) * (0.1 + 0.62 * along)
                    + Math.Exp(-outside * 3.4) * (0.03 + 0.1 * along)) * (1 - Smooth(1.15, 1.6, dist));
                double br = 0, bg = 0, bb = 0, ink = 0;
                // Includes a 1.5-pixel rim outside the unit circle so the edge pixels that clip
                // partially covers still get shading.
                if (dist < 1 + 1.5 / r)
                {
                    var nz = Math.Sqrt(Math.Max(0, 1 - d2));
                    var dL = Math.Max(0, nx * Key.X + ny * Key.Y + nz * Key.Z);
                    var eL = Math.Max(0, nx * RimLight.X + ny * RimLight.Y + nz * RimLight.Z);
                    var fr = Math.Pow(1 - nz, 2.4);
                    var spec = Math.Max(0, nx * keyUnit.X + ny * keyUnit.Y + nz * keyUnit.Z);
                    spec = Math.Pow(spec, 64) * 0.17 + Math.Pow(spec, 8) * 0.032;
                    var sea = Smooth(-0.35, 0.95, nx * 0.86 + ny * 0.42);
                    // Lambert diffuse, a Fresnel-like rim term (fr) and specular are combined with
                    // per-channel weights, giving a blue-dominant body.
                    br = 0.02 + 0.05 * dL + fr * (0.1 * sea + 0.32 * dL) + spec * 0.6;
                    bg = 0.03 + 0.072 * dL + fr * (0.4 * sea + 0.36 * dL) + spec * 0.78;
                    bb = 0.058 + 0.12 * dL + fr * (1 * sea + 0.44 * dL) + spec;
                    ink = 0.965;
                    // life is how opaque the dot light layer is here. It is brighter where the key
                    // and rim lights fall.
                    var life = Clamp01(0.2 + 0.95 * Math.Pow(dL, 0.85) + 0.85 * Math.Pow(eL, 1.3));
                    var ray = Smooth(0.18, 0.92, 0.5 + 0.58 * nx - 0.12 * ny);
                    StorePixel(light, o, 238 - 168 * ray, 243 - 91 * ray, 253 + 2 * ray, 255 * life);
                }
                // clip ramps from 1 to 0 across about one pixel at the silhouette, which
                // anti-aliases the edge.
                var clip = Clamp01((1 - dist) * r + 0.5);
                // The halo fills only what the body leaves uncovered. ink 0.965 keeps the body
                // slightly translucent.
                var haloL = Clamp01(halo) * (1 - clip * ink);
                var alpha = clip * ink + haloL;
                if (alpha > 0.002)
                    StorePixel(body, o,
                        255 * Clamp01((br * clip * ink + 0.16 * haloL) / alpha),
                        255 * Clamp01((bg * clip * ink + 0.56 * haloL) / alpha),
                        255 * Clamp01((bb * clip * ink + 1 * haloL) / alpha),
                        255 * alpha);
            }
        // The sprite is centered on a fractional pixel position. Resample moves it onto whole
        // pixels from x0, with width `width`, and that square is what DrawBodyAndDots and Render
        // treat as the body area.
        var origin = _cx * _scale - size / 2.0;
        // Example: a center at 296 px with size 229 gives origin 181.5, x0 181 and width 230.
        var x0 = (int)Math.Floor(origin);
        var width = (int)Math.Ceiling(origin + size) - x0;
        return (Resample(body, size, origin, x0, width),
            Resample(light, size, origin, x0, width), x0, width);
    }

    static float[] Resample(float[] sprite, int size, double origin, int x0, int w)
    {
        // Each output pixel samples the source at its own center, offset by the fractional origin,
        // and is weighted by its box overlap with the sprite's extent.
        var result = new float[w * w * 4];
        for (var y = 0; y < w; y++)
        {
            var oy = Overlap(origin, origin + size, x0 + y);
            for (var x = 0; x < w; x++)
            {
                var over = Overlap(origin, origin + size, x0 + x) * oy;
                if (over <= 0) continue;
                Sample(sprite, size, x0 + x + 0.5 - origin - 0.5, x0 + y + 0.5 - origin - 0.5,
                    out var r, out var g, out var b, out var a);
                var o = (y * w + x) * 4;
                result[o] = r * (float)over;
                result[o + 1] = g * (float)over;
                result[o + 2] = b * (float)over;
                result[o + 3] = a * (float)over;
            }
        }
        return result;
    }

    // 64px glow: white core fading through blue to transparent at the edge
    void BuildGlow()
    {
        // Linear gradient between four radial stops. Distance is measured from the center in
        // half-widths and clamped to 1.
        const double mid = 32;
        double[] stops = [0, 0.12, 0.35, 1];
        double[,] colours = { { 235, 245, 255, 1 }, { 170, 215, 255, 0.85 }, { 60, 140, 255, 0.32 }, { 30, 100, 255, 0 } };
        var o = 0;
        for (var y = 0; y < GlowSize; y++)
            for (var x = 0; x < GlowSize; x++)
            {
                var dist = Math.Min(1, Math.Sqrt((x + 0.5 - mid) * (x + 0.5 - mid) + (y + 0.5 - mid) * (y + 0.5 - mid)) / mid);
                var s = 0;
                while (s < stops.Length - 2 && dist > stops[s + 1]) s++;
                var k = (dist - stops[s]) / (stops[s + 1] - stops[s]);
                var a = colours[s, 3] + (colours[s + 1, 3] - colours[s, 3]) * k;
                for (var c = 0; c < 3; c++)
                {
                    var channel = colours[s, c] + (colours[s + 1, c] - colours[s, c]) * k;
                    // Colour is premultiplied by alpha and quantized to 1/255 steps.
                    _glow[o + c] = (float)(Math.Round(channel * a) / 255);
                }
                _glow[o + 3] = (float)(Math.Round(255 * a) / 255);
                o += 4;
            }
    }

    // stores a premultiplied pixel from 0..255 channel values
    static void StorePixel(float[] image, int o, double r, double g, double b, double a)
    {
        // Values are clamped to 0..255, premultiplied with rounding and quantized to 1/255, as an
        // 8-bit image would store them.
        var alpha = ClampByte(a);
        image[o] = (float)(Math.Round(ClampByte(r) * alpha / 255.0) / 255.0);
        image[o + 1] = (float)(Math.Round(ClampByte(g) * alpha / 255.0) / 255.0);
        image[o + 2] = (float)(Math.Round(ClampByte(b) * alpha / 255.0) / 255.0);
        image[o + 3] = alpha / 255f;
    }

    /// <summary>
    /// Written as !(v &gt; 0) so that NaN also maps to 0.
    /// </summary>
    static int ClampByte(double v) => !(v > 0) ? 0 : v >= 255 ? 255 : (int)Math.Round(v, MidpointRounding.ToEven);

    static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;

    /// <summary>
    /// Smoothstep between a and b. Example: Smooth(0, 0.25, 0.125) is 0.5. It requires a ≠ b.
    /// </summary>
    static double Smooth(double a, double b, double v)
    {
        var t = Clamp01((v - a) / (b - a));
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Exponential ease-out. EaseOut(0.5) is 1 - 2^-5 = 0.96875, and t = 1 is forced to exactly 1.
    /// </summary>
    static double EaseOut(double t)
    {
        t = Clamp01(t);
        return t == 1 ? 1 : 1 - Math.Pow(2, -10 * t);
    }

    /// <summary>
    /// Cubic ease-in-out with input clamped to 0..1. Example: EaseInOut(0.25) = 0.0625.
    /// </summary>
    static double EaseInOut(double t)
    {
        t = Clamp01(t);
        return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
    }

    /// <summary>
    /// Rounds halves upward, negatives included. Example: -2.5 gives -2, where Math.Round would
    /// give -2 by banker's rounding and 2.5 would give 2.
    /// </summary>
    static double JsRound(double v) => Math.Floor(v + 0.5);

    // alpha rounded to 3 places, half away from zero
    static double CssAlpha(double a) => Clamp01(Math.Round(a, 3, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Rounds to the nearest byte and saturates at 255.
    /// </summary>
    static byte ToByte(float v) => v >= 1 ? (byte)255 : (byte)(v * 255f + 0.5f);

    /// <summary>
    /// Integer mixing hash that relies on wrapping int multiplication, so it must run unchecked. It
    /// returns a deterministic value in [0, 1).
    /// </summary>
    static double Hash(int a, int b)
    {
        var h = (a + 1) * 374761393 ^ (b + 1) * 668265263;
        h = (h ^ (int)((uint)h >> 13)) * 1274126177;
        return ((uint)(h ^ (int)((uint)h >> 16))) / 4294967296.0;
    }

    static Vec3 Sphere(double lat, double lon)
    {
        // Degrees to a unit vector with y up and longitude 0 on +z. Example: Sphere(0,0) is
        // (0,0,1) and Sphere(90,0) is (0,1,0).
        var c = Math.Cos(lat * Rad);
        return new Vec3(c * Math.Sin(lon * Rad), Math.Sin(lat * Rad), c * Math.Cos(lon * Rad));
    }

    static void Rotation(double[] m, double yaw, double pitch, double roll)
    {
        // Row-major matrix: yaw about y, then pitch about x, then roll in the screen plane. Rows 0
        // and 1 give screen x and y. Row 2 is depth toward the viewer and does not depend on roll,
        // which is why facing tests read only m[6..8].
        var cy = Math.Cos(yaw);
        var sy = Math.Sin(yaw);
        var cp = Math.Cos(pitch);
        var sp = Math.Sin(pitch);
        var cr = Math.Cos(roll);
        var sr = Math.Sin(roll);
        var rx0 = cy;
        var rx1 = 0d;
        var rx2 = sy;
        var ry0 = sp * sy;
        var ry1 = cp;
        var ry2 = -sp * cy;
        m[0] = cr * rx0 - sr * ry0;
        m[1] = cr * rx1 - sr * ry1;
        m[2] = cr * rx2 - sr * ry2;
        m[3] = sr * rx0 + cr * ry0;
        m[4] = sr * rx1 + cr * ry1;
        m[5] = sr * rx2 + cr * ry2;
        m[6] = -cp * sy;
        m[7] = sp;
        m[8] = cp * cy;
    }

    /// <summary>
    /// Loop mode eases into a fixed angle and holds it. Otherwise the spin keeps running.
    /// </summary>
    double SpinAt(double t) => _loop ? LoopSpin(t) : SiteSpinAt(t);

    // eases from the starting angle to the angle at StillTime within the first LoopStart seconds
    static double LoopSpin(double t)
    {
        // The cube of k makes the ease-out. Example: t = 1.7 gives k = 0.5, leaving 12.5% of the
        // distance to cover. From LoopStart on the angle holds at the StillTime value.
        var from = SiteSpinAt(0);
        var at = SiteSpinAt(StillTime);
        var k = 1 - Math.Min(1, t / LoopStart);
        return at - (at - from) * k * k * k;
    }

    /// <summary>
    /// Steady spin plus a sinusoidal wobble and a decaying start offset. The +0.42 sin(24°) term
    /// cancels the wobble at t = 0, so SiteSpinAt(0) = -Lon0·Rad - 0.85.
    /// </summary>
    static double SiteSpinAt(double t) => -Lon0 * Rad + Spin * t
        - 0.42 * Math.Sin(Spin * t + 24 * Rad) + 0.42 * Math.Sin(24 * Rad) - 0.85 * Math.Exp(-t / 0.8);

    readonly struct Vec3(double x, double y, double z)
    {
        public readonly double X = x, Y = y, Z = z;

        /// <summary>
        /// Dot product. For unit vectors it is the cosine of the angle between them, as PickRoute
        /// and BuildDots use.
        /// </summary>
        public double Dot(Vec3 o) => X * o.X + Y * o.Y + Z * o.Z;

        public Vec3 Cross(Vec3 o) => new(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);

        /// <summary>
        /// Divides by the length, so a zero vector yields NaN components.
        /// </summary>
        public Vec3 Normalized()
        {
            var l = Math.Sqrt(X * X + Y * Y + Z * Z);
            return new Vec3(X / l, Y / l, Z / l);
        }
    }

    // lat/lon pairs of the route nodes; order matters for route picking
    static readonly double[] NodeLatLon =
    {
        55.75, 37.62, 60.17, 24.94, 52.37, 4.9, 50.11, 8.68, 51.5, -0.12, 40.4, -3.7, 41, 28.97, 25.2, 55.27,
        43.24, 76.9, 55, 82.9, 19.08, 72.88, 1.35, 103.82, 22.3, 114.17, 35.68, 139.69, -33.87, 151.21, -26.2, 28.05,
        6.5, 3.4, 30.04, 31.24, 40.71, -74, 25.76, -80.19, 34.05, -118.24, 49.28, -123.12, -23.55, -46.63, -33.45, -70.67,
        4.71, -74.07, 64.15, -21.94, 21.3, -157.86, 43.12, 131.89, -36.85, 174.76
    };

    /// <summary>
    /// Ratio of the sphere's perspective silhouette radius to _r for a camera at distance Cam,
    /// about 1.019 here.
    /// </summary>
    static readonly double Limb = Cam / Math.Sqrt(Cam * Cam - 1);
    /// <summary>
    /// Key light direction. Together with the rim light it shades the body and the dot light layer
    /// in BuildSprites.
    /// </summary>
    static readonly Vec3 Key = new Vec3(-0.52, 0.62, 0.59).Normalized();
    static readonly Vec3 RimLight = new Vec3(0.93, 0.12, 0.34).Normalized();

    // 8 fixed sub-pixel sample offsets
    static readonly double[] SampleX = { -0.1875, 0.3125, -0.4375, 0.0625, -0.0625, 0.4375, -0.3125, 0.1875 };
    /// <summary>
    /// Offsets from the pixel center, in pixels: four rows with two samples each, staggered in x.
    /// Bit i of every sample mask refers to entry i of SampleX and SampleY.
    /// </summary>
    static readonly double[] SampleY = { -0.375, -0.375, -0.125, -0.125, 0.125, 0.125, 0.375, 0.375 };

    // coverage per 8-bit sample mask, for polyline/sea-mask accumulation
    static readonly byte[] SampleBits = Enumerable.Range(0, 256)
        .Select(v => (byte)Enumerable.Range(0, SampleCount).Count(bit => (v & (1 << bit)) != 0)).ToArray();
}
