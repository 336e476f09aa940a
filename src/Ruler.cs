/*
 * Draws a translucent ruler on the board and lets the user drag it, turn it with the round knob or
 * the mouse wheel, and switch its scale unit. Position and angle live in _pos and _angle. Each
 * gesture changes them, then UpdateTransform rebuilds RenderTransform, and the next rotation step
 * reads that transform back. Mouse down chooses moving or rotating by the distance to the knob and
 * captures the mouse; move and up events act only while one of those flags is set. OnRender draws
 * ticks, numbers and the label in local coordinates, so they turn with the ruler.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeNor;

/// <summary>Paneli taşınabilir, döndürülebilir sanal cetvel.</summary>
public class Ruler : FrameworkElement
{
    /// <summary>
    /// Pad is the inset from each end to the zero mark, and (Pad, 0) is also the pivot for knob
    /// rotation.
    /// </summary>
    const double Pad = 14;
    public static readonly string[] Units = { "cm", "mm", "inç", "piksel" };
    string _unit = "cm";

    public string Unit
    {
        get => _unit;
        // An unknown unit falls back to "cm" rather than throwing, and the redraw picks up the new
        // scale.
        set { _unit = Array.IndexOf(Units, value) >= 0 ? value : "cm"; InvalidateVisual(); }
    }

    /// <summary>1 birim kaç ekran noktasına (DIP) denk gelir.</summary>
    public static double DipPerUnit(string unit) => unit switch
    {
        "mm" => DipPerCm / 10,
        "inç" => 96,
        "piksel" => 1,
        _ => DipPerCm
    };
    /// <summary>
    /// 96 DIP per inch divided by 2.54 cm per inch, so 1 cm is about 37.795 DIP and 1 mm about
    /// 3.78.
    /// </summary>
    public const double DipPerCm = 37.79527559055118;

    double _angle;                       // radyan değil, derece
    bool _moving, _rotating;
    Point _grab, _startPos;

    public Ruler()
    {
        // Width is exactly 30 cm plus one pad at each end: 30 × 37.795 + 28 ≈ 1161.9 DIP.
        Width = 30 * DipPerCm + 2 * Pad;
        Height = 78;
        Cursor = Cursors.SizeAll;
        ToolTip = "Cetveli sürükleyerek taşı. Sağdaki yuvarlak tutamakla ya da fare tekerleğiyle döndür.\n" +
                  "Kalemle cetvelin kenarı boyunca çizince çizgi dümdüz olur.";
        UpdateTransform();
    }

    Point _pos = new(60, 120);           // panodaki konum (pan ile birlikte değişir)

    /// <summary>
    /// Rotation comes before translation, so _pos is where the local top-left corner lands on the
    /// board.
    /// </summary>
    void UpdateTransform()
    {
        var m = Matrix.Identity;
        m.Rotate(_angle);
        m.Translate(_pos.X, _pos.Y);
        RenderTransform = new MatrixTransform(m);
        InvalidateVisual();
    }

    /// <summary>Cetvelin üst ve alt kenarları (yerel koordinatta) — çizgi yapıştırma için.</summary>
    public (Point A, Point B)[] EdgesLocal => new (Point A, Point B)[] {
        (new Point(0, 0), new Point(Width, 0)), (new Point(0, Height), new Point(Width, Height)) };

    /// <summary>
    /// Drag positions are taken in the parent's frame, because the ruler's own frame moves and
    /// turns while it is dragged. A press within 16 DIP of the knob centre rotates; a press
    /// anywhere else moves.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        var p = e.GetPosition(this);
        var parent = VisualTreeHelper.GetParent(this) as UIElement;
        _grab = e.GetPosition(parent);
        _startPos = _pos;
        _rotating = (p - Knob).Length <= 16;
        _moving = !_rotating;
        CaptureMouse();
        e.Handled = true;
    }

    /// <summary>
    /// Brings an angle into (-180, 180]. C# % keeps the sign, so 540 → 180, 270 → -90 and -200 →
    /// 160.
    /// </summary>
    static double Normalize(double a)
    {
        a %= 360;
        if (a > 180) a -= 360;
        if (a <= -180) a += 360;
        return a;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_moving && !_rotating) return;
        var parent = VisualTreeHelper.GetParent(this) as UIElement;
        var now = e.GetPosition(parent);
        if (_moving)
        {
            // The offset is measured from the position at press time rather than added step by
            // step, so rounding errors don't build up.
            _pos = _startPos + (now - _grab);
        }
        else
        {
            // The pivot is the zero mark on the top edge, mapped to board coordinates through the
            // current transform.
            var center = RenderTransform.Transform(new Point(Pad, 0));
            double raw = Math.Atan2(now.Y - center.Y, now.X - center.X) * 180 / Math.PI;
            // This is the knob's angle as seen from the pivot on the unrotated ruler. Subtracting
            // it makes the knob, not the edge, follow the cursor.
            double baseAngle = Math.Atan2(Knob.Y, Knob.X - Pad) * 180 / Math.PI;
            double target = Normalize(raw - baseAngle);
            double snap = Math.Round(target / 15) * 15;
            // Snaps to multiples of 15° within 2°. A target of 44 rounds to 45 and snaps; 52 also
            // rounds to 45 but is 7 away, so it stays 52.
            if (Math.Abs(target - snap) < 2) target = snap;
            SetAngleAround(new Point(Pad, 0), target);
        }
        UpdateTransform();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_moving && !_rotating) return;
        _moving = _rotating = false;
        ReleaseMouseCapture();
        e.Handled = true;
    }

    // A capture lost mid-drag (another window, for example) ends the move or turn as well.
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        _moving = _rotating = false;
        base.OnLostMouseCapture(e);
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each wheel notch turns the ruler 1° around its centre. A positive delta gives -1, which
        // WPF's y-down frame draws as anticlockwise.
        SetAngleAround(new Point(Width / 2, Height / 2), Normalize(_angle + (e.Delta > 0 ? -1 : 1)));
        UpdateTransform();
        e.Handled = true;
    }

    /// <summary>Döndürürken tutma noktası olduğu yerde kalsın diye konumu ayarlar.</summary>
    void SetAngleAround(Point local, double angle)
    {
        // This must run while RenderTransform still holds the old angle; callers call
        // UpdateTransform afterwards.
        var before = RenderTransform.Transform(local);
        _angle = angle;
        var m = Matrix.Identity;
        m.Rotate(_angle);
        var rotated = m.Transform(local);
        // _pos is chosen so that rotating the local point and then translating by _pos puts it
        // back at its previous board position.
        _pos = new Point(before.X - rotated.X, before.Y - rotated.Y);
    }

    Point Knob => new(Width - 24, Height / 2);

    protected override void OnRender(DrawingContext dc)
    {
        double w = Width, h = Height;
        var rect = new Rect(0, 0, w, h);
        // Gölge
        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), null,
            new Rect(2, 3, w, h), 6, 6);
        // Ölçü bantı
        dc.DrawRoundedRectangle(
            new SolidColorBrush(Color.FromArgb(215, 0xFC, 0xFB, 0xF4)),
            new Pen(new SolidColorBrush(Color.FromRgb(0x70, 0x70, 0x70)), 1), rect, 6, 6);

        // İşaretler birim başına (aktif birim: cm / mm / inç / piksel)
        var tickPen = new Pen(new SolidColorBrush(Color.FromRgb(48, 48, 48)), 1);
        var typeface = new Typeface("Segoe UI");

        double per = DipPerUnit(_unit);
        var dpi = VisualTreeHelper.GetDpi(this);
        double pixelsPerDip = dpi.PixelsPerDip;

        double right = w - Pad - 40;                 // tutamacın soluna kadar
        // Ticks fall every millimetre for cm and mm, every 12 DIP (1/8 inch) for inç and every 10
        // DIP for piksel. Numbers come every 10 ticks, or every 8 for inç, so they land on each
        // cm, each 10 mm, each inch or each 100 px.
        double step = _unit switch { "mm" => DipPerCm / 10, "inç" => 12, "piksel" => 10, _ => DipPerCm / 10 };
        double major = _unit switch { "inç" => 8, _ => 10 };
        Func<int, double> tick = _unit switch
        {
            "inç" => i => i % 8 == 0 ? 22 : i % 4 == 0 ? 15 : i % 2 == 0 ? 11 : 7,
            "piksel" => i => i % 10 == 0 ? 22 : i % 5 == 0 ? 14 : 7,
            _ => i => i % 10 == 0 ? 22 : i % 5 == 0 ? 14 : 8
        };
        for (int i = 0; ; i++)
        {
            double x = Pad + i * step;
            // The scale stops 40 DIP short of the right pad to leave room for the knob. For cm the
            // last tick is i = 289 and the last number is 28.
            if (x > right) break;
            double len = tick(i);
            dc.DrawLine(tickPen, new Point(x, 0), new Point(x, len));
            if (i % (int)major == 0)
            {
                // Converts the distance from zero back into the unit: for cm, i = 20 gives 20 ×
                // 3.78 / 37.8 = 2. mm numbers are whole; the other units keep one decimal.
                double value = i * step / per;
                string num = _unit == "mm" ? Math.Round(value).ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : Math.Round(value, 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                var t = new FormattedText(num, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, typeface, 11, Brushes.Black, pixelsPerDip);
                dc.DrawText(t, new Point(x - t.Width / 2, len + 1));
            }
        }

        // Birim + açı etiketi en altta
        var label = new FormattedText($"{_unit}   {Math.Round(-_angle):0}°", System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface(typeface.FontFamily, FontStyles.Normal, FontWeights.SemiBold,
                FontStretches.Normal), 12, new SolidColorBrush(Color.FromRgb(80, 80, 80)), pixelsPerDip);
        // The shown angle is negated, so a ruler turned anticlockwise on screen reads positive.
        dc.DrawText(label, new Point(Pad, h - label.Height - 6));

        // Döndürme tutamacı
        var knob = Knob;
        dc.DrawEllipse(new SolidColorBrush(PenAccent.Color), new Pen(Brushes.White, 2), knob, 13, 13);
        var glyph = new FormattedText("↻", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Symbol"), 16, Brushes.White, pixelsPerDip);
        dc.DrawText(glyph, new Point(knob.X - glyph.Width / 2, knob.Y - glyph.Height / 2));
    }
}
