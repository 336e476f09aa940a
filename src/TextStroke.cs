/*
 * Represents a text box as an ink stroke whose five stylus points are the box corners, ending back
 * at the first one, so moving or rotating those points moves the text. Placement builds a matrix
 * from three corners and BaseSize, and DrawCore draws the background, border and wrapped text in
 * the box's unrotated local space under that matrix. Bounds and hit tests use only the
 * quadrilateral of the first four corners, never the rendered text.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeNor
{
    public class TextStroke : Stroke, IObjectStroke
    {
        /// <summary>
        /// Pad is the gap left between the box edge, or the inside of its border, and the text on
        /// every side.
        /// </summary>
        public const double Pad = 6;
        public static readonly FontFamily Font = new FontFamily("Segoe UI");

        public string Text { get; }
        public double FontSize { get; }
        public bool Bold { get; }
        public Size BaseSize { get; }        // size of the text box at creation, before any rotation
        public Color? Background { get; }
        public Color? BorderColor { get; }
        public double BorderWidth { get; }

        public TextStroke(StylusPointCollection corners, DrawingAttributes da, string text, double fontSize,
                          bool bold, Size baseSize, Color? background, Color? border, double borderWidth)
            : base(corners, da)
        {
            Text = text; FontSize = fontSize; Bold = bold; BaseSize = baseSize;
            Background = background; BorderColor = border; BorderWidth = borderWidth;
        }

        public static TextStroke Create(string text, Point topLeft, Size size, PenOptions o)
        {
            var da = new DrawingAttributes
            {
                Color = o.WithAlpha(o.Color), Width = 1, Height = 1, IgnorePressure = true, FitToCurve = false,
            };
            var rect = new Rect(topLeft, size);
            // Corner order matters: Placement reads index 0 as top-left, 1 as top-right and 3 as
            // bottom-left, and Box walks indices 0 to 3.
            var corners = ShapeInfo.ToStylus(new[] { rect.TopLeft, rect.TopRight, rect.BottomRight, rect.BottomLeft, rect.TopLeft });
            // Background and border are set only when their options are on, and the border width
            // reuses the pen size, clamped to at least 1.
            return new TextStroke(corners, da, text, o.FontSize, o.Bold, size,
                o.Fill ? o.WithAlpha(o.FillColor) : null,
                o.Border ? o.WithAlpha(o.BorderColor) : null,
                Math.Max(1, o.Size));
        }

        public Point TopLeft => (Point)StylusPoints[0];

        /// <summary>Matrix mapping the text box's coordinate space (0,0 .. BaseSize.Width,BaseSize.Height)
        /// onto its current placement, including any rotation.</summary>
        public Matrix Placement
        {
            get
            {
                var tl = (Point)StylusPoints[0];
                var tr = (Point)StylusPoints[1];
                var bl = (Point)StylusPoints[3];
                // Dividing by BaseSize lets the matrix scale as well as rotate: for a 100-wide box
                // whose top edge now runs from (0,0) to (0,100), ux is (0,1), a 90-degree turn,
                // and Max(1, …) keeps a zero size from dividing by zero.
                var ux = (tr - tl) / Math.Max(1, BaseSize.Width);   // unit vector (scaled) along local x
                var uy = (bl - tl) / Math.Max(1, BaseSize.Height);  // unit vector (scaled) along local y
                return new Matrix(ux.X, ux.Y, uy.X, uy.Y, tl.X, tl.Y);
            }
        }

        public bool IsUpright
        {
            get
            {
                var m = Placement;
                // Upright means no rotation or shear beyond 0.01 and no flip; the scale may still
                // differ from 1.
                return Math.Abs(m.M12) < 0.01 && Math.Abs(m.M21) < 0.01 && m.M11 > 0 && m.M22 > 0;
            }
        }

        /// <summary>
        /// An empty string is formatted as a single space, so the result still has one line of
        /// height, and the wrap width is clamped to at least 1, so zero or negative widths never
        /// reach MaxTextWidth.
        /// </summary>
        public static FormattedText Format(string text, double fontSize, bool bold, Brush brush, double width, double pixelsPerDip) =>
            new FormattedText(text.Length == 0 ? " " : text, System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                new Typeface(Font, FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
                fontSize, brush, pixelsPerDip)
            {
                MaxTextWidth = Math.Max(1, width),
                Trimming = TextTrimming.None,
            };

        Geometry Box()
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                c.BeginFigure((Point)StylusPoints[0], true, true);
                for (int i = 1; i < 4; i++) c.LineTo((Point)StylusPoints[i], true, true);
            }
            g.Freeze();
            return g;
        }

        protected override void DrawCore(DrawingContext dc, DrawingAttributes da)
        {
            var b = BaseSize;
            dc.PushTransform(new MatrixTransform(Placement));
            var rect = new Rect(0, 0, b.Width, b.Height);

            Pen? borderPen = BorderColor == null ? null : new Pen(new SolidColorBrush(BorderColor.Value), BorderWidth);
            // With a border, the rectangle is inset by half the border width so the centred pen
            // stays inside the box: width 4 on a 100×50 box gives a body of (2,2,96,46).
            var body = borderPen == null ? rect :
                new Rect(BorderWidth / 2, BorderWidth / 2, Math.Max(0, b.Width - BorderWidth), Math.Max(0, b.Height - BorderWidth));
            Brush? fill = Background == null ? null : new SolidColorBrush(Background.Value);
            dc.DrawRectangle(fill, borderPen, body);

            // Text starts Pad plus the border width from the edges and wraps to the width left
            // over: a 100-wide box with a border of 2 gives an inset of 8 and a wrap width of 84.
            double inset = Pad + (borderPen == null ? 0 : BorderWidth);
            var ft = Format(Text, FontSize, Bold, new SolidColorBrush(da.Color), b.Width - inset * 2, 1);
            // Text taller than the box is clipped to it, and because the clip is pushed inside the
            // transform it rotates with the box; the two Pops remove the clip first, then the
            // transform.
            dc.PushClip(new RectangleGeometry(rect));
            dc.DrawText(ft, new Point(inset, inset));
            dc.Pop();
            dc.Pop();
        }

        /// <summary>
        /// Bounds come from the corner quadrilateral alone, so overflowing text never enlarges
        /// them; that text is clipped to the box when drawn.
        /// </summary>
        public override Rect GetBounds() => Box().Bounds;

        public override Stroke Clone() =>
            new TextStroke(StylusPoints.Clone(), DrawingAttributes.Clone(), Text, FontSize, Bold, BaseSize, Background, BorderColor, BorderWidth);

        public bool Touches(Geometry area) => Box().FillContainsWithDetail(area) != IntersectionDetail.Empty;
        public bool ContainsPoint(Point p) => Box().FillContains(p);
    }
}
