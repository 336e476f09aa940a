/*
 * Small visuals for the annotation layer, each drawn in its own OnRender: a round rotate handle, a
 * non-interactive preview that draws whatever Stroke it is given, and an eraser image sized from
 * the pen size and placed on a Canvas. The handle starts hidden and the eraser collapsed until the
 * caller shows them, and the preview draws nothing until it is given a stroke.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using NorbeNor.Languages;

namespace NorbeNor
{
    /// <summary>Rotate handle drawn above the top edge of a selected text box.</summary>
    public class RotateHandle : FrameworkElement
    {
        /// <summary>
        /// R is the handle radius: the element is 2R square, and the radius-12 circle with its
        /// 2-wide white outline reaches exactly 13 from the centre.
        /// </summary>
        public const double R = 13;
        public RotateHandle()
        {
            Width = Height = R * 2;
            Cursor = Cursors.Hand;
            // While Hidden the handle keeps its layout slot but is neither drawn nor hit-tested.
            Visibility = Visibility.Hidden;
            ToolTip = Lang.Get("TextRotateTip");
        }
        protected override void OnRender(DrawingContext dc)
        {
            var c = new Point(R, R);
            dc.DrawEllipse(new SolidColorBrush(PenAccent.Color), new Pen(Brushes.White, 2), c, 12, 12);
            var ft = new FormattedText("↻", System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI Symbol"), 16, Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The glyph is centred by subtracting half its measured width and height from the
            // centre point.
            dc.DrawText(ft, new Point(c.X - ft.Width / 2, c.Y - ft.Height / 2));
        }
    }

    /// <summary>Thin overlay that renders a paused stroke while its options dialog is open,
    /// using the very stroke object the pen will draw.</summary>
    public class StrokePreview : FrameworkElement
    {
        Stroke? _stroke;
        /// <summary>
        /// Setting the stroke forces a redraw, and null clears the preview.
        /// </summary>
        public Stroke? Stroke { get => _stroke; set { _stroke = value; InvalidateVisual(); } }
        /// <summary>
        /// Hit testing is off, so the preview never takes pointer input from the layer beneath it.
        /// </summary>
        public StrokePreview() { IsHitTestVisible = false; }
        protected override void OnRender(DrawingContext dc) => _stroke?.Draw(dc);
    }

    /// <summary>Eraser image shown at the cursor while erasing: a pink eraser body with a
    /// blue metal sleeve, a soft shadow and a dark frame.</summary>
    public class EraserCursor : FrameworkElement
    {
        public EraserCursor() { IsHitTestVisible = false; Visibility = Visibility.Collapsed; }

        public static Size SizeFor(double penSize)
        {
            // Width is four times the pen size with a floor of 10, and height is 60% of that with
            // a floor of 7: pen 5 gives 20×12, and pen 1 gives 10×7.
            double w = Math.Max(10, penSize * 4);
            return new Size(w, Math.Max(7, w * 0.6));
        }

        public void MoveTo(Point center, Size size)
        {
            Width = size.Width; Height = size.Height;
            // The image is centred on the point, and the Left and Top values only take effect when
            // the parent is a Canvas.
            Canvas.SetLeft(this, center.X - size.Width / 2);
            Canvas.SetTop(this, center.Y - size.Height / 2);
            Visibility = Visibility.Visible;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // Before the first layout ActualWidth and ActualHeight are 0, so the size set by
            // MoveTo is used instead; if that was never set, Width is NaN and nothing is drawn.
            double w = ActualWidth > 0 ? ActualWidth : Width, h = ActualHeight > 0 ? ActualHeight : Height;
            if (double.IsNaN(w) || double.IsNaN(h)) return;
            // The corner radius is 22% of the height, capped at 6: a height of 12 gives 2.64, and
            // a height of 40 gives 6.
            double r = Math.Min(h * 0.22, 6);       // rounded ends
            var body = new Rect(0, 0, w, h);

            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), null,
                new Rect(1.5, 2, w, h), r, r);                                        // soft drop shadow
            var tint = new LinearGradientBrush(Color.FromRgb(0xFF, 0xB3, 0xC9),
                Color.FromRgb(0xEE, 0x7E, 0xA1), 90);
            dc.DrawRoundedRectangle(tint, null, body, r, r);                          // pink eraser body

            double blueW = w * 0.6;
            var steel = new LinearGradientBrush(Color.FromRgb(0x4F, 0x8F, 0xE0), Color.FromRgb(0x23, 0x5C, 0xB0), 90);
            // Clipping to the rounded body keeps the square sleeve and its highlight inside the
            // rounded ends; the sleeve covers the right 40% of the width.
            dc.PushClip(new RectangleGeometry(body, r, r));
            dc.DrawRectangle(steel, null, new Rect(blueW, 0, w - blueW, h));           // blue metal sleeve
            // Highlight strip on the steel.
            dc.DrawRectangle(Brushes.White, null,
                new Rect(blueW + (w - blueW) * 0.35, 0, Math.Max(1, (w - blueW) * 0.18), h));
            dc.Pop();

            dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(70, 255, 255, 255)), null,
                new Rect(2, 1.5, Math.Max(0, w - 4), h * 0.3), r * 0.6, r * 0.6);      // top sheen

            // The frame is drawn last so it lies over every fill.
            dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x60)), 1),
                body, r, r);
        }
    }
}
