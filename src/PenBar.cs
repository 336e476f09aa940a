/*
 * The pen mode's tool bar, docked above the page. It keeps one PenOptions and hands it to the
 * attached PenLayer through Apply whenever a tool or option changes; with the selection tool, a
 * colour, size, opacity, fill or border change also restyles the selected items. Only the option
 * groups that the chosen tool uses are shown. Undo and redo follow the layer's history, and the
 * save, new page and close buttons are raised as events for MainWindow. The bar hides itself while
 * no layer is attached.
 */
using System.Windows.Documents;

namespace NorbeNor;

// Kalem modunun araç çubuğu
public class PenBar : Border
{
    static readonly (string Name, Color Color)[] Palette =
    {
        ("Siyah", Colors.Black), ("Kırmızı", Color.FromRgb(227, 10, 23)), ("Mavi", Color.FromRgb(21, 101, 192)),
        ("Yeşil", Color.FromRgb(46, 125, 50)), ("Turuncu", Color.FromRgb(245, 124, 0)), ("Mor", Color.FromRgb(106, 27, 154)),
        ("Sarı", Color.FromRgb(251, 192, 45)), ("Soluk mavi", Color.FromRgb(158, 201, 245)), ("Beyaz", Colors.White)
    };

    static readonly (PenTool Tool, string Glyph, string Tip)[] Tools =
    {
        (PenTool.Kalem, "\uED63", "Kalem"), (PenTool.Marker, "\uE7E6", "Fosforlu kalem"), (PenTool.Silgi, "\uE75C", "Silgi"),
        (PenTool.Sekil, "\uE7AD", "Şekil"), (PenTool.Ok, "\uE72A", "Ok"), (PenTool.Metin, "\uE8D2", "Yazı"),
        (PenTool.Sec, "\uE8B0", "Seç, taşı, döndür"), (PenTool.Kaydir, "\uE7C2", "Sayfayı kaydır")
    };

    readonly PenOptions _opt = new();
    readonly Dictionary<PenTool, Button> _toolButtons = new();
    readonly Button _undo, _redo;
    readonly ComboBox _paper, _unit;
    readonly CheckBox _ruler;
    // Araca göre gösterilen seçenek grupları
    readonly StackPanel _pressure, _erase, _shape, _line, _heads, _fill, _text, _selection, _opacity;
    PenLayer? _layer;
    bool _syncing;   // katman değişince denetimler onun durumuna getirilirken katmana geri yazılmaz

    public event Action? SaveRequested, CloseRequested, NewPageRequested;

    public PenBar()
    {
        Visibility = Visibility.Collapsed;
        Padding = new Thickness(6, 3, 6, 3);
        SetResourceReference(BackgroundProperty, ThemeKeys.Toolbar);
        SetResourceReference(TextElement.ForegroundProperty, ThemeKeys.ToolbarText);
        BorderThickness = new Thickness(0, 0, 0, 1);
        SetResourceReference(BorderBrushProperty, ThemeKeys.Border);
        var row = new WrapPanel();
        Child = row;

        foreach (var (tool, glyph, tip) in Tools)
        {
            var b = UI.IconButton(glyph, tip);
            b.SetResourceReference(Control.ForegroundProperty, ThemeKeys.ToolbarText);
            b.Click += (_, _) => { _opt.Tool = tool; Changed(null); };
            _toolButtons[tool] = b;
            row.Children.Add(b);
        }
        row.Children.Add(Gap());

        var colors = Group();
        foreach (var (name, color) in Palette)
        {
            var b = new Button
            {
                Style = UI.FlatButton, Width = 20, Height = 20, Margin = new Thickness(1, 0, 1, 0), ToolTip = name,
                Content = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(7), Background = new SolidColorBrush(color), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) }
            };
            b.Click += (_, _) => { _opt.Color = color; Changed(StyleChange.Renk); };
            colors.Children.Add(b);
        }
        row.Children.Add(colors);

        var size = Group(Label("Kalınlık"));
        size.Children.Add(Slide(1, 30, _opt.Size, v => { _opt.Size = v; Changed(StyleChange.Kalinlik); }));
        row.Children.Add(size);
        _opacity = Group(Label("Opaklık"));
        _opacity.Children.Add(Slide(0.05, 1, _opt.Opacity, v => { _opt.Opacity = v; Changed(StyleChange.Opaklik); }));
        row.Children.Add(_opacity);
        _pressure = Group(Check("Baskıya göre kalınlık", _opt.Pressure, v => { _opt.Pressure = v; Changed(null); }));
        row.Children.Add(_pressure);
        _erase = Group(Check("Vuruşu bütün sil", _opt.StrokeErase, v => { _opt.StrokeErase = v; Changed(null); }));
        row.Children.Add(_erase);

        _shape = Group(Combo("Şekil", ShapeInfo.All.Select(s => s.N), Array.FindIndex(ShapeInfo.All, s => s.K == _opt.Shape),
            i => { _opt.Shape = ShapeInfo.All[i].K; Changed(null); }));
        row.Children.Add(_shape);
        _line = Group(Combo("Çizgi biçimi", ShapeInfo.Styles.Select(s => s.N), 0, i => { _opt.LineStyle = ShapeInfo.Styles[i].S; Changed(null); }));
        row.Children.Add(_line);
        _heads = Group(
            Combo("Ok başı yeri", ShapeInfo.HeadPlaces.Select(h => h.N), 0, i => { _opt.Heads = ShapeInfo.HeadPlaces[i].H; Changed(null); }),
            Combo("Ok başı türü", ShapeInfo.HeadKinds.Select(h => h.N), 0, i => { _opt.HeadKind = ShapeInfo.HeadKinds[i].K; Changed(null); }));
        row.Children.Add(_heads);
        _fill = Group(
            Check("Dolgu", _opt.Fill, v => { _opt.Fill = v; Changed(StyleChange.Dolgu); }),
            Combo("Dolgu rengi", Palette.Select(p => p.Name), Array.FindIndex(Palette, p => p.Color == _opt.FillColor),
                i => { _opt.FillColor = Palette[i].Color; Changed(StyleChange.Dolgu); }));
        row.Children.Add(_fill);
        int[] fontSizes = { 12, 16, 20, 28, 36, 48, 72 };
        _text = Group(
            Check("Kalın", _opt.Bold, v => { _opt.Bold = v; Changed(null); }),
            Combo("Yazı boyu", fontSizes.Select(f => f.ToString()), Array.IndexOf(fontSizes, (int)_opt.FontSize), i => { _opt.FontSize = fontSizes[i]; Changed(null); }),
            Check("Çerçeve", _opt.Border, v => { _opt.Border = v; Changed(StyleChange.Cerceve); }),
            Combo("Çerçeve rengi", Palette.Select(p => p.Name), 0, i => { _opt.BorderColor = Palette[i].Color; Changed(StyleChange.Cerceve); }));
        row.Children.Add(_text);

        _selection = Group(
            ActionButton("\uE7AD", "Sola döndür", () => _layer?.RotateSelection(-15)),
            ActionButton("\uE7AD", "Sağa döndür", () => _layer?.RotateSelection(15)),
            ActionButton("\uE74D", "Seçileni sil (Delete)", () => _layer?.DeleteSelection()));
        ((Button)_selection.Children[0]).RenderTransform = new ScaleTransform(-1, 1, 17, 15);
        row.Children.Add(_selection);
        row.Children.Add(Gap());

        _paper = Combo("Kâğıt", Paper.All, 0, i => { if (!_syncing) _layer?.SetPaper(Paper.All[i]); });
        _ruler = Check("Cetvel", false, v => { if (_layer != null) _layer.RulerVisible = v; });
        _unit = Combo("Cetvel birimi", Ruler.Units, 0, i => { if (_layer != null) _layer.Ruler.Unit = Ruler.Units[i]; });
        row.Children.Add(Group(_paper, _ruler, _unit));
        row.Children.Add(Gap());

        _undo = ActionButton("\uE7A7", "Geri al (Ctrl+Z)", Undo);
        _redo = ActionButton("\uE7A6", "Yinele (Ctrl+Y)", Redo);
        row.Children.Add(Group(_undo, _redo,
            ActionButton("\uE894", "Hepsini temizle", () => _layer?.ClearAll()),
            ActionButton("\uE74E", "Kaydet", () => SaveRequested?.Invoke()),
            ActionButton("\uE8A5", "Kalemle yeni boş sayfa", () => NewPageRequested?.Invoke()),
            ActionButton("\uE711", "Kalem modunu kapat (Esc)", () => CloseRequested?.Invoke())));
        Changed(null);
    }

    /// <summary>Araç çubuğunun yönettiği kalem katmanı; null iken çubuk gizlenir.</summary>
    public PenLayer? Layer
    {
        get => _layer;
        set
        {
            if (_layer != null) _layer.HistoryChanged -= UpdateHistory;
            _layer = value;
            Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            if (value == null) return;
            value.HistoryChanged += UpdateHistory;
            _syncing = true;
            _paper.SelectedIndex = Math.Max(0, Array.IndexOf(Paper.All, value.PaperName));
            _ruler.IsChecked = value.RulerVisible;
            _unit.SelectedIndex = Math.Max(0, Array.IndexOf(Ruler.Units, value.Ruler.Unit));
            _syncing = false;
            value.Apply(_opt);
            UpdateHistory();
        }
    }

    public void Undo() => _layer?.Undo();
    public void Redo() => _layer?.Redo();

    void UpdateHistory()
    {
        _undo.IsEnabled = _layer?.CanUndo == true;
        _redo.IsEnabled = _layer?.CanRedo == true;
    }

    // Seçenek değişti: katmana uygula; seçim aracında seçili öğelerin biçimi de değişir.
    void Changed(StyleChange? restyle)
    {
        var t = _opt.Tool;
        foreach (var (tool, b) in _toolButtons)
        {
            if (tool == t) b.SetResourceReference(Control.BackgroundProperty, ThemeKeys.ProgramButton);
            else b.Background = Brushes.Transparent;
        }
        Show(_pressure, t == PenTool.Kalem);
        Show(_opacity, t is not (PenTool.Marker or PenTool.Silgi or PenTool.Kaydir));
        Show(_erase, t == PenTool.Silgi);
        Show(_shape, t == PenTool.Sekil);
        Show(_line, t is PenTool.Sekil or PenTool.Ok);
        Show(_heads, t == PenTool.Ok);
        Show(_fill, (t == PenTool.Sekil && ShapeInfo.CanFill(_opt.Shape)) || t is PenTool.Metin or PenTool.Sec);
        Show(_text, t is PenTool.Metin or PenTool.Sec);
        Show(_selection, t == PenTool.Sec);
        if (_layer == null) return;
        _layer.Apply(_opt);
        if (t == PenTool.Sec && restyle is { } what) _layer.RestyleSelection(what, _opt);
    }

    static void Show(UIElement e, bool on) => e.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    static StackPanel Group(params UIElement[] items)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        foreach (var i in items) p.Children.Add(i);
        return p;
    }

    static Border Gap() => new() { Width = 1, Height = 22, Margin = new Thickness(4, 0, 4, 0), Background = Brushes.Gray, Opacity = .4 };

    static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };

    static Button ActionButton(string glyph, string tip, Action click)
    {
        var b = UI.IconButton(glyph, tip);
        b.SetResourceReference(Control.ForegroundProperty, ThemeKeys.ToolbarText);
        b.Click += (_, _) => click();
        return b;
    }

    static CheckBox Check(string text, bool on, Action<bool> changed)
    {
        var c = new CheckBox { Content = text, IsChecked = on, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0) };
        c.SetResourceReference(Control.ForegroundProperty, ThemeKeys.ToolbarText);
        c.Click += (_, _) => changed(c.IsChecked == true);
        return c;
    }

    static ComboBox Combo(string tip, IEnumerable<string> items, int selected, Action<int> changed)
    {
        var c = new ComboBox { ToolTip = tip, ItemsSource = items.ToList(), SelectedIndex = Math.Max(0, selected), Height = 24, MinWidth = 70, Margin = new Thickness(2, 0, 2, 0), VerticalContentAlignment = VerticalAlignment.Center };
        c.SelectionChanged += (_, _) => { if (c.SelectedIndex >= 0) changed(c.SelectedIndex); };
        return c;
    }

    static Slider Slide(double min, double max, double value, Action<double> changed)
    {
        var s = new Slider { Minimum = min, Maximum = max, Value = value, Width = 90, VerticalAlignment = VerticalAlignment.Center };
        // Art arda gelen aynı türden biçim değişiklikleri katmanda tek geri alma adımında toplanır.
        s.ValueChanged += (_, _) => changed(s.Value);
        return s;
    }
}
