/*
 * Supplies the board's background brush: plain white, or a kraft-paper texture built on first
 * request and reused after that. MakeKraft sums several noise layers into a brightness offset per
 * pixel and maps it onto a fixed tan base colour. It then wraps the result in a frozen, tiled
 * ImageBrush. Every layer wraps around the tile edges, so neighbouring tiles join without seams.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NorbeNor;

public static class Paper
{
    public const string White = "Beyaz";
    public const string Kraft = "Kraft kâğıt";
    public static readonly string[] All = { White, Kraft };

    static Brush? _kraft;
    /// <summary>
    /// Any name other than Kraft, including an unknown one, gives white.
    /// </summary>
    public static Brush Brush(string name) => name == Kraft ? _kraft ??= MakeKraft() : Brushes.White;

    /// <summary>Kraft desen üretici — tek seferlik, döşenebilir.</summary>
    static Brush MakeKraft()
    {
        // A fixed seed makes the texture identical on every run.
        var rnd = new Random(20261208);
        const int N = 384;
        var pix = new double[N * N];

        // Yumuşak (bulanık) gürültü: altı ölçekte düğüm ızgaralarının enterpolasyonu.
        // Böylece kâğıdın sarı-hardal benekleri yuvarlak ve dağınık çıkar (noktalı değil).
        foreach (var (k, amp) in new[] { (3, 5.0), (6, 4.0), (12, 3.0), (24, 2.2), (48, 1.6), (96, 1.2) })
        {
            var node = new double[k, k];
            for (int y = 0; y < k; y++) for (int x = 0; x < k; x++) node[y, x] = rnd.NextDouble() * 2 - 1;
            // sc is the number of pixels per node cell. For k = 3 it is 128, so pixel 200 gives fx
            // = 1.5625, x0 = 1 and a smoothed weight for 0.5625.
            double sc = N / (double)k;
            for (int py = 0; py < N; py++)
            {
                double fy = py / sc; int y0 = (int)fy; double ty = Smooth(fy - y0);
                for (int px = 0; px < N; px++)
                {
                    double fx = px / sc; int x0 = (int)fx; double tx = Smooth(fx - x0);
                    // Indices wrap with % k, so the last cell blends back toward the first node
                    // and the noise tiles.
                    double a = node[x0 % k, y0 % k], b = node[(x0 + 1) % k, y0 % k];
                    double c = node[x0 % k, (y0 + 1) % k], d = node[(x0 + 1) % k, (y0 + 1) % k];
                    pix[py * N + px] += amp * Lerp(Lerp(a, b, tx), Lerp(c, d, tx), ty);
                }
            }
        }

        // İnce pamuk lifleri (dalgalı) ve seyrek nokta lekeleri
        for (int i = 0; i < N * N; i++) pix[i] += (rnd.NextDouble() * 2 - 1) * 4.5;
        for (int s = 0; s < 900; s++)
        {
            double x = rnd.NextDouble() * N, y = rnd.NextDouble() * N, ang = rnd.NextDouble() * Math.PI * 2;
            // About 60% of fibres darken and the rest lighten, each by 4 to 13 units.
            double len = 5 + rnd.NextDouble() * 26, amp = (rnd.NextDouble() < 0.6 ? -1 : 1) * (4 + rnd.NextDouble() * 9);
            for (double t = 0; t < len; t += 0.7)
            {
                ang += (rnd.NextDouble() - 0.5) * 0.25;
                x += Math.Cos(ang) * 0.7; y += Math.Sin(ang) * 0.7;
                // This also wraps negative coordinates: x = -3.2 gives -3 % 384 = -3, then +384 =
                // 381.
                int px = ((int)x % N + N) % N, py = ((int)y % N + N) % N;
                // The weight is 1 at the middle of a fibre and falls to 0.5 at its ends.
                pix[py * N + px] += amp * (1 - Math.Abs(t / len - 0.5));
            }
        }
        for (int s = 0; s < 260; s++)
        {
            int x = rnd.Next(N), y = rnd.Next(N);
            double amp = -(8 + rnd.NextDouble() * 16);
            // Each speck darkens one pixel fully and its right and lower neighbours by half,
            // wrapping at the tile edges.
            pix[y * N + x] += amp; pix[y * N + (x + 1) % N] += amp * 0.5; pix[(y + 1) % N * N + x] += amp * 0.5;
        }

        var px32 = new byte[N * N * 4];
        for (int i = 0; i < N * N; i++)
        {
            double v = pix[i];
            // The offset shifts a tan base, blue least and red most. v = 20 gives B 206, G 238 and
            // R 253; at v = 23 red already clamps to 255.
            px32[i * 4] = Clamp(189 + v * 0.85);      // B
            px32[i * 4 + 1] = Clamp(219 + v * 0.95);  // G
            px32[i * 4 + 2] = Clamp(233 + v);         // R
            px32[i * 4 + 3] = 255;
        }
        var bmp = BitmapSource.Create(N, N, 96, 96, PixelFormats.Bgra32, null, px32, N * 4);
        // Freezing makes the bitmap and brush immutable and usable from any thread, which lets the
        // one cached brush be shared.
        bmp.Freeze();
        // An absolute N×N viewport with no stretch keeps one texture pixel per DIP, however large
        // the painted area is.
        var brush = new ImageBrush(bmp) { TileMode = TileMode.Tile, Stretch = Stretch.None,
            ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, N, N) };
        brush.Freeze();
        return brush;
    }

    static double Smooth(double t) => t * t * (3 - 2 * t);
    static double Lerp(double a, double b, double t) => a + (b - a) * t;
    static byte Clamp(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
}
