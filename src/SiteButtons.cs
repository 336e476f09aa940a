/*
 * The quick-link buttons of the menu bar: the sites a class opens most, each a flat button in the
 * theme's site-button colours that opens its address. SiteButtonPanel lays them out in one row and
 * hides the ones at the end that don't fit the width it gets.
 */
namespace NorbeNor;

public record Site(string Name, string Url);

// Menü çubuğundaki hızlı site düğmeleri
public static class SiteButtons
{
    public static readonly Site[] All =
    {
        new("EBA", "https://www.eba.gov.tr/"),
        new("MEB", "https://www.meb.gov.tr/"),
        new("e-Okul", "https://e-okul.meb.gov.tr/"),
        new("Vikipedi", "https://tr.wikipedia.org/"),
        new("TDK Sözlük", "https://sozluk.gov.tr/"),
        new("YouTube", "https://www.youtube.com/"),
        new("Google", "https://www.google.com/"),
    };

    public static Button Create(Site site, Action<string> open)
    {
        var b = new Button
        {
            Style = UI.FlatButton, Content = site.Name, ToolTip = site.Url,
            Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(2, 0, 2, 0), FontWeight = FontWeights.SemiBold
        };
        b.SetResourceReference(Control.BackgroundProperty, ThemeKeys.SiteButton);
        b.SetResourceReference(Control.ForegroundProperty, ThemeKeys.SiteButtonText);
        b.Click += (_, _) => open(site.Url);
        return b;
    }
}

// Düğmeleri tek satıra dizer; sığmayanlar gizlenir.
public class SiteButtonPanel : Panel
{
    int _fits;

    public SiteButtonPanel() => ClipToBounds = true;

    protected override Size MeasureOverride(Size available)
    {
        double width = 0, height = 0;
        _fits = 0;
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(new Size(double.PositiveInfinity, available.Height));
            if (width + child.DesiredSize.Width > available.Width) break;
            width += child.DesiredSize.Width;
            height = Math.Max(height, child.DesiredSize.Height);
            _fits++;
        }
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        double x = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            // Sığmayanlar panelin dışına dizilir; kırpıldıkları için görünmez ve tıklanmaz.
            child.Arrange(new Rect(i < _fits ? x : final.Width + x, 0, child.DesiredSize.Width, final.Height));
            x += child.DesiredSize.Width;
        }
        return final;
    }
}
