/*
 * Paints one of nine backdrop scenes into a DrawingVisual and rasterises it into a frozen 96-DPI
 * Pbgra32 bitmap. Render picks the scene by number and creates a private Scenes instance that
 * holds the drawing context, the scale k, the current fill brush and a pseudo-random seed; every
 * scene method draws through these. The primitives paint with whatever brush Color last set, so
 * each Color call must come before the shapes it colours. Scenes that draw random values first
 * reset the seed, so the same kind, size and scale give the same picture each time.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeNor;

/// <summary>
/// Top-bar backdrop scene renderers. Each renderer paints into a DrawingContext
/// at <c>w x h</c>; the caller supplies <c>k</c>, the render scale, to size
/// features and dot spacing in render space.
/// </summary>
internal sealed class Scenes
{
    /// <summary>
    /// Drawing context that all primitives paint into; it belongs to the caller of the constructor
    /// and is valid only inside Render's using block.
    /// </summary>
    private readonly DrawingContext c;
    /// <summary>
    /// Render scale that multiplies feature sizes, spacings and densities so a scene keeps its look
    /// at higher resolutions.
    /// </summary>
    private readonly double k;
    /// <summary>
    /// Current fill shared by the primitives; Color replaces it and Rect, Circle, Ellipse, Fill and
    /// FillPath all paint with it.
    /// </summary>
    private Brush _brush = Brushes.Black;
    /// <summary>
    /// State of the linear congruential generator behind Rnd; a scene sets it before its first
    /// random draw to get a repeatable layout.
    /// </summary>
    private long seed;

    /// <summary>
    /// Private so instances exist only inside Render, bound to a context that is still open.
    /// </summary>
    private Scenes(DrawingContext c, double k) { this.c = c; this.k = k; }

    /// <summary>Renders the backdrop bitmap for a scene.</summary>
    public static BitmapSource Render(int kind, int w, int h, double k = 1)
    {
        // RenderTargetBitmap needs a positive pixel size, so zero or negative sizes become one
        // pixel.
        w = Math.Max(1, w); h = Math.Max(1, h);
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            var s = new Scenes(dc, k);
            // Half the height, passed to the seasonal and night scenes; Winter, for example, keeps
            // its falling snow out of the lowest 0.6 of it.
            float band = (float)(h * 0.5);
            // An unknown kind draws nothing, which leaves a fully transparent bitmap of the
            // requested size.
            switch (kind)
            {
                case 1: s.Zebra(w, h); break;
                case 2: s.Leopard(w, h); break;
                case 3: s.Camo(w, h); break;
                case 4: s.Winter(w, h, band); break;
                case 5: s.Spring(w, h, band); break;
                case 6: s.Summer(w, h, band); break;
                case 7: s.Autumn(w, h, band); break;
                case 8: s.Night(w, h, band); break;
                case 9: s.SchoolRays(w, h); break;
            }
        }
        // At 96 DPI one device-independent unit equals one pixel, so w and h are both the drawing
        // size and the bitmap size.
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        // A frozen bitmap can no longer change and can be shared across threads.
        rtb.Freeze();
        return rtb;
    }

    /// <summary>Path builder of closed, filled figures.</summary>
    private sealed class PathBuilder
    {
        /// <summary>
        /// Nonzero filling keeps self-overlapping outlines, such as wobbly blobs, solid instead of
        /// punching holes.
        /// </summary>
        private readonly StreamGeometry _g = new() { FillRule = FillRule.Nonzero };
        /// <summary>
        /// Opened on the first MoveTo and released by Done.
        /// </summary>
        private StreamGeometryContext? _ctx;
        /// <summary>
        /// Tracks whether a figure has started, so a LineTo before any MoveTo starts the figure at
        /// that point.
        /// </summary>
        private bool _open;
        public void MoveTo(double x, double y)
        {
            _ctx ??= _g.Open();
            _ctx.BeginFigure(new Point(x, y), isFilled: true, isClosed: true);
            _open = true;
        }
        public void LineTo(double x, double y)
        {
            if (!_open) { MoveTo(x, y); return; }
            // Outlines are never stroked here, because the builder's geometry is only filled with
            // a null pen.
            _ctx!.LineTo(new Point(x, y), isStroked: false, isSmoothJoin: false);
        }
        public Geometry Done()
        {
            // Closing the context commits the figures to the geometry; freezing afterwards lets
            // the shared geometry be drawn without copying.
            _ctx?.Close();
            _ctx = null;
            _g.Freeze();
            return _g;
        }
    }

    // ---- primitives

    private double Rnd()
    {
        // Keeps the state in 32 bits. Starting from seed 0 the next state is 1013904223; shifted
        // right by 8 that is 3960563, and divided by 2^24 it gives about 0.236.
        seed = (seed * 1664525 + 1013904223) & 0xFFFFFFFFL;
        // Uses the upper 24 of the 32 state bits, giving a value in [0, 1).
        return (seed >> 8) / 16777216.0;
    }

    /// <summary>
    /// Sets the shared fill for later shapes; the packed RGB value is converted by
    /// ThemeDef.ToColor.
    /// </summary>
    private void Color(int rgb)
    {
        var b = new SolidColorBrush(ThemeDef.ToColor(rgb));
        b.Freeze();
        _brush = b;
    }

    private void Rect(double w, double h) => c.DrawRectangle(_brush, null, new Rect(0, 0, w, h));

    /// <summary>
    /// The gradient runs from the top colour at y = 0 to the bottom colour at the full height,
    /// because the brush's points are relative to the rectangle.
    /// </summary>
    private void VGrad(double w, double h, int top, int bottom)
    {
        var b = new LinearGradientBrush(ThemeDef.ToColor(top), ThemeDef.ToColor(bottom),
            new Point(0, 0), new Point(0, 1));
        b.Freeze();
        c.DrawRectangle(b, null, new Rect(0, 0, w, h));
    }

    private void FillPath(PathBuilder p) => c.DrawGeometry(_brush, null, p.Done());

    /// <summary>
    /// Takes alternating x, y values for one closed polygon; an odd trailing value is ignored.
    /// </summary>
    private void Fill(params double[] xy)
    {
        var p = new PathBuilder();
        p.MoveTo(xy[0], xy[1]);
        for (int i = 2; i + 1 < xy.Length; i += 2) p.LineTo(xy[i], xy[i + 1]);
        FillPath(p);
    }

    private void Circle(double x, double y, double r) => c.DrawEllipse(_brush, null, new Point(x, y), r, r);

    /// <summary>
    /// The angle is in radians and becomes degrees for RotateTransform, turning the ellipse about
    /// its own centre.
    /// </summary>
    private void Ellipse(double cx, double cy, double rx, double ry, double rot)
    {
        c.PushTransform(new RotateTransform(rot * 180 / Math.PI, cx, cy));
        c.DrawEllipse(_brush, null, new Point(cx, cy), rx, ry);
        c.Pop();
    }

    /// <summary>Thick segment drawn as a filled quad.</summary>
    private void Bar(double x1, double y1, double x2, double y2, double w)
    {
        // The unit normal scaled to half the width gives the quad's corners. For (0,0) to (10,0)
        // with w = 4, (nx, ny) is (0, 2) and the corners are (0,2), (10,2), (10,-2), (0,-2).
        double dx = x2 - x1, dy = y2 - y1, len = Math.Sqrt(dx * dx + dy * dy);
        // Avoids dividing by zero; a zero-length bar then has zero offsets and collapses to a
        // point.
        if (len == 0) len = 1;
        double nx = -dy / len * w / 2, ny = dx / len * w / 2;
        Fill(x1 + nx, y1 + ny, x2 + nx, y2 + ny, x2 - nx, y2 - ny, x1 - nx, y1 - ny);
    }

    /// <summary>Closed wobbly blob, optionally squashed (leopard spots).</summary>
    private void Blob(double cx, double cy, double r, int n, double irr, double squash)
    {
        // Three random phases make each blob's outline different, which also advances the shared
        // seed.
        double p1 = Rnd() * 6.28, p2 = Rnd() * 6.28, p3 = Rnd() * 6.28;
        var p = new PathBuilder();
        for (int i = 0; i < n; i++)
        {
            double a = i * 6.283 / n;
            // The three sine weights add up to 1.1, so the radius stays within r(1 ± 1.1·irr).
            // With irr 0.35 that is about 0.62r to 1.39r.
            double rr = r * (1 + irr * (0.6 * Math.Sin(2 * a + p1) + 0.3 * Math.Sin(3 * a + p2) + 0.2 * Math.Sin(5 * a + p3)));
            // A squash below 1 flattens the blob vertically.
            double x = cx + Math.Cos(a) * rr, y = cy + Math.Sin(a) * rr * squash;
            if (i == 0) p.MoveTo(x, y); else p.LineTo(x, y);
        }
        FillPath(p);
    }

    /// <summary>6-armed crystal: arms with forked branches.</summary>
    private void Flake(double cx, double cy, double r)
    {
        Color(0xFFFFFF);
        // Arm width grows with r but never drops below 1.2, so small flakes stay visible.
        double w = Math.Max(1.2, r * 0.16);
        for (int i = 0; i < 6; i++)
        {
            double a = i * Math.PI / 3;
            Bar(cx, cy, cx + Math.Cos(a) * r, cy + Math.Sin(a) * r, w);
            // Each arm gets a pair of branches at half length, each 0.32r long, and a pair at
            // three quarters, each 0.22r long, splayed ±45° off the arm.
            foreach (double f in new[] { 0.5, 0.75 })
            {
                double bx = cx + Math.Cos(a) * r * f, by = cy + Math.Sin(a) * r * f;
                double fl = f == 0.5 ? r * 0.32 : r * 0.22;
                for (int s = -1; s <= 1; s += 2)
                {
                    double fa = a + s * Math.PI / 4;
                    Bar(bx, by, bx + Math.Cos(fa) * fl, by + Math.Sin(fa) * fl, w * 0.85);
                }
            }
        }
        // Fills the hub where the six arms meet.
        Circle(cx, cy, w * 0.9);
    }

    private void Star(double cx, double cy, double r1, double r2, int n, int col, double rot)
    {
        Color(col);
        var p = new PathBuilder();
        for (int i = 0; i < 2 * n; i++)
        {
            // Outer and inner radii alternate every π/n, so n = 5 gives ten vertices 36° apart.
            double rr = i % 2 == 0 ? r1 : r2, a = rot + i * Math.PI / n;
            double x = cx + Math.Cos(a) * rr, y = cy + Math.Sin(a) * rr;
            if (i == 0) p.MoveTo(x, y); else p.LineTo(x, y);
        }
        FillPath(p);
    }

    /// <summary>5-petal flower with a yellow center.</summary>
    private void Flower(double cx, double cy, double r, int petal, double rot)
    {
        Color(petal);
        for (int i = 0; i < 5; i++)
        {
            double a = rot + i * 2 * Math.PI / 5;
            // Each petal sits 0.55r out along its angle and is rotated by that angle, so its long
            // axis points away from the centre.
            Ellipse(cx + Math.Cos(a) * r * 0.55, cy + Math.Sin(a) * r * 0.55, r * 0.55, r * 0.38, a);
        }
        Color(0xFFD54F);
        Circle(cx, cy, r * 0.28);
    }

    /// <summary>Tapering bladed leaf with a midrib, rotated by ang.</summary>
    private void Leaf(double cx, double cy, double l, double ang, int col)
    {
        int S = 14;
        double cos = Math.Cos(ang), sin = Math.Sin(ang);
        var p = new PathBuilder();
        for (int i = 0; i <= S; i++)
        {
            double u = (double)i / S;
            // Half-width is zero at both tips (u = 0 and 1) and widest mid-blade, with a 12%
            // ripple from the sin(6πu) term that serrates the edge.
            double wdt = l * 0.42 * Math.Pow(Math.Sin(Math.PI * u), 0.9) * (1 + 0.12 * Math.Sin(6 * Math.PI * u));
            double x = (u - 0.5) * l, yy = -wdt;
            // Rotates the local point (x, yy) by ang about the centre; the first loop traces one
            // edge tip to tip.
            double gx = cx + x * cos - yy * sin, gy = cy + x * sin + yy * cos;
            if (i == 0) p.MoveTo(gx, gy); else p.LineTo(gx, gy);
        }
        // The second loop walks back along the mirrored edge so the outline closes without
        // crossing itself.
        for (int i = S; i >= 0; i--)
        {
            double u = (double)i / S;
            double wdt = l * 0.42 * Math.Pow(Math.Sin(Math.PI * u), 0.9) * (1 + 0.12 * Math.Sin(6 * Math.PI * u));
            double x = (u - 0.5) * l, y = wdt;
            p.LineTo(cx + x * cos - y * sin, cy + x * sin + y * cos);
        }
        Color(col);
        FillPath(p);
        Color(0x3E2410);
        // The midrib runs from 0.62l behind the centre to 0.4l ahead of it, so it sticks out past
        // the tip at -0.5l as a short stem.
        Bar(cx - l * 0.62 * cos, cy - l * 0.62 * sin, cx + l * 0.4 * cos, cy + l * 0.4 * sin, Math.Max(1, l * 0.06));
    }

    /// <summary>Crescent traced as the outer arc followed by the inner arc back.</summary>
    private void Crescent(double cx, double cy, double r, double d, int col)
    {
        // Half the angle at which this circle meets the same circle shifted right by d. For r = 14
        // and d = 7.7 this is atan2(13.46, 3.85) ≈ 1.29 rad. The Max keeps the square root real
        // when d exceeds 2r.
        double a = Math.Atan2(Math.Sqrt(Math.Max(0, r * r - (d / 2) * (d / 2))), d / 2);
        int S = 40;
        var p = new PathBuilder();
        for (int i = 0; i <= S; i++) // outer arc
        {
            // Runs the long way around the main circle, from a to 2π - a, skipping the part
            // covered by the shifted circle.
            double ang = a + (2 * Math.PI - 2 * a) * i / S;
            double x = cx + Math.Cos(ang) * r, y = cy + Math.Sin(ang) * r;
            if (i == 0) p.MoveTo(x, y); else p.LineTo(x, y);
        }
        for (int i = 0; i <= S; i++) // inner arc
        {
            // Returns along the shifted circle from π + a to π - a, carving the bite out of the
            // disc.
            double ang = Math.PI + a - i * (2 * a) / S;
            p.LineTo(cx + d + Math.Cos(ang) * r, cy + Math.Sin(ang) * r);
        }
        Color(col);
        FillPath(p);
    }

    /// <summary>Three-ball snowman standing on baseline b0, charcoal face,
    /// orange nose, twig arms and a crimson scarf. s = size scale.</summary>
    private void Snowman(double x, double b0, double s)
    {
        double r0 = 15 * s, r1 = 11 * s, r2 = 8.5 * s;
        // Each ball's centre sits one radius above the top of the ball below, less 4s and 3s, so
        // the balls overlap instead of just touching.
        double cy0 = b0 - r0, cy1 = cy0 - r0 - r1 + 4 * s, cy2 = cy1 - r1 - r2 + 3 * s;
        Color(0x5D4037);
        // Arms are drawn before the balls so the body hides their inner ends.
        Bar(x - r1 * 0.8, cy1, x - r1 * 2.1, cy1 - r1 * 0.9, 2.2 * s);
        Bar(x + r1 * 0.8, cy1, x + r1 * 2.1, cy1 - r1 * 1.0, 2.2 * s);
        foreach (var (cy, r) in new[] { (cy0, r0), (cy1, r1), (cy2, r2) })
        {
            Color(0xB9CFE0);
            // A bluish disc offset down and right, drawn before each white ball, gives the ball a
            // shadow.
            Circle(x + 1.2 * s, cy + 1.2 * s, r);
            Color(0xFFFFFF);
            Circle(x, cy, r);
        }
        Color(0xD32F2F);
        // Scarf band across the neck, then its hanging tail.
        Bar(x - r1 * 0.95, cy1 - r1 * 0.72, x + r1 * 0.95, cy1 - r1 * 0.72, 3.2 * s);
        Bar(x + r1 * 0.4, cy1 - r1 * 0.7, x + r1 * 0.75, cy1 + r1 * 0.25, 3 * s);
        Color(0x212121);
        // Hat brim, then the tapered crown above it.
        Fill(x - r2 * 1.15, cy2 - r2 * 0.7, x + r2 * 1.15, cy2 - r2 * 0.7,
             x + r2 * 1.15, cy2 - r2 * 0.95, x - r2 * 1.15, cy2 - r2 * 0.95);
        Fill(x - r2 * 0.7, cy2 - r2 * 0.9, x + r2 * 0.7, cy2 - r2 * 0.9,
             x + r2 * 0.62, cy2 - r2 * 2.0, x - r2 * 0.62, cy2 - r2 * 2.0);
        Circle(x - r2 * 0.35, cy2 - r2 * 0.15, 1.3 * s);
        Circle(x + r2 * 0.35, cy2 - r2 * 0.15, 1.3 * s);
        Color(0xFB8C00);
        // Carrot nose: a triangle pointing right from the centre of the face.
        Fill(x, cy2 + r2 * 0.05, x, cy2 + r2 * 0.35, x + r2 * 0.95, cy2 + r2 * 0.22);
        Color(0x212121);
        // Three buttons running down the middle ball.
        for (int i = 0; i < 3; i++) Circle(x, cy1 - r1 * 0.15 + i * r1 * 0.42, 1.4 * s);
    }

    /// <summary>3-tier conifer with trunk and snow caps standing on baseline b0.</summary>
    private void Pine(double x, double b0, double hgt, int col)
    {
        Color(0x5D4037);
        Bar(x, b0, x, b0 - hgt * 0.25, hgt * 0.1);
        Color(col);
        for (int i = 0; i < 3; i++)
        {
            // Tiers shrink and rise: half-widths 0.45, 0.35 and 0.25 of the height, with bases at
            // 0.18, 0.42 and 0.66 and apexes 0.42 above each base.
            double half = hgt * (0.45 - i * 0.1), y0 = b0 - hgt * (0.18 + i * 0.24);
            Fill(x - half, y0, x + half, y0, x, y0 - hgt * 0.42);
        }
        Color(0xFFFFFF);
        // A white triangle from 0.78 to 0.95 of the height caps the top tier with snow.
        Fill(x - hgt * 0.12, b0 - hgt * 0.78, x + hgt * 0.12, b0 - hgt * 0.78, x, b0 - hgt * 0.95);
    }

    /// <summary>Filled sine band closed along the bottom edge.</summary>
    private PathBuilder Wave(double w, double h, double y0, double amp, double period, double phase, double step)
    {
        var p = new PathBuilder();
        // Starting and ending on the bottom edge makes the closed figure fill everything below the
        // wave.
        p.MoveTo(0, h);
        // Samples one step past the right edge so the curve reaches it even when w is not a
        // multiple of the step.
        for (double x = 0; x <= w + step; x += step) p.LineTo(x, y0 + amp * Math.Sin(x / period + phase));
        p.LineTo(w, h);
        return p;
    }

    // ---- the scenes

    private void Zebra(int w, int h)
    {
        Color(0xF6F6F3); Rect(w, h);
        Color(0x141414);
        double wavelen = 44 * k, thick = 8 * k, wob = 9 * k;
        // Stripes slope down 0.38 units per unit of x, so starting 0.4·w/wavelen rows above zero,
        // plus two spare rows, fills the top-right corner. Rows continue until a stripe starts
        // below the bottom.
        for (int i = -(int)Math.Ceiling(w * 0.4 / wavelen) - 2; i * wavelen < h + wavelen; i++)
        {
            var p = new PathBuilder();
            // Per-stripe base thickness between 0.22 and 0.50 of the wavelength, fixed for each
            // row by sin(i·2.3).
            double center = wavelen * (0.36 + 0.14 * Math.Sin(i * 2.3));
            bool first = true;
            for (double x = 0; x <= w + thick; x += thick)
            {
                double T = i * wavelen + x * 0.38 + wob * Math.Sin(x / (70 * k) + i * 1.7);
                if (first) { p.MoveTo(x, T); first = false; } else p.LineTo(x, T);
            }
            // Begins at the last multiple of thick not above w + thick, which is the forward
            // loop's last x, so the lower edge runs back over the same columns.
            for (double x = Math.Floor((w + thick) / thick) * thick; x >= 0; x -= thick)
            {
                double T = i * wavelen + x * 0.38 + wob * Math.Sin(x / (70 * k) + i * 1.7);
                // The lower edge is the upper edge moved down by 75–100% of the base thickness, so
                // the stripe width swells and narrows along x.
                p.LineTo(x, T + center * (0.75 + 0.25 * Math.Sin(x / (55 * k) + i)));
            }
            FillPath(p);
        }
    }

    private void Leopard(int w, int h)
    {
        VGrad(w, h, 0xE0A95E, 0xC98A3E);
        seed = 20261122;
        int[] melanin = { 0xE8B670, 0xDDA65D, 0xD49B52, 0xC88D45, 0xB97E38 };
        // First coat of fur: about one strand per 16 square pixels at k = 1; dividing by k² keeps
        // the density per feature the same at any scale.
        Strands(w, h, (int)(w * h / 16 / (k * k)), melanin, 5, 11);
        int ring = 0x1B110A;
        int[] fills = { 0xB06C2A, 0xA9652A, 0xBA7632 };
        double cell = 66 * k;
        // Starting at -1 and overrunning by one cell lets jittered spots near the edges spill in
        // from outside.
        for (int j = -1; j * cell < h + cell; j++)
            for (int i = -1; i * cell < w + cell; i++)
            {
                // Odd rows, including row -1 because -1 % 2 is -1, shift half a cell to stagger
                // the grid.
                double off = j % 2 != 0 ? cell / 2 : 0;
                double px = i * cell + off + (Rnd() - 0.5) * cell * 0.55;
                double py = j * cell + (Rnd() - 0.5) * cell * 0.55;
                // About 18% of cells get a small solid dark spot instead of a rosette.
                if (Rnd() < 0.18) { Color(ring); Blob(px, py, cell * (0.07 + Rnd() * 0.06), 12, 0.35, 0.85); }
                else
                {
                    double R = cell * (0.24 + Rnd() * 0.1);
                    // The cast stays below 3 for Rnd values under 1; the % 3 keeps the index in
                    // range regardless.
                    Color(fills[(int)(Rnd() * 3) % 3]); Blob(px, py, R * 0.85, 14, 0.25, 0.85);
                    int petals = 3 + (int)(Rnd() * 3);
                    // 3 to 5 petal arcs share the circle equally, starting at a random angle.
                    double a0 = Rnd() * 6.28, step = 6.283 / petals;
                    for (int p = 0; p < petals; p++)
                    {
                        // Trimming 4–14% from each petal's start and 6–20% from its end leaves
                        // uneven gaps between the arcs of a rosette.
                        double aa = a0 + p * step + step * (0.04 + Rnd() * 0.1);
                        double bb = a0 + (p + 1) * step - step * (0.06 + Rnd() * 0.14);
                        Arc(px, py, R * (1.05 + Rnd() * 0.15), R * (0.42 + Rnd() * 0.2), aa, bb, ring);
                    }
                    if (Rnd() < 0.5) { Color(ring); Blob(px + (Rnd() - 0.5) * R * 0.6, py + (Rnd() - 0.5) * R * 0.5, R * 0.12, 10, 0.3, 0.85); }
                }
            }
        Color(ring);
        // About 2.2 tiny specks per cell area, scattered without the grid.
        int extra = (int)(w * h / (cell * cell) * 2.2);
        for (int e = 0; e < extra; e++) Blob(Rnd() * w, Rnd() * h, cell * (0.02 + Rnd() * 0.03), 10, 0.35, 0.85);
        // A sparser, shorter second coat of strands drawn over the spots.
        Strands(w, h, (int)(w * h / 60 / (k * k)), new[] { 0xDDA65D, 0xD49B52, 0xC88D45 }, 3, 8);
    }

    /// <summary>Short straight hair strokes in randomly picked tones.</summary>
    private void Strands(int w, int h, int n, int[] tones, double lmin, double lmax)
    {
        Pen[] pens = new Pen[tones.Length];
        for (int t = 0; t < tones.Length; t++)
        {
            var b = new SolidColorBrush(ThemeDef.ToColor(tones[t])); b.Freeze();
            // Pens are built once per tone and frozen; width follows k but never drops below one
            // pixel.
            pens[t] = new Pen(b, Math.Max(1, k)); pens[t].Freeze();
        }
        for (int i = 0; i < n; i++)
        {
            double x = Rnd() * w, py = Rnd() * h;
            double len = (lmin + Rnd() * (lmax - lmin)) * k;
            // 1.25 rad ±0.3 rad, so with y pointing down every strand slants down and to the
            // right.
            double ang = 1.25 + (Rnd() - 0.5) * 0.6;
            c.DrawLine(pens[(int)(Rnd() * tones.Length) % tones.Length], new Point(x, py),
                new Point(x + Math.Cos(ang) * len, py + Math.Sin(ang) * len));
        }
    }

    /// <summary>Rosette petal band from angle a0 to a1, tapered at both ends.</summary>
    private void Arc(double cx, double cy, double r, double th, double a0, double a1, int col)
    {
        int S = 12;
        var o = new PathBuilder();
        // The inner edge points are stored so they can be traced in reverse after the outer edge.
        double[] ix = new double[S + 1], iy = new double[S + 1];
        for (int i = 0; i <= S; i++)
        {
            double f = (double)i / S;
            double a = a0 + (a1 - a0) * f;
            // Band thickness is 45% of th at both ends and th in the middle.
            double taper = th * (0.45 + 0.55 * Math.Sin(Math.PI * f));
            // Seeding the wobble with the centre coordinates gives rosettes at different spots
            // different ripples.
            double wob = 1 + 0.14 * Math.Sin(a * 3 + cx) + 0.06 * Math.Sin(a * 5 + cy);
            double x = cx + Math.Cos(a) * r * wob, y = cy + Math.Sin(a) * r * 0.85 * wob;
            if (i == 0) o.MoveTo(x, y); else o.LineTo(x, y);
            // The inner edge sits taper units inside the outer edge and gets the same 0.85
            // vertical squash, so the band keeps an even shape.
            ix[i] = cx + Math.Cos(a) * (r * wob - taper);
            iy[i] = cy + Math.Sin(a) * (r * wob - taper) * 0.85;
        }
        for (int i = S; i >= 0; i--) o.LineTo(ix[i], iy[i]);
        Color(col);
        FillPath(o);
    }

    private void Camo(int w, int h)
    {
        Color(0x6B7445); Rect(w, h);
        seed = 4242;
        // Each entry holds a colour and a density factor; the colour is cast back to an int when
        // used. Later layers paint over earlier ones.
        double[][] layers = { new[] { 0x4A5530, 1.0 }, new[] { 0x5B4A32, 0.9 }, new[] { 0x8C8A5E, 0.6 }, new[] { 0x23261A, 0.7 } };
        double[] small = { 16, 14, 12, 8 }, big = { 30, 28, 22, 16 };
        foreach (var L in layers)
        {
            Color((int)L[0]);
            // Patches per layer: area divided by (40k)² times the factor. For a 400×40 bitmap at k
            // = 1 the first layer gets 10.
            int count = (int)(w * h / Math.Pow(40 * k, 2) * L[1]);
            for (int i = 0; i < count; i++)
            {
                double cx = Rnd() * w, cy = Rnd() * h;
                // The layer's position in the array picks its radius range from small and big, so
                // later layers have smaller patches.
                double r = (small[Array.IndexOf(layers, L)] + Rnd() * (big[Array.IndexOf(layers, L)] - small[Array.IndexOf(layers, L)])) * k;
                // Each patch is two or three overlapping blobs, giving ragged outlines.
                int cells = 2 + (int)(Rnd() * 2);
                for (int j = 0; j < cells; j++)
                    Blob(cx + (Rnd() - 0.5) * r * 1.2, cy + (Rnd() - 0.5) * r * 0.8, r * (0.6 + Rnd() * 0.4), 16, 0.32, 0.8);
            }
        }
    }

    private void Winter(int w, int h, float band)
    {
        VGrad(w, h, 0x5E9BCB, 0xBFDDF2);
        seed = 0x4C9;
        int n = (int)(w * h / Math.Pow(34 * k, 2));
        for (int i = 0; i < n; i++)
        {
            // Snow stays out of the lowest 0.6·band, where the ground and figures are drawn.
            double x = Rnd() * w, y = Rnd() * (h - band * 0.6);
            // 45% of items are crystal flakes, 3–10 scaled units across in radius; the rest are
            // small dots.
            if (Rnd() < 0.45) Flake(x, y, (4 + Rnd() * 6) * k);
            else { Color(0xFFFFFF); Circle(x, y, (0.8 + Rnd() * 1.4) * k); }
        }
        double ground = h - 14 * k;
        // Rebuilt for each use because Done freezes the builder's geometry; both calls give the
        // same outline, since nothing in it is random.
        PathBuilder Ground()
        {
            var p = new PathBuilder();
            p.MoveTo(0, h);
            for (int i = 0; i <= 40; i++)
            {
                double x = w * i / 40.0;
                p.LineTo(x, ground + 3 * k * Math.Sin(x / (38 * k)) + 2 * k * Math.Sin(x / (13 * k)));
            }
            p.LineTo(w, h);
            return p;
        }
        Color(0xDCEAF5);
        // The first, bluish copy is shifted down 2k so a thin shadow line shows under the white
        // snow.
        c.PushTransform(new TranslateTransform(0, 2 * k));
        FillPath(Ground());
        c.Pop();
        Color(0xF8FBFF);
        FillPath(Ground());
        Pine(24 * k, ground + 4 * k, 30 * k, 0x2E7D32);
        Pine(48 * k, ground + 3 * k, 22 * k, 0x388E3C);
        // The snowman stands 3k above the bottom, 60k in from the right edge.
        Snowman(w - 60 * k, h - 3 * k, 0.6 * k);
    }

    private void Spring(int w, int h, float band)
    {
        VGrad(w, h, 0xF7C1D6, 0xFFEFF5);
        seed = 0x13B;
        int[] petal = { 0xFFFFFF, 0xF06292, 0xF8BBD0, 0xEC407A, 0xFCE4EC };
        int n = (int)(w * h / Math.Pow(36 * k, 2));
        for (int i = 0; i < n; i++)
        {
            double x = Rnd() * w, y = Rnd() * h;
            // 60% of items are whole flowers with random petal colour and rotation; the rest are
            // single drifting petals.
            if (Rnd() < 0.6) Flower(x, y, (5 + Rnd() * 6) * k, petal[(int)(Rnd() * 5) % 5], Rnd() * 6);
            else { Color(petal[(int)(Rnd() * 5) % 5]); Ellipse(x, y, 3 * k, 1.8 * k, Rnd() * 6); }
        }
        double stemY = h - 12 * k;
        var xs = new double[30]; var ys = new double[30];
        // Thirty points along a gently waving branch that rises about 4k from left to right.
        for (int i = 0; i < 30; i++)
        {
            xs[i] = w * i / 29.0;
            ys[i] = stemY + 5 * k * Math.Sin(xs[i] / (70 * k)) - 4 * k * (xs[i] / w);
        }
        Color(0x6D4C41);
        // Consecutive bars share end points, so the segments join into one thick branch.
        for (int i = 1; i < 30; i++) Bar(xs[i - 1], ys[i - 1], xs[i], ys[i], 4 * k); // thick joined stem
        int seen = 0;
        // Every third point from index 2 gets a twig; seen counts the twigs, so their sides
        // alternate starting with upward.
        for (int i = 2; i < 30; i += 3, seen++)
        {
            double x = xs[i], y = ys[i];
            double side = seen % 2 == 1 ? -1 : 1;
            Color(0x6D4C41);
            Bar(x, y, x + 10 * k, y - side * 10 * k, 2.2 * k);
            Color(0x81C784);
            // The leaf sits on the opposite side of the branch from the twig.
            Ellipse(x - 6 * k, y + side * 5 * k, 6 * k, 3 * k, side * 0.6);
            for (int p = 0; p < 3; p++)
                Flower(x + (3 + p * 6) * k, y - side * (5 + p * 4) * k, (7 + Rnd() * 3) * k,
                    petal[(seen + p) % 5], Rnd() * 6);
        }
    }

    private void Summer(int w, int h, float band)
    {
        int[] bands = { 0xFFC107, 0xFF9800, 0xF4511E, 0xFFB300, 0xE53935, 0xFB8C00 };
        Color(0xFFB300); Rect(w, h);
        double wav = 46 * k;
        // row places the bands and starts far enough above zero to cover the top-right corner,
        // since bands slope down 0.42 per unit of x; i counts from 0 to pick colours.
        int row = -(int)Math.Ceiling(w * 0.5 / wav) - 2;
        for (int i = 0; row * wav < h + wav; i++, row++)
        {
            var p = new PathBuilder();
            bool first = true;
            for (double x = 0; x <= w + 8 * k; x += 8 * k)
            {
                double y = row * wav + x * 0.42 + 8 * k * Math.Sin(x / (60 * k) + row);
                if (first) { p.MoveTo(x, y); first = false; } else p.LineTo(x, y);
            }
            for (double x = Math.Floor((w + 8 * k) / (8 * k)) * 8 * k; x >= 0; x -= 8 * k)
                p.LineTo(x, row * wav + x * 0.42 + 8 * k * Math.Sin(x / (60 * k) + row) + wav + 1);
            Color(bands[((i % bands.Length) + bands.Length) % bands.Length]);
            FillPath(p);
        }
        // Sun centre 40k from the right at mid-height; the radius is capped at 0.3h so the rays
        // fit short bitmaps.
        double sx = w - 40 * k, sy = h * 0.5, rad = Math.Min(14 * k, h * 0.3);
        Color(0xFFF176);
        for (int j = 0; j < 12; j++)
        {
            double a = j * Math.PI / 6;
            // Each ray is a triangle: base points ±0.12 rad apart at 1.05 radii, tip at 1.6 radii.
            // Twelve rays lie 30° apart.
            Fill(sx + Math.Cos(a - 0.12) * rad * 1.05, sy + Math.Sin(a - 0.12) * rad * 1.05,
                 sx + Math.Cos(a) * rad * 1.6, sy + Math.Sin(a) * rad * 1.6,
                 sx + Math.Cos(a + 0.12) * rad * 1.05, sy + Math.Sin(a + 0.12) * rad * 1.05);
        }
        Color(0xFFA000); Circle(sx, sy, rad);
        Color(0xFFEB3B); Circle(sx, sy, rad * 0.88);
        // Two wave layers along the bottom edge, the lower one phase-shifted by 1.5.
        Color(0xE65100);
        FillPath(Wave(w, h, h - 10 * k, 3 * k, 16 * k, 0, 4 * k));
        Color(0xBF360C);
        FillPath(Wave(w, h, h - 5 * k, 3 * k, 16 * k, 1.5, 4 * k));
    }

    private void Autumn(int w, int h, float band)
    {
        VGrad(w, h, 0xD6B286, 0xBD9161);
        seed = 1125;
        int[] hues = { 0x5D3A1A, 0x7B4A1E, 0xB8860B, 0xC99A06, 0x8B4513, 0xA0522D };
        {
            // Scattered leaves: one per (38k)² of area.
            int scattered = (int)(w * h / Math.Pow(38 * k, 2));
            for (int i = 0; i < scattered; i++)
                Leaf(Rnd() * w, Rnd() * h, (12 + Rnd() * 12) * k, Rnd() * 6.28, hues[(int)(Rnd() * 6) % 6]);
        }
        {
            // Ground pile: 90 leaves for every 500k of width, independent of height.
            int pile = (int)(90 * w / (500 * k));
            for (int i = 0; i < pile; i++)
            {
                // Raising Rnd to the power 1.6 pushes values toward 0, so leaves crowd the bottom
                // edge; Rnd 0.5 gives 0.33, which is 4.6k up.
                double x = Rnd() * w, y = h - Math.Pow(Rnd(), 1.6) * 14 * k;
                Leaf(x, y, (10 + Rnd() * 8) * k, Rnd() * 6.28, hues[(int)(Rnd() * 6) % 6]);
            }
        }
    }

    private void SchoolRays(int w, int h)
    {
        VGrad(w, h, 0xE8262C, 0xB8161C);
        // White at alpha 46 of 255, about 18% opacity, so the rays lighten the red gradient.
        _brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(46, 255, 255, 255));
        _brush.Freeze();
        // The rays radiate from a point 40k below the bottom centre, so only their upper parts
        // show.
        double ox = w / 2.0, oy = h + 40 * k;
        // The distance from the origin to a top corner plus 10, so every ray reaches past the
        // edges.
        double length = Math.Sqrt(w * w / 4.0 + oy * oy) + 10;
        const int fans = 34;
        for (int i = 0; i < fans; i++)
        {
            // Angles from π to 2π point upward with y down; the half-slot offset centres each ray
            // in its slot.
            double a = Math.PI + (i + 0.5) * Math.PI / fans;
            // Each ray covers 84% of its angular slot, 0.42 on each side, leaving gaps between
            // rays; rays start 30k from the origin.
            double spread = Math.PI / fans * 0.42, r0 = 30 * k, r1 = length;
            Fill(ox + Math.Cos(a - spread) * r0, oy + Math.Sin(a - spread) * r0,
                 ox + Math.Cos(a) * r1, oy + Math.Sin(a) * r1,
                 ox + Math.Cos(a + spread) * r0, oy + Math.Sin(a + spread) * r0);
        }
        Color(0x2B8FD6);
        // A 4k-high blue strip along the bottom edge.
        c.DrawRectangle(_brush, null, new Rect(0, h - 4 * k, w, 4 * k));
    }

    private void Night(int w, int h, float band)
    {
        VGrad(w, h, 0x0D1F4A, 0x020409);
        seed = 2200;
        {
            // Sky items: one per (22k)² of area, kept above the lowest 8k.
            int n = (int)(w * h / Math.Pow(22 * k, 2));
            for (int i = 0; i < n; i++)
            {
                double x = Rnd() * w, y = Rnd() * (h - 8 * k), pick = Rnd();
                int col = Rnd() < 0.7 ? 0xFFFFFF : 0xFFF3B0;
                // 12% are four-point sparkles at a random rotation, 8% are five-point stars with
                // rotation -π/2 so one point faces up, and the rest are dots. Seven in ten are
                // white.
                if (pick < 0.12) Star(x, y, (4 + Rnd() * 3) * k, 1.4 * k, 4, col, Rnd());
                else if (pick < 0.2) Star(x, y, (3.5 + Rnd() * 2) * k, 1.6 * k, 5, col, -Math.PI / 2);
                else { Color(col); Circle(x, y, (0.6 + Rnd() * 1.1) * k); }
            }
        }
        // Moon radius is capped at 0.32h; the bite circle is offset by 0.55R.
        double R = Math.Min(14 * k, h * 0.32);
        Crescent(w - 50 * k, h * 0.45, R, R * 0.55, 0xFFF3B0);
        // Silhouette dune: sine peaks over a smaller wobble, filled from bottom.
        {
            var p = new PathBuilder();
            p.MoveTo(0, h);
            for (double x = 0; x <= w + 5 * k; x += 5 * k)
                p.LineTo(x, h - 5 * k - 3 * k * Math.Sin(x / (50 * k)) - 2 * k * Math.Sin(x / (21 * k)));
            p.LineTo(w, h);
            Color(0x000000);
            FillPath(p);
        }
    }
}
