/*
 * Builds and renders vector shapes as ink strokes. Create turns raw points and pen options into
 * DrawingAttributes and an optional fill, and the constructor adjusts style and arrow heads by
 * kind. Outline traces the stored stylus points as one figure, shortened for filled arrow heads,
 * and ArrowHeadGeometry adds the heads as separate figures. DrawCore, GetBounds, Touches and
 * ContainsPoint all rebuild these geometries with matching pens, so drawing, bounds and hit tests
 * agree. Nothing is cached: every call recomputes the geometry from StylusPoints.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace NorbeNor
{
    public class ShapeStroke : Stroke, IObjectStroke
    {
        public ShapeKind Kind { get; }
        public Color? Fill { get; }
        public LineStyle Style { get; }
        public ArrowHeads Heads { get; }
        public ArrowHeadKind HeadKind { get; }

        public ShapeStroke(StylusPointCollection points, DrawingAttributes da, ShapeKind kind,
                           Color? fill, LineStyle style = LineStyle.Duz, ArrowHeads heads = ArrowHeads.Yok,
                           ArrowHeadKind headKind = ArrowHeadKind.Dolu) : base(points, da)
        {
            Kind = kind; Fill = fill;
            // The NoktaliCizgi kind forces the Noktali style whatever style is passed; other kinds
            // keep the one given.
            Style = kind == ShapeKind.NoktaliCizgi ? LineStyle.Noktali : style;
            // Heads are kept only on ShapeKind.Ok; any other kind gets ArrowHeads.Yok, so
            // ArrowHeadGeometry returns null for it.
            Heads = kind == ShapeKind.Ok ? heads : ArrowHeads.Yok;
            HeadKind = headKind;
        }

        public static ShapeStroke Create(ShapeKind kind, IList<Point> pts, PenOptions o)
        {
            // Width and Height are clamped to at least 1, so a zero or negative pen size still
            // draws a 1-unit stroke, and pressure is ignored so every point has the same
            // thickness.
            var da = new DrawingAttributes
            {
                Color = o.WithAlpha(o.Color), Width = Math.Max(1, o.Size), Height = Math.Max(1, o.Size),
                IgnorePressure = true, FitToCurve = false, StylusTip = StylusTip.Ellipse,
            };
            Color? fill = null;
            // Daire always gets a fill; other kinds get one only when the options ask for it and
            // ShapeInfo.CanFill allows that kind.
            if (kind == ShapeKind.Daire || (o.Fill && ShapeInfo.CanFill(kind))) fill = o.WithAlpha(o.FillColor);
            var stylus = ShapeInfo.ToStylus(pts);
            return new ShapeStroke(stylus, da, kind, fill, o.LineStyle, o.Heads, o.HeadKind);
        }

        /// <summary>
        /// Closed decides both whether the outline figure is closed and whether ContainsPoint
        /// accepts points inside the area.
        /// </summary>
        public bool Closed => !ShapeInfo.IsLine(Kind);
        /// <summary>
        /// Head length grows with pen width but never drops below 12: width 2 gives max(12, 8) =
        /// 12, and width 5 gives 20.
        /// </summary>
        double HeadLength => Math.Max(12, DrawingAttributes.Width * 4);
        bool HeadAtEnd => Heads is ArrowHeads.Sonda or ArrowHeads.IkiUcta;
        bool HeadAtStart => Heads is ArrowHeads.Basta or ArrowHeads.IkiUcta;

        public Geometry Outline()
        {
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                var pts = StylusPoints;
                if (pts.Count > 0)
                {
                    var start = (Point)pts[0];
                    var end = (Point)pts[pts.Count - 1];
                    // For Dolu heads the shaft ends are pulled back under the triangles: with
                    // HeadLength 20 the setback is 14, applied only when the arrow is longer than
                    // 30.8; shorter arrows keep the full shaft.
                    if (Kind == ShapeKind.Ok && pts.Count >= 2 && HeadKind == ArrowHeadKind.Dolu)
                    {
                        var dir = end - start;
                        double setback = HeadLength * 0.7;
                        if (dir.Length > setback * 2.2)
                        {
                            dir.Normalize();
                            if (HeadAtEnd) end -= dir * setback;
                            if (HeadAtStart) start += dir * setback;
                        }
                    }
                    // Closed figures are filled, so their inside takes part in hit tests, and only a
                    // Fill colour paints it; for Ok only the last point is replaced by the
                    // pulled-back end, and the moved start enters through BeginFigure.
                    c.BeginFigure(start, Closed, Closed);
                    for (int i = 1; i < pts.Count; i++)
                        c.LineTo(Kind == ShapeKind.Ok && i == pts.Count - 1 ? end : (Point)pts[i], true, true);
                }
            }
            g.Freeze();
            return g;
        }

        Geometry? ArrowHeadGeometry()
        {
            // Returns null for non-arrows, arrows without heads, fewer than two points or a shaft
            // shorter than 0.5, where the direction in Head would be too short to normalize.
            if (Kind != ShapeKind.Ok || Heads == ArrowHeads.Yok || StylusPoints.Count < 2) return null;
            var start = (Point)StylusPoints[0];
            var end = (Point)StylusPoints[StylusPoints.Count - 1];
            if ((end - start).Length < 0.5) return null;
            var g = new StreamGeometry();
            using (var c = g.Open())
            {
                if (HeadAtEnd) Head(c, start, end);
                // The start head swaps the arguments, so its tip lands on the first point and its
                // wings point back along the shaft.
                if (HeadAtStart) Head(c, end, start);
            }
            g.Freeze();
            return g;
        }

        void Head(StreamGeometryContext c, Point from, Point tip)
        {
            // The head's wings sit HeadLength back from the tip and half that length to each side:
            // with length 20 they are 20 back and 10 off the axis. Dolu heads are closed and
            // filled into a triangle; other kinds stay an open chevron.
            var dir = tip - from;
            dir.Normalize();
            var perp = new Vector(-dir.Y, dir.X);
            double len = HeadLength, half = len * 0.5;
            bool filled = HeadKind == ArrowHeadKind.Dolu;
            c.BeginFigure(tip - dir * len + perp * half, filled, filled);
            c.LineTo(tip, true, true);
            c.LineTo(tip - dir * len - perp * half, true, true);
        }

        Pen MakePen(DrawingAttributes da)
        {
            var p = new Pen(new SolidColorBrush(da.Color), Math.Max(1, da.Width))
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // WPF dash lengths are multiples of the pen thickness, so the dot spacing and dash
            // lengths scale with the stroke width.
            if (Style == LineStyle.Noktali)
            {
                // Round dash caps with a near-zero dash length give true round dots.
                p.DashCap = PenLineCap.Round;
                p.DashStyle = new DashStyle(new[] { 0.01, 2.2 }, 0);
            }
            else if (Style == LineStyle.Kesikli)
            {
                p.DashCap = PenLineCap.Flat;
                // Kesikli uses flat-capped dashes 3.5 thicknesses long with 2.2 gaps; every other
                // style leaves the pen solid.
                p.DashStyle = new DashStyle(new[] { 3.5, 2.2 }, 0);
            }
            p.Freeze();
            return p;
        }

        Pen HeadPen(DrawingAttributes da)
        {
            // Dolu heads get an outline at 60% of the stroke width because the brush fills their
            // inside; open heads use the full width, and both are clamped to at least 1.
            double w = Math.Max(1, da.Width * (HeadKind == ArrowHeadKind.Dolu ? 0.6 : 1.0));
            return new Pen(new SolidColorBrush(da.Color), w)
            { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        }

        protected override void DrawCore(DrawingContext dc, DrawingAttributes da)
        {
            // Pens and brushes are built from the da passed in, which can differ from this
            // stroke's own DrawingAttributes.
            Brush? brush = Fill == null ? null : new SolidColorBrush(Fill.Value);
            dc.DrawGeometry(brush, MakePen(da), Outline());
            var head = ArrowHeadGeometry();
            if (head != null)
                dc.DrawGeometry(HeadKind == ArrowHeadKind.Dolu ? new SolidColorBrush(da.Color) : null, HeadPen(da), head);
        }

        public override Rect GetBounds()
        {
            // Render bounds use the real pen, so thick strokes and round caps are included, and
            // the head bounds are then added.
            var r = Outline().GetRenderBounds(MakePen(DrawingAttributes));
            var head = ArrowHeadGeometry();
            if (head != null) r.Union(head.GetRenderBounds(HeadPen(DrawingAttributes)));
            return r;
        }

        public override Stroke Clone() =>
            new ShapeStroke(StylusPoints.Clone(), DrawingAttributes.Clone(), Kind, Fill, Style, Heads, HeadKind);

        public bool Touches(Geometry area)
        {
            var g = Outline();
            // Filled shapes match on their area first, then the outline widened by the drawing
            // pen, then the widened heads; any non-empty intersection counts as touching.
            if (Fill != null && g.FillContainsWithDetail(area) != IntersectionDetail.Empty) return true;
            if (g.GetWidenedPathGeometry(MakePen(DrawingAttributes)).FillContainsWithDetail(area) != IntersectionDetail.Empty) return true;
            var head = ArrowHeadGeometry();
            return head != null && head.GetWidenedPathGeometry(HeadPen(DrawingAttributes)).FillContainsWithDetail(area) != IntersectionDetail.Empty;
        }

        public bool ContainsPoint(Point p)
        {
            var g = Outline();
            // Closed shapes accept points inside them even when they have no fill.
            if (Closed && g.FillContains(p)) return true;
            // The hit pen is at least 12 wide and 8 wider than the stroke, so thin lines get a
            // generous hit zone: width 2 gives 12, and width 10 gives 18.
            var pen = new Pen(Brushes.Black, Math.Max(12, DrawingAttributes.Width + 8));
            if (g.GetWidenedPathGeometry(pen).FillContains(p)) return true;
            var head = ArrowHeadGeometry();
            return head != null && head.GetWidenedPathGeometry(pen).FillContains(p);
        }
    }
}
