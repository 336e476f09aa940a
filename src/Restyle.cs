/*
 * Builds a restyled copy of a board item for one StyleChange, taking the new values from a
 * PenOptions. Apply picks a branch by the stroke's runtime type: shape strokes first, then text
 * strokes, then any other stroke. It edits a cloned DrawingAttributes and returns a new or cloned
 * stroke that carries it. A null result means the change does not apply to that item.
 */
using System.Windows.Ink;
using System.Windows.Media;

namespace NorbeNor;

public static class Restyle
{
    /// <summary>
    /// Rgb keeps c's RGB and replaces its alpha. Alpha does the same but leaves a null colour null,
    /// so a missing fill or border stays missing.
    /// </summary>
    static Color Rgb(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);
    static Color? Alpha(Color? c, byte a) => c.HasValue ? Rgb(c.Value, a) : null;

    /// <summary>
    /// Bir öğeyi (serbest çizgi, şekil, metin kutusu) diğer özelliklerini koruyarak
    /// yeni stille döndürür. Şekil ve metin kutularında yeni nesne yaratılır, serbest
    /// çizgilerde kopyası alınır. Değişiklik uygulanamıyorsa null döner.
    /// </summary>
    public static Stroke? Apply(Stroke s, StyleChange what, PenOptions o)
    {
        var da = s.DrawingAttributes.Clone();
        // The current alpha is kept so that a colour change doesn't reset opacity set earlier.
        byte alpha = da.Color.A;

        if (s is ShapeStroke sh)
        {
            var fill = sh.Fill;
            switch (what)
            {
                case StyleChange.Renk:
                    da.Color = Rgb(o.Color, alpha);
                    break;
                case StyleChange.Kalinlik:
                    da.Width = da.Height = Math.Max(1, o.Size);
                    break;
                case StyleChange.Opaklik:
                    da.Color = Rgb(da.Color, o.Alpha);
                    fill = Alpha(fill, o.Alpha);
                    break;
                case StyleChange.Dolgu:
                    // Kind Daire always gets the fill colour, whatever o.Fill says. Other kinds
                    // that can't be filled are refused, and the rest follow o.Fill. A new fill
                    // keeps the old fill's alpha, or the stroke's alpha if there was no fill.
                    if (sh.Kind == ShapeKind.Daire)
                        fill = Rgb(o.FillColor, fill?.A ?? alpha);
                    else if (!ShapeInfo.CanFill(sh.Kind)) return null;
                    else fill = o.Fill ? Rgb(o.FillColor, fill?.A ?? alpha) : null;
                    break;
                // Cerceve yields null for shapes.
                default: return null;
            }
            return new ShapeStroke(sh.StylusPoints.Clone(), da, sh.Kind, fill, sh.Style, sh.Heads, sh.HeadKind);
        }
        if (s is TextStroke ts)
        {
            var bg = ts.Background;
            var bc = ts.BorderColor;
            double bw = ts.BorderWidth;
            switch (what)
            {
                case StyleChange.Renk:
                    da.Color = Rgb(o.Color, alpha);
                    break;
                case StyleChange.Kalinlik:
                    bw = Math.Max(1, o.Size);   // yazı boyu metnin kendisidir, çerçeveyi kalınlaştırır
                    // A text box without a border is refused, and the width set just above is
                    // discarded.
                    if (bc == null) return null;
                    break;
                case StyleChange.Opaklik:
                    da.Color = Rgb(da.Color, o.Alpha);
                    bg = Alpha(bg, o.Alpha);
                    bc = Alpha(bc, o.Alpha);
                    break;
                case StyleChange.Dolgu:
                    // Background and border take the text colour's alpha, not their own previous
                    // alpha.
                    bg = o.Fill ? Rgb(o.FillColor, alpha) : null;
                    break;
                case StyleChange.Cerceve:
                    bc = o.Border ? Rgb(o.BorderColor, alpha) : null;
                    break;
            }
            return new TextStroke(ts.StylusPoints.Clone(), da, ts.Text, ts.FontSize, ts.Bold,
                ts.BaseSize, bg, bc, bw);
        }

        bool hl = da.IsHighlighter;
        switch (what)
        {
            case StyleChange.Renk:
                // A highlighter's colour is forced to full opacity.
                da.Color = hl ? Color.FromRgb(o.Color.R, o.Color.G, o.Color.B) : Rgb(o.Color, alpha);
                break;
            case StyleChange.Kalinlik:
                // Highlighters get a tall, thin tip: o.Size = 2 gives width max(4, 5) = 5 and
                // height max(10, 12) = 12.
                if (hl) { da.Width = Math.Max(4, o.Size * 2.5); da.Height = Math.Max(10, o.Size * 6); }
                else da.Width = da.Height = Math.Max(1, o.Size);
                break;
            case StyleChange.Opaklik:
                if (hl) return null;   // çizgi sonu noktaları tam opak boyar, opaklık anlamsız
                da.Color = Rgb(da.Color, o.Alpha);
                break;
            // Dolgu and Cerceve don't apply to free strokes.
            default: return null;
        }
        // The clone keeps the stroke's points; only its attributes are swapped.
        var st = s.Clone();
        st.DrawingAttributes = da;
        return st;
    }
}
