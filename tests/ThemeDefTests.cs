/*
 * Checks the theme table and its colour helpers. Find returns only offered themes, and Mix, Lum
 * and Shade are tested per RGB channel with worked values. Every theme that is not IsAlrinia must
 * keep its text readable.
 */
using NorbeNor;
using Xunit;

public class ThemeDefTests
{
    [Fact]
    public void FindsOfferedThemesAndNothingElse()
    {
        Assert.True(ThemeDef.Find("ALRINIA")!.IsAlrinia);
        Assert.Null(ThemeDef.Find(ThemeDef.AlriniaHoliday.Name));
        Assert.True(ThemeDef.AlriniaHoliday.IsAlrinia && ThemeDef.AlriniaHoliday.IsHoliday);
        Assert.Null(ThemeDef.Find("Böyle bir tema yok"));
        Assert.Null(ThemeDef.Find(null));
        // Sorted, the non-zero patterns must be exactly 1 to 9, so each appears once.
        Assert.Equal(Enumerable.Range(1, 9), ThemeDef.All.Select(t => t.Pattern).Where(p => p > 0).Order());
        Assert.Equal(ThemeDef.All.Count, ThemeDef.All.Select(t => t.Name).Distinct().Count());
    }

    [Fact]
    public void MixLumAndShadeWorkPerChannel()
    {
        Assert.Equal(0x000000, ThemeDef.Mix(0x000000, 0xFFFFFF, 0));
        Assert.Equal(0xFFFFFF, ThemeDef.Mix(0x000000, 0xFFFFFF, 1));
        // Mix at .5 averages each channel: red (255+0)/2 rounds to 0x80, green 0xC0/2 is 0x60, and
        // blue 0x80/2 is 0x40.
        Assert.Equal(0x806040, ThemeDef.Mix(0xFF0000, 0x00C080, .5));
        Assert.Equal(0, ThemeDef.Lum(0x000000), 3);
        Assert.Equal(1, ThemeDef.Lum(0xFFFFFF), 3);
        Assert.True(ThemeDef.Lum(0x00FF00) > ThemeDef.Lum(0xFF0000));
        Assert.Equal(0x808080, ThemeDef.Shade(0x000000, .5));
        Assert.Equal(0x404040, ThemeDef.Shade(0x808080, -.5));
        // Açılan renk bir kanalı taşırmaz, koyulaşan eksiye düşmez.
        Assert.Equal(0xFFFFFF, ThemeDef.Shade(0xFFFFFF, .3));
        Assert.Equal(0x000000, ThemeDef.Shade(0x000000, -.3));
    }

    [Fact]
    public void ThemeTextIsReadableOnItsBackground()
    {
        // Each text colour must differ from its background by more than .3 in Lum.
        foreach (var t in ThemeDef.All.Where(t => !t.IsAlrinia))
            foreach (var (bg, fg) in new[] { (t.Header, t.HeaderText), (t.Num, t.NumText), (t.HeaderBtn, t.HeaderBtnText), (t.Orange, t.OrangeText), (t.Op, t.OpText) })
                Assert.True(Math.Abs(ThemeDef.Lum(bg) - ThemeDef.Lum(fg)) > .3, t.Name);
    }
}
