/*
 * Resolves a named colour theme, switches the ALRINIA theme to its holiday variant on a national
 * day or its eve, and writes the result as frozen brushes into the application resources under the
 * keys listed in ThemeKeys. Apply sets Current, saves the applied name, writes every brush, then
 * saves settings and raises Changed, so listeners see finished resources. The first Apply starts a
 * five-minute timer that re-applies ALRINIA when the day's holiday state no longer matches the
 * current theme. Swatch builds small preview brushes without touching the resources.
 */
namespace NorbeNor;

// Dış görünüm temaları. Renkler program kaynaklarına yazılır.
public static class ThemeManager
{
    public const string DefaultName = "ALRINIA";

    public static ThemeDef Current { get; private set; }
    public static event Action Changed;

    // Bayram başlayınca ya da bitince ALRINIA teması kendiliğinden değişsin.
    private static DispatcherTimer _dayTimer;

    public static void Apply(string name)
    {
        var res = Application.Current.Resources;
        // Unknown names fall back to the ALRINIA default.
        var t = ThemeDef.Find(name) ?? ThemeDef.Find(DefaultName);

        // O gün ulusal bayramsa ALRINIA yerine bayram teması.
        if (t.IsAlrinia && NationalDays.Today() is not null)
            t = ThemeDef.AlriniaHoliday;

        Current = t;
        StartDayTimer();
        // Stores the name of the theme actually applied, so on a holiday it is the holiday theme's
        // name rather than the requested one.
        Storage.Settings.ThemeName = t.Name;

        // Colours are 0xRRGGBB ints. Patterned themes get the header colour at alpha 217 (about
        // 85%). Pattern 9 and ALRINIA themes get a solid header. All other themes get a
        // top-to-bottom gradient that ends halfway to Header2 when Grad is set.
        res[ThemeKeys.Menu] = t.Pattern == 9 || t.IsAlrinia ? B(t.Header)
            : t.Pattern > 0 ? Frozen(new SolidColorBrush(Color.FromArgb(217, (byte)(t.Header >> 16), (byte)(t.Header >> 8), (byte)t.Header)))
            : Vertical(t.Header, t.Grad ? ThemeDef.Mix(t.Header, t.Header2, .5) : t.Header);
        res[ThemeKeys.MenuText] = B(t.HeaderText);
        res[ThemeKeys.Window] = t.Radial
            ? new RadialGradientBrush(ThemeDef.ToColor(t.Body), ThemeDef.ToColor(t.Body2))
              { Center = new(.5, 0), GradientOrigin = new(.5, 0), RadiusX = .9, RadiusY = 3 }
            : Vertical(t.Body, t.Grad ? ThemeDef.Mix(t.Body, t.Body2, .6) : t.Body);

        res[ThemeKeys.Toolbar] = res[ThemeKeys.TabActive] = B(t.Num);
        res[ThemeKeys.ToolbarText] = res[ThemeKeys.TabText] = B(t.NumText);
        res[ThemeKeys.TabInactive] = B(t.HeaderBtn);
        res[ThemeKeys.TabInactiveText] = B(t.HeaderBtnText);

        res[ThemeKeys.Address] = B(t.LcdBg);
        res[ThemeKeys.AddressText] = B(t.LcdText);
        res[ThemeKeys.Border] = B(t.LcdFrame);

        // When the clear button colour equals the toolbar colour, its fill and text colours swap
        // so it still stands out against the toolbar.
        var flipped = t.Orange == t.Num;
        res[ThemeKeys.ClearButton] = B(flipped ? t.OrangeText : t.Orange);
        res[ThemeKeys.ClearButtonText] = B(flipped ? t.Orange : t.OrangeText);
        res[ThemeKeys.ProgramButton] = B(t.Op);
        res[ThemeKeys.ProgramButtonText] = B(t.OpText);

        // Site buttons use the body colour shifted by -0.15 when the body's luminance is above
        // 0.55, and by +0.15 otherwise. The text is then 0x222222 on a light result and white on a
        // dark one.
        var page = ThemeDef.Lum(t.Body) > .55 ? ThemeDef.Shade(t.Body, -.15) : ThemeDef.Shade(t.Body, .15);
        res[ThemeKeys.SiteButton] = B(page);
        res[ThemeKeys.SiteButtonText] = B(ThemeDef.Lum(page) > .55 ? 0x222222 : 0xFFFFFF);
        Storage.SaveSettings();
        Changed?.Invoke();
    }

    private static void StartDayTimer()
    {
        // The timer is created only once, so later Apply calls, including those from its own Tick,
        // return here.
        if (_dayTimer is not null) return;
        _dayTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        _dayTimer.Tick += (_, _) =>
        {
            // Only themes with IsAlrinia follow the calendar; any other chosen theme is left as
            // it is.
            if (Current?.IsAlrinia != true) return;
            bool holiday = NationalDays.Today() is not null;
            if (Current.IsHoliday != holiday) Apply(DefaultName);
        };
        _dayTimer.Start();
    }

    private static Brush Frozen(Brush b) { b.Freeze(); return b; }
    private static SolidColorBrush B(int c) { var b = new SolidColorBrush(ThemeDef.ToColor(c)); b.Freeze(); return b; }

    private static Brush Vertical(int top, int bottom)
    {
        if (top == bottom) return B(top);
        var b = new LinearGradientBrush(ThemeDef.ToColor(top), ThemeDef.ToColor(bottom), 90); b.Freeze();
        return b;
    }

    // Ayarlar penceresindeki küçük renk önizlemesi
    public static Brush Swatch(ThemeDef t)
    {
        if (t is null) return B(0xDEDEDB);
        if (t.IsAlrinia) return new ImageBrush(Program.Mark) { Stretch = Stretch.Uniform };
        if (t.Pattern > 0)
        {
            return new ImageBrush(Scenes.Render(t.Pattern, 28, 28, .35)) { Stretch = Stretch.UniformToFill };
        }
        var g = new LinearGradientBrush(ThemeDef.ToColor(t.Header), ThemeDef.ToColor(t.Body), 90);
        g.Freeze(); return g;
    }
}
