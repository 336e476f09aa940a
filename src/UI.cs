/*
 * Supplies a flat button style that is parsed from XAML on first use and cached, icon buttons that
 * show a font glyph in that style, and a mirror-flip animation for busy indicators. IconButton
 * places a TextBlock in the button's content, which SetGlyph relies on when it replaces the glyph.
 * Spin keeps its on/off state in the element's Tag.
 */
using System.Windows.Markup;

namespace NorbeNor;

// Düz düğme stili ve simge düğmeleri.
public static class UI
{
    public static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private static Style _flat;

    // Köşeleri yuvarlak düz düğme şablonu; üzerine gelince ve basınca koyulaşır
    public static Style FlatButton => _flat ??= (Style)XamlReader.Parse("""
<Style TargetType='Button' xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>
  <Setter Property='Background' Value='Transparent'/>
  <Setter Property='BorderThickness' Value='0'/>
  <Setter Property='Cursor' Value='Hand'/>
  <Setter Property='Template'>
    <Setter.Value>
      <ControlTemplate TargetType='Button'>
        <Grid>
          <Border Background='{TemplateBinding Background}' CornerRadius='6'/>
          <Border x:Name='hover' Background='#000000' Opacity='0' CornerRadius='6'
                  xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'/>
          <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center' Margin='{TemplateBinding Padding}'/>
        </Grid>
        <ControlTemplate.Triggers>
          <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='hover' Property='Opacity' Value='0.10'/></Trigger>
          <Trigger Property='IsPressed' Value='True'><Setter TargetName='hover' Property='Opacity' Value='0.20'/></Trigger>
          <Trigger Property='IsEnabled' Value='False'><Setter Property='Opacity' Value='0.35'/></Trigger>
        </ControlTemplate.Triggers>
      </ControlTemplate>
    </Setter.Value>
  </Setter>
</Style>
""");

    public static Button IconButton(string glyph, string tooltip, double size = 15)
    {
        var b = new Button { Style = FlatButton, Content = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = size }, ToolTip = tooltip };
        b.Width = 34; b.Height = 30; b.Margin = new Thickness(1, 0, 1, 0);
        return b;
    }

    /// <summary>
    /// Throws if the button's content is not the TextBlock that IconButton creates.
    /// </summary>
    public static void SetGlyph(Button b, string glyph) => ((TextBlock)b.Content).Text = glyph;

    // Çalışırken öğe yatayda ters dönüp durur; durunca eski hâline döner
    public static void Spin(FrameworkElement el, bool on)
    {
        // A missing or frozen ScaleTransform is replaced because a frozen transform cannot be
        // animated. The origin keeps the flip centred.
        if (el.RenderTransform is not ScaleTransform st || st.IsFrozen)
        {
            st = new ScaleTransform(1, 1);
            el.RenderTransform = st;
            el.RenderTransformOrigin = new Point(.5, .5);
        }
        // Tag holds "spin" while running, so a repeat call with the same state does nothing, and
        // any other Tag value is overwritten.
        if (on == (el.Tag is "spin")) return;
        el.Tag = on ? "spin" : null;
        if (on)
        {
            // ScaleX moves from 1 to -1 in 0.55 s and back again, giving a 1.1 s mirror cycle that
            // repeats until stopped.
            var a = new DoubleAnimation(1, -1, new Duration(TimeSpan.FromSeconds(.55)))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            st.BeginAnimation(ScaleTransform.ScaleXProperty, a);
        }
        else
        {
            st.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            st.ScaleX = 1;
        }
    }
}
