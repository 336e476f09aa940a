/*
 * Holds the pen tool's settings and the shape geometry. PenOptions carries the current tool's
 * choices and turns opacity into an alpha byte. ShapeInfo supplies name tables for the shape,
 * line-style and arrow-head pickers. Its Points method turns a drag's start and end into the
 * vertices of a line, rectangle, regular polygon or ellipse; every shape except a line is closed
 * for filling. ToStylus converts those points into stylus points for an ink stroke.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeNor;

public static class PenAccent
{
    public static readonly Color Color = Color.FromRgb(227, 10, 23);
}

/// <summary>Araca özel seçenekler.</summary>
public sealed class PenOptions
{
    public PenTool Tool;
    public bool StrokeErase;
    public Color Color = Colors.Black;
    public Color FillColor = Color.FromRgb(158, 201, 245);          // soluk mavi — varsayılan dolgu
    public double Size = 3;
    /// <summary>
    /// The value is not clamped here; Alpha clamps it when it is read.
    /// </summary>
    public double Opacity = 1.0;                                   // 0.05–1.0
    public bool Pressure = true;                                   // baskıya göre kalınlık
    public LineStyle LineStyle;
    public ArrowHeads Heads;
    public ArrowHeadKind HeadKind;
    public ShapeKind Shape = ShapeKind.Dikdortgen;
    public bool Fill;
    public bool Bold;
    public double FontSize = 20;
    public bool Border;                                            // yazı kutusu kenarlığı
    public Color BorderColor = Color.FromRgb(27, 27, 27);          // koyu gri — varsayılan kenarlık

    /// <summary>Opaklığın bayt karşılığı (0,05–1,0 aralığına sıkıştırılarak).</summary>
    public byte Alpha => (byte)Math.Round(Math.Clamp(Opacity, 0.05, 1.0) * 255);
    /// <summary>
    /// Keeps the RGB channels and replaces only alpha. Opacity 0.5 gives 127.5, rounded to 128, and
    /// opacity 0 is clamped to 0.05, giving 13.
    /// </summary>
    public Color WithAlpha(Color c) => Color.FromArgb(Alpha, c.R, c.G, c.B);
}

public static class ShapeInfo
{
    /// <summary>
    /// The picker lists only Cizgi among the line kinds, though IsLine also accepts NoktaliCizgi
    /// and Ok.
    /// </summary>
    public static readonly (ShapeKind K, string N)[] All =
    {
        (ShapeKind.Cizgi, "Düz çizgi"), (ShapeKind.Daire, "Daire"), (ShapeKind.Cember, "Çember"),
        (ShapeKind.Ucgen, "Üçgen"), (ShapeKind.Dikdortgen, "Kare / dikdörtgen"),
        (ShapeKind.Besgen, "Beşgen"), (ShapeKind.Altigen, "Altıgen"), (ShapeKind.Yedigen, "Yedigen"),
        (ShapeKind.Sekizgen, "Sekizgen"), (ShapeKind.Dokuzgen, "Dokuzgen"), (ShapeKind.Ongen, "Ongen")
    };

    public static readonly (LineStyle S, string N)[] Styles =
    { (LineStyle.Duz, "Düz"), (LineStyle.Kesikli, "Kesikli"), (LineStyle.Noktali, "Noktalı") };

    public static readonly (ArrowHeads H, string N)[] HeadPlaces =
    { (ArrowHeads.Sonda, "Sonda"), (ArrowHeads.Basta, "Başta"), (ArrowHeads.IkiUcta, "İki uçta"), (ArrowHeads.Yok, "Uçsuz") };

    public static readonly (ArrowHeadKind K, string N)[] HeadKinds =
    { (ArrowHeadKind.Dolu, "Dolu üçgen"), (ArrowHeadKind.Acik, "Açık ok") };

    public static bool IsLine(ShapeKind k) => k == ShapeKind.Cizgi || k == ShapeKind.NoktaliCizgi || k == ShapeKind.Ok;
    /// <summary>
    /// Lines and both round kinds cannot be filled; every polygon, including the rectangle, can.
    /// </summary>
    public static bool CanFill(ShapeKind k) => !IsLine(k) && k != ShapeKind.Daire && k != ShapeKind.Cember;

    /// <summary>
    /// Any kind without a fixed side count gives 0, including Dikdortgen, which Points handles
    /// separately.
    /// </summary>
    public static int Sides(ShapeKind k) => k switch
    {
        ShapeKind.Ucgen => 3, ShapeKind.Besgen => 5, ShapeKind.Altigen => 6,
        ShapeKind.Yedigen => 7, ShapeKind.Sekizgen => 8, ShapeKind.Dokuzgen => 9, ShapeKind.Ongen => 10,
        _ => 0 // daire: eğri
    };

    /// <summary>Sürükleme başı ve sonundan şeklin noktaları. Çizgide shift 15° adıma yuvarlar;
    /// dikdörtgende shift kare yapar, diğer şekillerde shift yokken en ve boy eşitlenir.</summary>
    public static List<Point> Points(ShapeKind k, Point a, Point b, bool shift)
    {
        var pts = new List<Point>();
        if (IsLine(k)) // shift: 15° açı adımı
        {
            if (shift)
            {
                // Snapping keeps the length and rounds the angle: a 50° drag gives 50/15 ≈ 3.33,
                // rounded to 3, so the line is drawn at 45°.
                double len = (b - a).Length, ang = Math.Atan2(b.Y - a.Y, b.X - a.X);
                double step = Math.PI / 12;
                ang = Math.Round(ang / step) * step;
                b = new Point(a.X + len * Math.Cos(ang), a.Y + len * Math.Sin(ang));
            }
            pts.Add(a); pts.Add(b); return pts;
        }
        double dx = b.X - a.X, dy = b.Y - a.Y;
        // Shift therefore squares a rectangle but frees the other shapes to stretch. Equalizing
        // keeps each sign: dx 40 and dy -100 become 100 and -100.
        if (k == ShapeKind.Dikdortgen ? shift : !shift) // en ve boyu eşitle
        {
            double m = Math.Max(Math.Abs(dx), Math.Abs(dy));
            dx = m * (dx < 0 ? -1 : 1); dy = m * (dy < 0 ? -1 : 1);
        }
        // Rect normalizes the corners, so dragging up or left still gives a positive width and
        // height.
        var r = new Rect(a, new Point(a.X + dx, a.Y + dy));
        if (k == ShapeKind.Dikdortgen)
        {
            pts.Add(r.TopLeft); pts.Add(r.TopRight); pts.Add(r.BottomRight); pts.Add(r.BottomLeft);
        }
        else
        {
            // A zero side count means a round shape, drawn as a 96-sided polygon.
            int n = Sides(k); if (n == 0) n = 96; // daire: çok kenar
            double cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, rx = r.Width / 2, ry = r.Height / 2;
            for (int i = 0; i < n; i++)
            {
                // The first vertex is at the top, so a triangle's angles are -90°, 30° and 150°
                // and it points upward.
                double ang = -Math.PI / 2 + i * 2 * Math.PI / n; // üstten başla
                pts.Add(new Point(cx + rx * Math.Cos(ang), cy + ry * Math.Sin(ang)));
            }
        }
        // A closed shape therefore has n + 1 points, the last repeating the first.
        pts.Add(pts[0]); // kapat — dolgu için şart
        return pts;
    }

    public static StylusPointCollection ToStylus(IEnumerable<Point> pts)
    {
        var c = new StylusPointCollection();
        foreach (var p in pts) c.Add(new StylusPoint(p.X, p.Y));
        return c;
    }
}
