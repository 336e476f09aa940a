/*
 * Builds and runs one browser window. The constructor assembles the header, menu, tab row,
 * toolbar, find bar, pen bar and screenshot strip in code. It keeps a list of BrowserTab objects:
 * each tab's header sits in the tab strip and its web view is stacked in one shared grid. _current
 * is the hub of the class: toolbar buttons, menu items and keyboard shortcuts all act on it, and
 * UpdateChrome refreshes buttons, title and address from it whenever the selected tab or its state
 * changes. Pen mode lays a PenLayer over a tab's view, and navigation, tab closing and window
 * closing first go through ExitPen or ConfirmPenClose so unsaved ink can be saved. Tab URLs from
 * every open window are written to settings as the session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;

namespace NorbeNor;

/// <summary>
/// Each window keeps its own tabs and controls. The static helpers AllWindows and SaveSession reach
/// across all open MainWindow instances through the application's window list, so settings changes
/// and session saving cover every window, not only this one.
/// </summary>
public class MainWindow : Window
{
    /// <summary>
    /// Opened in a new selected tab when either header logo is clicked; it is never loaded into the
    /// current tab.
    /// </summary>
    public const string SchoolSite = "https://www.alrinia.gov.tr/";
    /// <summary>
    /// Shown verbatim by Yardım &gt; Kısayollar. Nothing derives it from OnShortcut, so any key
    /// added or changed there has to be edited here by hand.
    /// </summary>
    private const string Shortcuts = "Ctrl+T  Yeni sekme\nCtrl+W  Sekmeyi kapat\nCtrl+Tab  Sonraki sekme\nCtrl+N  Yeni pencere\nCtrl+L  Adres çubuğu\nF5  Yenile\nAlt+Sol / Sağ  Geri / İleri\nCtrl+D  Yer imi ekle\nCtrl+H  Geçmiş\nCtrl+Shift+Delete  Geçmişi sil\nCtrl+F  Sayfada bul\nCtrl+P  Yazdır\nCtrl+O  Dosya aç (PDF)\nCtrl+Shift+S  Word (DOCX) olarak kaydet\nCtrl+Shift+E  Ekran görüntüsü\nCtrl+Shift+K  Kalem modu\nCtrl+Z / Ctrl+Y  Kalemde Geri al / Yinele\nCtrl+Shift+PageUp / PageDown  Sekmeyi sola / sağa taşı\nCtrl+J  İndirilenler\nCtrl + / -  Yakınlaştır / Uzaklaştır\nF11  Tam ekran";

    /// <summary>
    /// Order matches the tab strip. MoveTabTo moves an item in this list and in _tabStrip.Children
    /// together, and CloseTab uses the index in this list to pick the next selected tab.
    /// </summary>
    private readonly List<BrowserTab> _tabs = new();
    /// <summary>
    /// Null before the first tab is selected and briefly inside CloseTab. Every command handler
    /// null-checks it, because a key can arrive while no tab exists.
    /// </summary>
    private BrowserTab? _current;
    /// <summary>
    /// Path of the last saved screenshot. The "Klasörü aç" button selects this file in Explorer if
    /// it still exists, otherwise it falls back to SaveTarget.OpenFolder.
    /// </summary>
    private string? _lastShotFile;

    /// <summary>
    /// Tab headers are children here, in the same order as _tabs, so a header's child index equals
    /// its tab's list index.
    /// </summary>
    private readonly StackPanel _tabStrip = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Every tab's web view and every pen layer is added to this single grid cell. Which one is
    /// seen is left to BrowserTab.SetActive and UpdateVisibility rather than to layout.
    /// </summary>
    private readonly Grid _pages = new();

    private readonly TextBox _address = new();
    private readonly Button _back, _forward, _reload, _home, _star, _clear;
    private readonly Button _shield, _docx, _shot, _penButton;
    private readonly PenBar _penBar = new();
    /// <summary>
    /// Right-docked screenshot panel. It stays collapsed until TakeScreenshotAsync shows it, and is
    /// hidden again by CancelShot or by the timer after a save.
    /// </summary>
    private readonly Border _shotStrip = new();
    private readonly Image _shotThumb = new() { Width = 64, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new Thickness(0, 0, 0, 8) };
    private readonly TextBlock _shotInfo = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Width = 70 };
    private readonly StackPanel _shotButtons = new();
    /// <summary>
    /// Assigned in BuildShotStrip, which the constructor calls before any handler can read it;
    /// hence the null-forgiving initializer.
    /// </summary>
    private Button _shotOpenFolder = null!;
    /// <summary>
    /// Screenshot waiting to be saved as JPEG or PDF. It is cleared on a successful save or on
    /// cancel, and the hide timer leaves the strip visible while it is non-null.
    /// </summary>
    private BitmapSource? _pendingShot;
    /// <summary>
    /// Recreated by each HideShotStripSoon call and stopped when a new screenshot arrives, so an
    /// older countdown cannot hide a fresh image.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _shotHideTimer;
    // Taşıma çubuğu: basılı tutup yana sürükleyerek sekmelerin sırasını değiştirir.
    private BrowserTab? _dragTab;
    /// <summary>
    /// Pointer position in strip coordinates at mouse-down. A drag starts only after the pointer
    /// moves 10 pixels horizontally from it.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// False between mouse-down and the 10-pixel threshold. EndTabDrag reports whether it was true,
    /// so a plain click on a tab is not swallowed.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Holds the number of requests blocked on the current page next to the shield glyph.
    /// UpdateShield leaves it empty when blocking is off or the count is zero.
    /// </summary>
    private readonly TextBlock _shieldCount = new()
    {
        FontSize = 11,
        FontWeight = FontWeights.SemiBold,
        Margin = new Thickness(3, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly Menu _menu = new();
    private readonly Border _header = new();
    private readonly ComboBox _themeBox = new();
    private readonly Image _leftLogo = new();
    /// <summary>
    /// White rounded frame in the header's third grid column holding the portrait image. Its fixed
    /// 50-pixel height caps the header height that the image can force.
    /// </summary>
    private readonly Border _ataturk = new()
    {
        Background = System.Windows.Media.Brushes.White,
        CornerRadius = new CornerRadius(6),
        Margin = new Thickness(8, 4, 8, 4),
        Padding = new Thickness(6, 2, 6, 2),
        Height = 50,
        ToolTip = "Mustafa Kemal Atatürk",
        VerticalAlignment = VerticalAlignment.Center,
        ClipToBounds = true
    };
    /// <summary>
    /// Collapsed by default. UpdateFlag shows it only while the current theme reports IsHoliday,
    /// and sets the tooltip from NationalDays.Today at that time.
    /// </summary>
    private readonly Image _flag = new()
    {
        Height = 44,
        Margin = new Thickness(8, 4, 0, 4),
        Stretch = System.Windows.Media.Stretch.Uniform,
        VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Set while SyncThemeBox changes the combo box selection in code, so the SelectionChanged
    /// handler does not call ThemeManager.Apply again for a change the theme itself caused.
    /// </summary>
    private bool _syncingTheme;
    /// <summary>
    /// Debounce timer for redrawing the header pattern. It is created lazily by SchedulePattern and
    /// reused afterwards.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _patternTimer;
    /// <summary>
    /// Header plus toolbar. SetFullScreen collapses this one panel to hide the menu, tabs and
    /// toolbar together.
    /// </summary>
    private readonly DockPanel _chrome = new();
    private readonly MenuItem _bookmarksMenu = new() { Header = "_Yer imleri" };
    private readonly Border _findBar = new();
    private readonly TextBox _findBox = new();
    private readonly TextBlock _findCount = new();
    /// <summary>
    /// The CoreWebView2s whose find events have been subscribed. StartFindAsync adds to it, so
    /// each core gets its count handlers only once, however often the user returns to its tab.
    /// </summary>
    private readonly HashSet<CoreWebView2> _findHooked = new();
    private bool _fullScreen;
    /// <summary>
    /// Window state recorded on entering full screen and restored on leaving. It is only meaningful
    /// while _fullScreen is true.
    /// </summary>
    private WindowState _stateBeforeFull;

    /// <summary>
    /// Convenience constructor for a single start page, used when a new window opens on the home
    /// page.
    /// </summary>
    public MainWindow(string startUrl) : this(new List<string> { startUrl }) { }

    /// <summary>
    /// Only builds controls here. Tabs are created in the Loaded handler at the end, because
    /// AddTabAsync awaits WebView2 start-up and shows dialogs owned by this window.
    /// </summary>
    public MainWindow(List<string> startUrls)
    {
        Title = "IxdaBex";
        Width = 1280; Height = 820; MinWidth = 520; MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
        FontSize = 13;
        // The T.* keys are dynamic resource references. Switching themes replaces the resources,
        // and every control bound this way repaints without extra code.
        SetResourceReference(BackgroundProperty, ThemeKeys.Window);
        Icon = Program.AppIcon;

        _back = UI.IconButton("\uE72B", "Geri (Alt+Sol ok)", 15);
        _forward = UI.IconButton("\uE72A", "İleri (Alt+Sağ ok)", 15);
        _reload = UI.IconButton("\uE72C", "Yenile (F5)", 15);
        _home = UI.IconButton("\uE80F", "Ana sayfa (Alt+Home)", 15);
        _star = UI.IconButton("\uE734", "Bu sayfayı yer imlerine ekle (Ctrl+D)", 15);
        _back.Click += (_, _) => GoBack();
        _forward.Click += (_, _) => GoForward();
        _reload.Click += (_, _) => ReloadOrStop();
        _home.Click += (_, _) => GoTo(Storage.Settings.HomePage);
        _star.Click += (_, _) => ToggleBookmark();

        // Docking order matters. The four left buttons go first, then right-docked items stack
        // inward from the right edge in the order added: _clear outermost, then star, shield,
        // DOCX, screenshot and pen. The address box is added last, so LastChildFill gives it all
        // remaining width.
        var toolbar = new DockPanel { Margin = new Thickness(6, 4, 6, 6), LastChildFill = true };
        foreach (var b in new[] { _back, _forward, _reload, _home })
        {
            b.SetResourceReference(ForegroundProperty, ThemeKeys.ToolbarText);
            DockPanel.SetDock(b, Dock.Left);
            toolbar.Children.Add(b);
        }

        _clear = new Button
        {
            Style = UI.FlatButton,
            Padding = new Thickness(12, 0, 12, 0),
            Height = 30,
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "Ziyaret geçmişini, önbelleği ve indirme geçmişini siler (Ctrl+Shift+Delete)",
            Content = ClearButtonContent("Geçmişi sil")
        };
        _clear.SetResourceReference(BackgroundProperty, ThemeKeys.ClearButton);
        _clear.SetResourceReference(ForegroundProperty, ThemeKeys.ClearButtonText);
        _clear.Click += (_, _) => ClearHistory();

        DockPanel.SetDock(_clear, Dock.Right);
        toolbar.Children.Add(_clear);

        // Reklam engelleme: tıklanınca menü açılır.
        _shield = UI.IconButton("\uEA18", "Reklam engelleme", 15);
        // Auto width lets the button grow when the blocked-request count appears beside the glyph.
        _shield.Width = double.NaN;
        _shield.Padding = new Thickness(8, 0, 8, 0);
        var shieldContent = new StackPanel { Orientation = Orientation.Horizontal };
        shieldContent.Children.Add(new TextBlock
        {
            Text = "\uEA18",
            FontFamily = UI.IconFont,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        });
        shieldContent.Children.Add(_shieldCount);
        _shield.Content = shieldContent;
        _shield.Click += (_, _) => ShowAdBlockMenu();

        // Sayfa eylemlerinin sağ üst tarafa toplanmış ikon grubu
        _docx = TextToolButton("\uE8A5", "DOCX", "Sayfanın metnini ve görsellerini Word belgesi (DOCX) olarak kaydet (Ctrl+Shift+S)");
        // Exports whatever tab is current at click time; _current may be null, and the null case
        // is left to DocxExport.
        _docx.Click += async (_, _) => await DocxExport.SaveAsync(this, _current);

        _shot = TextToolButton("\uE722", "", "Ekran görüntüsü: sayfanın görünen bölümünü panoya kopyalar (Ctrl+Shift+E)");
        _shot.Click += async (_, _) => await TakeScreenshotAsync();

        _penButton = TextToolButton("\uE76D", "Kalem", "Kalem modu: sayfaya ya da boş sayfaya yaz, çiz (Ctrl+Shift+K)");
        _penButton.Click += async (_, _) => await TogglePenAsync();

        foreach (var b in new[] { _star, _shield, _docx, _shot, _penButton })
        {
            b.SetResourceReference(ForegroundProperty, ThemeKeys.ToolbarText);
            DockPanel.SetDock(b, Dock.Right);
            toolbar.Children.Add(b);
        }

        _address.Height = 30;
        _address.VerticalContentAlignment = VerticalAlignment.Center;
        _address.Padding = new Thickness(10, 0, 10, 0);
        _address.FontSize = 14;
        _address.BorderThickness = new Thickness(1);
        _address.Margin = new Thickness(6, 0, 4, 0);
        _address.SetResourceReference(BackgroundProperty, ThemeKeys.Address);
        _address.SetResourceReference(ForegroundProperty, ThemeKeys.AddressText);
        _address.SetResourceReference(BorderBrushProperty, ThemeKeys.Border);
        // Enter navigates the typed text. Escape throws away the edit by reloading the current URL
        // into the box and hands focus back to the page.
        _address.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { NavigateFromAddress(); e.Handled = true; }
            else if (e.Key == Key.Escape) { UpdateAddress(); _current?.View.Focus(); e.Handled = true; }
        };
        // Selecting all on focus means typing replaces the whole address.
        _address.GotKeyboardFocus += (_, _) => _address.SelectAll();
        // The first click only focuses the box. Marking it handled stops the click from placing a
        // caret, which would clear the selection made on focus.
        _address.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!_address.IsKeyboardFocusWithin) { _address.Focus(); e.Handled = true; }
        };
        toolbar.Children.Add(_address);

        var toolbarBar = new Border { Child = toolbar };
        toolbarBar.SetResourceReference(BackgroundProperty, ThemeKeys.Toolbar);

        var newTabButton = UI.IconButton("\uE710", "Yeni sekme (Ctrl+T)", 13);
        newTabButton.SetResourceReference(BackgroundProperty, ThemeKeys.TabInactive);
        newTabButton.SetResourceReference(ForegroundProperty, ThemeKeys.TabInactiveText);
        newTabButton.Width = newTabButton.Height = 28;
        newTabButton.Click += async (_, _) => await NewTabAsync();
        // The scroll bar is hidden, so the wheel handler below is the only way to scroll tabs with
        // the mouse.
        var tabScroll = new ScrollViewer
        {
            Content = _tabStrip,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        tabScroll.PreviewMouseWheel += (_, e) =>
        {
            // Turns vertical wheel motion into horizontal scrolling at half speed: one notch of
            // Delta 120 moves the strip 60 pixels, and wheel-down moves right.
            tabScroll.ScrollToHorizontalOffset(tabScroll.HorizontalOffset - e.Delta / 2.0);
            e.Handled = true;
        };
        // Drag move, drop and capture loss all go through the strip. PreviewMouseLeftButtonUp
        // marks the event handled only after a real drag, so a click still selects the tab.
        _tabStrip.PreviewMouseMove += OnTabDragMove;
        _tabStrip.PreviewMouseLeftButtonUp += (_, e) => { if (EndTabDrag()) e.Handled = true; };
        _tabStrip.LostMouseCapture += (_, _) => EndTabDrag();

        // LastChildFill is off so the + button sits right after the last tab instead of stretching
        // across the row.
        var tabRow = new DockPanel { Margin = new Thickness(6, 6, 6, 0), LastChildFill = false };
        DockPanel.SetDock(tabScroll, Dock.Left);
        DockPanel.SetDock(newTabButton, Dock.Left);
        tabRow.Children.Add(tabScroll);
        tabRow.Children.Add(newTabButton);
        // + düğmesine yer kalsın diye sekme şeridinin genişliği sınırlanır.
        tabRow.SizeChanged += (_, _) => tabScroll.MaxWidth = Math.Max(0, tabRow.ActualWidth - 40);

        BuildMenu();
        _menu.Background = System.Windows.Media.Brushes.Transparent;
        _menu.Padding = new Thickness(4, 2, 4, 2);
        _menu.VerticalAlignment = VerticalAlignment.Center;

        // Added last to menuBar, so it takes the space left between the menu and the theme bar and
        // aligns its buttons to the right.
        var siteBar = new SiteButtonPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 2, 0, 2)
        };
        // OpenSite is passed as the click callback, so each site button opens its address in a new
        // selected tab.
        foreach (var site in SiteButtons.All) siteBar.Children.Add(SiteButtons.Create(site, OpenSite));

        var themeBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 6, 3),
            VerticalAlignment = VerticalAlignment.Center
        };
        var themeLabel = new TextBlock
        {
            Text = "Tema:",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 6, 0) // Menü(ler) ile tema arasında ayraç
        };
        themeLabel.SetResourceReference(TextBlock.ForegroundProperty, ThemeKeys.MenuText);
        themeBar.Children.Add(themeLabel);
        BuildThemeBox();
        themeBar.Children.Add(_themeBox);
        // Both logos open SchoolSite, whereas the home button uses the configurable
        // Storage.Settings.HomePage.
        var schoolLogo = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(4, 2, 4, 2),
            Margin = new Thickness(10, 0, 0, 0),
            Child = new Image
            {
                Source = Program.LogoWide,
                Height = 24
            },
            ToolTip = "Millî Eğitim Bakanlığı web sitesi",
            Cursor = System.Windows.Input.Cursors.Hand
        };
        schoolLogo.MouseLeftButtonUp += (_, _) => OpenSite(SchoolSite);
        RenderOptions.SetBitmapScalingMode(schoolLogo.Child, BitmapScalingMode.HighQuality);
        themeBar.Children.Add(schoolLogo);
        _leftLogo.Source = Program.Mark;
        _leftLogo.Width = _leftLogo.Height = 22;
        RenderOptions.SetBitmapScalingMode(_leftLogo, BitmapScalingMode.HighQuality);
        var menuBadge = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(3),
            Margin = new Thickness(6, 2, 0, 2),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _leftLogo,
            ToolTip = "Millî Eğitim Bakanlığı web sitesi",
            Cursor = System.Windows.Input.Cursors.Hand
        };
        menuBadge.MouseLeftButtonUp += (_, _) => OpenSite(SchoolSite);

        // Badge and menu dock left and the theme bar docks right, so the site buttons, added last,
        // fill the gap in the middle.
        var menuBar = new DockPanel();
        menuBar.SetResourceReference(Panel.BackgroundProperty, ThemeKeys.Menu);
        DockPanel.SetDock(menuBadge, Dock.Left);
        DockPanel.SetDock(_menu, Dock.Left);
        DockPanel.SetDock(themeBar, Dock.Right);
        menuBar.Children.Add(menuBadge);
        menuBar.Children.Add(_menu);
        menuBar.Children.Add(themeBar);
        menuBar.Children.Add(siteBar);

        // Üstte menü, altında sekmeler
        var menuAndTabs = new DockPanel();
        DockPanel.SetDock(menuBar, Dock.Top);
        menuAndTabs.Children.Add(menuBar);
        // tabRow has no dock set, so as the last child it fills what menuBar leaves below it.
        menuAndTabs.Children.Add(tabRow);

        _ataturk.Child = new Image { Source = Program.Ataturk, Stretch = System.Windows.Media.Stretch.Uniform };
        RenderOptions.SetBitmapScalingMode(_ataturk.Child, BitmapScalingMode.HighQuality);

        // Three columns: a star column for the menu and tab rows, and two auto columns for the
        // flag and the portrait, which keep their natural width at the right.
        var headerInner = new Grid();
        headerInner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        headerInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        headerInner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _flag.Source = TurkishFlag.Image;
        Grid.SetColumn(_flag, 1);
        Grid.SetColumn(_ataturk, 2);
        headerInner.Children.Add(menuAndTabs);
        headerInner.Children.Add(_flag);
        headerInner.Children.Add(_ataturk);
        // Called once here so the flag is correct at start-up; afterwards OnThemeChanged keeps it
        // current.
        UpdateFlag();
        _header.Child = headerInner;
        // Every header resize may change the pattern bitmap size. SchedulePattern defers the
        // redraw so a drag-resize does not render on every step.
        _header.SizeChanged += (_, _) => SchedulePattern();
        // ThemeManager.Changed is static, so the handler is removed when the window closes;
        // otherwise a closed window would keep being updated and kept alive.
        ThemeManager.Changed += OnThemeChanged;
        Closed += (_, _) => ThemeManager.Changed -= OnThemeChanged;
        UpdateHeaderBackground();

        BuildFindBar();
        DockPanel.SetDock(_header, Dock.Top);
        DockPanel.SetDock(toolbarBar, Dock.Top);
        _chrome.Children.Add(_header);
        _chrome.Children.Add(toolbarBar);

        // Pen bar buttons act on the current tab. Close asks about unsaved ink, just like pressing
        // Escape.
        _penBar.SaveRequested += SavePenDrawing;
        _penBar.CloseRequested += () => ExitPen(_current, true);
        _penBar.NewPageRequested += async () => await NewPenPageAsync();

        BuildShotStrip();

        // Top-docked panels stack in order (chrome, find bar, pen bar), the screenshot strip docks
        // right, and _pages, added last, fills the rest.
        var layout = new DockPanel();
        DockPanel.SetDock(_chrome, Dock.Top);
        DockPanel.SetDock(_findBar, Dock.Top);
        DockPanel.SetDock(_penBar, Dock.Top);
        DockPanel.SetDock(_shotStrip, Dock.Right);
        layout.Children.Add(_chrome);
        layout.Children.Add(_findBar);
        layout.Children.Add(_penBar);
        layout.Children.Add(_shotStrip);
        layout.Children.Add(_pages);
        Content = layout;

        // PreviewKeyDown tunnels from the window down, so shortcuts are seen before the focused
        // WPF control handles the key.
        PreviewKeyDown += OnShortcut;
        Storage.Changed += OnStorageChanged;
        Closed += (_, _) => Storage.Changed -= OnStorageChanged;
        // Skipped when no MainWindow is listed any more, which keeps the stored LastSession from
        // being overwritten with an empty list.
        Closed += (_, _) => { if (AllWindows().Any()) SaveSession(); };
        // Start URLs are opened one after another in the given order, so the strip order matches
        // the list. Only the first becomes the selected tab.
        Loaded += async (_, _) =>
        {
            for (int i = 0; i < startUrls.Count; i++)
                await AddTabAsync(startUrls[i], select: i == 0);
        };
    }

    /// <summary>
    /// Returns a fresh panel on every call, so ClearHistory can swap the button label to "Silindi
    /// ✓" and back without reusing a visual element.
    /// </summary>
    private static StackPanel ClearButtonContent(string text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new TextBlock
        {
            Text = "\uE74D",
            FontFamily = UI.IconFont,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        });
        panel.Children.Add(new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    // ---------- Sekmeler ----------

    public async Task<BrowserTab> NewTabAsync() => await AddTabAsync(BlankPage.Url, select: true, focusAddress: true);

    /// <summary>
    /// async void, because it is handed out as a plain callback to the site buttons and logos. The
    /// created tab is not used.
    /// </summary>
    private async void OpenSite(string url) => await AddTabAsync(url, select: true);

    /// <summary>
    /// Order of steps: register the tab, add its header and view, select it, then await InitAsync,
    /// and only then navigate. Selecting before initialisation updates the chrome at once. If
    /// InitAsync throws, a message is shown and the tab is returned without navigation and stays in
    /// the strip.
    /// </summary>
    public async Task<BrowserTab> AddTabAsync(string? url, bool select, bool focusAddress = false)
    {
        var tab = new BrowserTab(this);
        // State changes of background tabs are ignored; the chrome only mirrors the selected tab.
        tab.StateChanged += t => { if (t == _current) UpdateChrome(); };
        // Every navigation rewrites the session, so reopening the program restores the latest
        // URLs.
        tab.View.SourceChanged += (_, _) => SaveSession();
        _tabs.Add(tab);
        _tabStrip.Children.Add(tab.Header);
        _pages.Children.Add(tab.View);
        // Şeritteki sekmeye basılı tutup sürükleyerek sıralama değiştirilir
        tab.Header.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Records a possible drag start on every press. OnTabDragMove decides later whether it
            // becomes a drag.
            _dragTab = tab;
            _dragStart = e.GetPosition(_tabStrip);
            _dragging = false;
        };
        if (select) SelectTab(tab);

        try
        {
            await tab.InitAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this,
                "Web görünümü başlatılamadı. Bilgisayarda \"Microsoft Edge WebView2 Runtime\" kurulu olmalı.\n\n" + ex.Message,
                "IxdaBex", MessageBoxButton.OK, MessageBoxImage.Error);
            return tab;
        }

        if (url != null) tab.Navigate(url);
        // Re-checked after the await, because the user may have switched tabs while the view was
        // starting; then the chrome and focus are left alone.
        if (tab == _current)
        {
            UpdateChrome();
            if (focusAddress)
            {
                _address.Focus();
                _address.SelectAll();
            }
        }
        return tab;
    }

    public void SelectTab(BrowserTab tab)
    {
        // Re-selecting the current tab does nothing, so no StopFind and no focus change.
        if (_current == tab) return;
        _current?.SetActive(false);
        // Closes the find bar while _current still points at the old tab, so its search is the one
        // that gets stopped.
        StopFind();
        _current = tab;
        tab.SetActive(true);
        tab.Header.BringIntoView();
        // The pen bar follows the newly selected tab's layer, or null when that tab is not in pen
        // mode.
        _penBar.Layer = tab.Pen;
        UpdateChrome();
    }

    public void CloseTab(BrowserTab tab)
    {
        // A tab not in this window's list is ignored, which also makes a repeated close harmless.
        int idx = _tabs.IndexOf(tab);
        if (idx < 0) return;
        // When the user chooses to save first, the close is called off now and the lambda retries
        // CloseTab once the save succeeds.
        if (!ConfirmPenClose(tab, () => CloseTab(tab))) return;

        _tabs.RemoveAt(idx);
        SaveSession();
        _tabStrip.Children.Remove(tab.Header);
        _pages.Children.Remove(tab.View);
        if (tab.Pen != null)
        {
            _pages.Children.Remove(tab.Pen);
            tab.Pen = null;
            if (tab == _current) _penBar.Layer = null;
        }

        // Closing the last tab closes the window as well, with _current cleared first.
        if (_tabs.Count == 0)
        {
            _current = null;
            tab.View.Dispose();
            Close();
            return;
        }

        // _current is cleared before SelectTab, so it does not try to deactivate the removed tab
        // and does not return early.
        if (tab == _current)
        {
            _current = null;
            // Picks the tab that slid into the freed slot, or the new last one. Closing index 2 of
            // three tabs leaves two tabs and selects index 1; closing index 0 selects the former
            // second tab, now at 0.
            SelectTab(_tabs[Math.Min(idx, _tabs.Count - 1)]);
        }

        // The view is disposed only after another tab is active, so focus and selection have moved
        // off it first.
        tab.View.Dispose();
    }

    private void CycleTab(int dir)
    {
        if (_tabs.Count < 2 || _current == null) return;
        // Wraps in both directions. With 3 tabs and the current at 0, dir -1 gives (0 - 1 + 3) % 3
        // = 2, the last tab; adding Count keeps the left operand non-negative.
        int i = (_tabs.IndexOf(_current) + dir + _tabs.Count) % _tabs.Count;
        SelectTab(_tabs[i]);
    }

    private void UpdateChrome()
    {
        // Reads everything from _current. With no tab, both navigation buttons are disabled and
        // the title falls back to the program name.
        var tab = _current;
        var core = tab?.Core;
        _back.IsEnabled = core?.CanGoBack == true;
        _forward.IsEnabled = core?.CanGoForward == true;
        UI.SetGlyph(_reload, tab?.IsLoading == true ? "\uE711" : "\uE72C");
        _reload.ToolTip = tab?.IsLoading == true ? "Durdur (Esc)" : "Yenile (F5)";
        Title = tab == null ? "IxdaBex" : tab.Title + " - IxdaBex";
        // Skipped while the user is typing in the address box, so a page update does not overwrite
        // the half-typed text.
        if (!_address.IsKeyboardFocusWithin) UpdateAddress();
        UpdateStar();
        UpdateShield();
        UI.Spin(_leftLogo, tab?.IsLoading == true);
        // A theme-coloured background marks that the current tab is in pen mode; otherwise the
        // button is transparent.
        if (tab?.Pen != null)
        {
            _penButton.SetResourceReference(BackgroundProperty, ThemeKeys.ProgramButton);
        }
        else
        {
            _penButton.Background = System.Windows.Media.Brushes.Transparent;
        }
    }

    // ---------- Reklam engelleme ----------

    private void UpdateShield()
    {
        // Blocking counts as off when it is globally disabled or when the current page's host is
        // on the allowed list; the shield is then dimmed to 45% opacity.
        var tab = _current;
        bool disabled = !Storage.Settings.AdBlockEnabled || (tab != null && AdBlock.IsSiteAllowed(tab.PageHost));
        _shield.Opacity = disabled ? 0.45 : 1;
        // The count is shown only when blocking is active and at least one request was blocked;
        // zero and null both give an empty label.
        _shieldCount.Text = disabled ? "" : tab?.BlockedCount > 0 ? tab.BlockedCount.ToString() : "";
        _shield.ToolTip = disabled
            ? "Reklam engelleme bu sayfada kapalı"
            : $"Reklam engelleme açık: bu sayfada {tab?.BlockedCount ?? 0} istek engellendi";
    }

    private void ShowAdBlockMenu()
    {
        var tab = _current;
        // The menu is built anew on every click, so every item reflects the current settings and
        // page.
        var menu = new ContextMenu { PlacementTarget = _shield, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(new MenuItem
        {
            Header = Storage.Settings.AdBlockEnabled
                ? $"Bu sayfada {tab?.BlockedCount ?? 0} reklam/izleyici engellendi"
                : "Reklam engelleme kapalı",
            IsEnabled = false
        });
        menu.Items.Add(new Separator());

        // With no tab or no usable host, Site returns empty and the per-site switch is left out.
        string site = AdBlock.Site(tab?.PageHost);
        if (!string.IsNullOrEmpty(site))
        {
            bool allowed = AdBlock.IsSiteAllowed(tab!.PageHost);
            var siteItem = new MenuItem
            {
                Header = site + " sitesinde engelle",
                IsCheckable = true,
                IsChecked = !allowed,
                IsEnabled = Storage.Settings.AdBlockEnabled
            };
            siteItem.Click += async (_, _) =>
            {
                // Checked means block here, so the site is stored as allowed when the box is
                // unchecked; every tab's ad script is then refreshed.
                AdBlock.SetSiteAllowed(tab!.PageHost, !siteItem.IsChecked);
                await ReloadAllAsync();
            };
            menu.Items.Add(siteItem);
        }
        menu.Items.Add(AdBlockToggleItem());
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Reklam listelerini şimdi güncelle", "", UpdateAdListsAsync));
        menu.IsOpen = true;
    }

    private MenuItem AdBlockToggleItem()
    {
        var toggle = new MenuItem
        {
            Header = "Reklam engelleme (tüm siteler)",
            IsCheckable = true,
            IsChecked = Storage.Settings.AdBlockEnabled
        };
        toggle.Click += async (_, _) =>
        {
            // Global switch. ReloadAllAsync then refreshes the ad script in every tab of this
            // window and reloads the current one.
            AdBlock.SetEnabled(toggle.IsChecked);
            await ReloadAllAsync();
        };
        return toggle;
    }

    private async void UpdateAdListsAsync()
    {
        // The shield is disabled while the lists download, so the menu cannot be opened to start a
        // second update.
        _shield.IsEnabled = false;
        await AdBlock.InitAsync(forceUpdate: true);
        _shield.IsEnabled = true;
        // RuleCount is formatted with N0, so a count of 12345 is shown with digit grouping and no
        // decimals.
        MessageBox.Show(this,
            $"Reklam listeleri güncellendi.\nEngellenen sunucu sayısı: {AdBlock.RuleCount:N0}",
            "IxdaBex", MessageBoxButton.OK, MessageBoxImage.Information);
        await ReloadAllAsync();
    }

    private async Task ReloadAllAsync()
    {
        // Only tabs of this window are refreshed, one after another. Of those, only the current
        // page is reloaded, so other tabs keep their content until they are loaded again.
        foreach (var t in _tabs) await t.RefreshAdScriptAsync();
        _current?.Core?.Reload();
        UpdateShield();
    }

    // Toolbar'ın sağ üstündeki, yazı + ikonlu Word / ekran görüntüsü düğmeleri
    private static Button TextToolButton(string glyph, string text, string tip)
    {
        // Auto width plus an optional caption. An empty caption gives a glyph-only button like the
        // screenshot one.
        var b = UI.IconButton(glyph, tip, 15);
        b.Width = double.NaN;
        b.Padding = new Thickness(8, 0, 8, 0);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = UI.IconFont,
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center
        });
        if (!string.IsNullOrEmpty(text))
            content.Children.Add(new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(5, 0, 0, 0)
            });
        b.Content = content;
        return b;
    }

    // ---------- Gezinme ----------

    private void GoBack() { if (PenGuard() && _current?.Core?.CanGoBack == true) _current.Core.GoBack(); }
    /// <summary>
    /// Like GoBack: PenGuard runs first, and if the user cancels the unsaved-ink question no
    /// navigation happens.
    /// </summary>
    private void GoForward() { if (PenGuard() && _current?.Core?.CanGoForward == true) _current.Core.GoForward(); }
    /// <summary>
    /// Needs a current tab and a passed PenGuard. The URL is navigated as given, without passing
    /// through ToUrl.
    /// </summary>
    private void GoTo(string url) { if (_current != null && PenGuard()) _current.Navigate(url); }

    // Gezinmeden önce kalem modundan çıkılır; kaydedilmemiş çizim sorulur
    private bool PenGuard() => ExitPen(_current, ask: true);

    // ---------- Dosya açma ----------

    private async void OpenFile()
    {
        // Multiselect is on, and every chosen file is turned into a file URI and opened in its own
        // newly selected tab, in the dialog's order.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Dosya aç",
            Multiselect = true,
            Filter = "PDF ve desteklenen dosyalar|*.pdf;*.htm;*.html;*.txt;*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.svg;*.webp"
                     + "|PDF belgeleri (*.pdf)|*.pdf|Tüm dosyalar (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // Cancelling the dialog opens nothing.
        if (dlg.ShowDialog(this) != true) return;
        // Birden çok seçilirse her biri kendi sekmesinde açılır
        foreach (var path in dlg.FileNames)
            await AddTabAsync(new Uri(path).AbsoluteUri, select: true);
    }

    // ---------- Kalem (serbest çizim) modu ----------

    // Toolbardaki Kalem düğmesi ile Ctrl+Shift+K: açıksa kapat, değilse aç
    private async Task TogglePenAsync()
    {
        // Acts on the current tab only. Leaving pen mode may show the save question, and choosing
        // Cancel keeps pen mode on.
        if (_current?.Pen != null) ExitPen(_current, ask: true);
        else await EnterPenAsync();
    }

    // Kalemle boş bir sayfa açar
    private async Task NewPenPageAsync()
    {
        // Commits any text being typed on the current drawing before the new blank tab takes over
        // selection.
        _current?.Pen?.CommitText();
        // Opens the start page in a new tab and then enters pen mode on it with a blank surface.
        if (await AddTabAsync(BlankPage.Url, select: true) == null) return;
        await EnterPenAsync(blank: true);
    }

    private async Task EnterPenAsync(bool blank = false)
    {
        var tab = _current;
        // Needs an initialised web view and no existing layer, so a second request while a layer
        // exists does nothing.
        if (tab?.Core == null || tab.Pen != null) return;

        StopFind();

        // The pen button is disabled and the cursor shows wait while the layer is produced. The
        // finally block restores both even if CreateAsync throws, and the exception still
        // propagates.
        _penButton.IsEnabled = false;
        Cursor = System.Windows.Input.Cursors.Wait;
        PenLayer layer;
        try
        {
            layer = await PenSource.CreateAsync(tab, blank);
        }
        finally
        {
            Cursor = null;
            _penButton.IsEnabled = true;
        }
        // Üretim sürerken sekme kapatıldıysa çizim de açılmaz
        if (tab.Pen != null || !_tabs.Contains(tab)) return;

        // The layer is added to the same grid cell as the views. tab.UpdateVisibility decides what
        // is shown, and the pen bar is attached only if this tab is still the selected one.
        tab.Pen = layer;
        _pages.Children.Add(layer);
        tab.UpdateVisibility();
        if (tab == _current) _penBar.Layer = layer;
        UpdateChrome();
    }

    // ask: kaydedilmemiş çizim varken sor; dönüş false ise çıkış iptal edildi.
    private bool ExitPen(BrowserTab? tab, bool ask)
    {
        // A tab without a layer counts as already out of pen mode, so guards on plain tabs pass
        // straight through.
        var layer = tab?.Pen;
        if (layer == null) return true;
        layer.CommitText();

        // The question is asked only for unsaved ink with at least one stroke. Yes starts an
        // asynchronous save and returns false at once, so the caller's navigation is dropped. The
        // exit itself happens after the save succeeds and the layer is still attached.
        if (ask && layer.Dirty && layer.Ink.Strokes.Count > 0)
        {
            var result = MessageBox.Show(this, "Çizim kaydedilmedi. Kaydedilsin mi?",
                "Kalem modu", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel) return false;
            if (result == MessageBoxResult.Yes) { SaveThenExitAsync(tab!, layer); return false; }
        }

        // The layer leaves the grid and the tab together; the pen bar is detached only if it was
        // showing this tab's layer.
        _pages.Children.Remove(layer);
        tab!.Pen = null;
        tab.UpdateVisibility();
        if (tab == _current) _penBar.Layer = null;
        UpdateChrome();
        return true;
    }

    // Sekmelerde çiziliyorsa sekmeyi kapatmadan önce sorar. true: kapatılabilir.
    private bool ConfirmPenClose(BrowserTab? tab, Action afterSave)
    {
        // Same test as ExitPen: no layer, nothing unsaved or no strokes means the tab may close at
        // once.
        var layer = tab?.Pen;
        if (layer == null) return true;
        layer.CommitText();
        if (!layer.Dirty || layer.Ink.Strokes.Count == 0) return true;

        // The tab is brought to the front so the user can see which drawing the question is about.
        if (tab != _current) SelectTab(tab!);
        var result = MessageBox.Show(this, "Bu sekmede kalemle yazılanlar kaydedilmedi. Kaydedilsin mi?",
            "Kalem modu", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (result == MessageBoxResult.Cancel) return false;
        // Choosing No marks the drawing as saved, so a repeated pass, such as OnClosing running
        // again, does not ask about it a second time.
        if (result == MessageBoxResult.No) { layer.Dirty = false; return true; }
        SaveThenAsync(layer, afterSave); // Kaydedince afterSave çağrılır
        return false;
    }

    private async Task SaveThenAsync(PenLayer layer, Action after)
    {
        // afterSave runs only when a file was really written. A cancelled or failed save leaves
        // the close abandoned.
        if (await TrySavePenDrawingAsync(layer)) after();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Iterates a snapshot of the tabs and stops at the first one that needs a decision. After
        // a Yes save, Close runs again and the loop moves on; the saved layer is no longer dirty,
        // so the next unsaved tab is asked.
        foreach (var tab in _tabs.ToList())
            if (!ConfirmPenClose(tab, Close)) { e.Cancel = true; return; }
        base.OnClosing(e);
    }

    private async Task SaveThenExitAsync(BrowserTab tab, PenLayer layer)
    {
        // Exits only if the save worked and the tab still holds this same layer, since the layer
        // may have been removed or replaced while the dialog was open.
        if (await TrySavePenDrawingAsync(layer) && tab.Pen == layer) ExitPen(tab, ask: false);
    }

    private async void SavePenDrawing()
    {
        // The Save button has no follow-up action; the pen layer stays open after saving.
        if (_current?.Pen is { } layer) await TrySavePenDrawingAsync(layer);
    }

    private async Task<bool> TrySavePenDrawingAsync(PenLayer layer)
    {
        // The file name carries the current time, such as "Çizim 2024-03-05 14.30.12". A PDF-based
        // drawing defaults to the PDF filter, and everything else to JPEG.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Çizimi kaydet",
            FileName = $"Çizim {DateTime.Now:yyyy-MM-dd HH.mm.ss}",
            DefaultExt = ".jpg",
            Filter = "JPEG resmi (*.jpg)|*.jpg|PNG resmi (*.png)|*.png|PDF belgesi (*.pdf)|*.pdf",
            FilterIndex = layer.Pdf != null ? 3 : 1, // PDF'te sayfa sayfa saklama varsayılan olur
            InitialDirectory = SaveTarget.Folder
        };
        if (dlg.ShowDialog(this) != true) return false;
        // The chosen folder becomes the default for later save dialogs through SaveTarget.
        SaveTarget.Remember(Path.GetDirectoryName(dlg.FileName));

        Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            string path = dlg.FileName;
            // Chosen by extension. A .pdf from a PDF source becomes one page per source page, a
            // .pdf from anything else becomes a single-image PDF, .png is saved losslessly, and
            // any other extension is written as JPEG.
            if (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                if (layer.Pdf != null)
                {
                    // Her sayfa kendi boyutunda
                    var pages = new List<(byte[] Jpeg, int Width, int Height)>();
                    for (int i = 0; i < layer.Pdf.PageCount; i++)
                    {
                        // Each page is rendered and laid out before it is captured, so pages that
                        // were never scrolled into view still come out drawn. Capture uses scale 2
                        // and JPEG quality 90.
                        await layer.Pdf.EnsureRenderedAsync(i);
                        layer.UpdateLayout();
                        var shot = layer.RenderPart(layer.Pdf.PageRect(i), 2);
                        pages.Add((PdfWriter.Jpeg(shot, 90), shot.PixelWidth, shot.PixelHeight));
                    }
                    // Each entry carries its own pixel size, so mixed portrait and landscape pages
                    // keep their shape.
                    PdfWriter.SaveJpegPages(pages, path);
                }
                else
                {
                    PdfWriter.SaveImage(layer.RenderFull(), path);
                }
            }
            else
            {
                SaveImage(layer.RenderFull(), path, png: path.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
            }
            // Cleared only after the file was written; a failed save leaves the drawing marked
            // unsaved.
            layer.Dirty = false;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception while rendering or writing ends up here and returns false, so callers
            // that close or exit afterwards do not go on.
            MessageBox.Show(this, "Çizim kaydedilemedi:\n" + ex.Message,
                "Kalem modu", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        finally { Cursor = null; }
    }

    // ---------- Ekran görüntüsü ----------

    private static async Task<BitmapSource?> CaptureAsync(BrowserTab t)
    {
        try
        {
            // Captures the visible area as PNG into memory. OnLoad decoding reads the whole stream
            // before it is disposed, and Freeze makes the bitmap usable from other threads. Any
            // failure, including a tab whose Core is null, yields null.
            using var ms = new MemoryStream();
            await t.Core!.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            // Rewinds the stream, which the capture left at its end, so decoding starts at the
            // first byte.
            ms.Position = 0;
            var frame = BitmapFrame.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame.Freeze();
            return frame;
        }
        catch { return null; }
    }

    /// <summary>
    /// JPEG has no alpha channel, so the image is first converted to 24-bit BGR at quality 92. PNG
    /// keeps the original pixel format. FileMode.Create overwrites an existing file.
    /// </summary>
    private static void SaveImage(BitmapSource img, string path, bool png)
    {
        BitmapEncoder encoder;
        if (png)
        {
            encoder = new PngBitmapEncoder();
        }
        else
        {
            encoder = new JpegBitmapEncoder { QualityLevel = 92 };
            img = new FormatConvertedBitmap(img, System.Windows.Media.PixelFormats.Bgr24, null, 0);
        }
        encoder.Frames.Add(BitmapFrame.Create(img));
        using var stream = new FileStream(path, FileMode.Create);
        encoder.Save(stream);
    }

    private void BuildShotStrip()
    {
        var info = new TextBlock
        {
            Text = "Ekran görüntüsü",
            FontWeight = FontWeights.SemiBold,
            FontSize = 11,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Width = 70,
            Margin = new Thickness(0, 0, 0, 6)
        };

        // Two save buttons and a cancel button stacked vertically in a narrow strip; both save
        // buttons go through SaveShot, differing only in format.
        var jpeg = new Button
        {
            Style = UI.FlatButton,
            Width = 52,
            Height = 54,
            Content = ShotIcon(false, "JPEG"),
            ToolTip = "JPEG olarak kalıcı kaydet",
            Margin = new Thickness(0, 0, 0, 4)
        };
        jpeg.Click += (_, _) => SaveShot(pdf: false);
        var pdf = new Button
        {
            Style = UI.FlatButton,
            Width = 52,
            Height = 54,
            Content = ShotIcon(false, "PDF"),
            ToolTip = "PDF olarak kalıcı kaydet",
            Margin = new Thickness(0, 0, 0, 4)
        };
        pdf.Click += (_, _) => SaveShot(pdf: true);
        // Bellekteki görüntüyü siler
        var cancel = new Button
        {
            Style = UI.FlatButton,
            Width = 48,
            Height = 44,
            Content = ShotIcon(true, "İptal"),
            ToolTip = "İptal: bellekte bekleyen görüntüyü sil"
        };
        cancel.Click += (_, _) => CancelShot();
        _shotButtons.Children.Add(jpeg);
        _shotButtons.Children.Add(pdf);
        _shotButtons.Children.Add(cancel);
        _shotButtons.HorizontalAlignment = HorizontalAlignment.Center;
        // Hidden until a save succeeds; SaveShot shows it, and a new screenshot hides it again.
        _shotOpenFolder = new Button
        {
            Content = "Klasörü aç",
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(0, 6, 0, 0),
            Visibility = Visibility.Collapsed,
            FontSize = 11
        };
        _shotOpenFolder.Click += (_, _) =>
        {
            if (_lastShotFile != null && File.Exists(_lastShotFile))
            {
                // "/select," makes Explorer open the folder with the file selected; the path is
                // quoted so spaces survive. Failures to start Explorer are ignored.
                try { Process.Start("explorer.exe", "/select,\"" + _lastShotFile + "\""); } catch { }
            }
            else SaveTarget.OpenFolder();
        };

        var panel = new StackPanel { Margin = new Thickness(8, 10, 8, 10) };
        panel.Children.Add(info);
        panel.Children.Add(_shotThumb);
        panel.Children.Add(_shotButtons);
        panel.Children.Add(_shotInfo);
        panel.Children.Add(_shotOpenFolder);
        _shotInfo.Margin = new Thickness(0, 6, 0, 0);

        _shotStrip.Child = panel;
        _shotStrip.BorderThickness = new Thickness(1, 0, 0, 0);
        _shotStrip.SetResourceReference(BackgroundProperty, ThemeKeys.Toolbar);
        _shotStrip.SetResourceReference(BorderBrushProperty, ThemeKeys.Border);
        _shotStrip.SetResourceReference(TextElement.ForegroundProperty, ThemeKeys.ToolbarText);
        _shotStrip.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The cancel icon is the save glyph dimmed to 55% with a red close glyph over it in the same
    /// 34×34 cell.
    /// </summary>
    private static StackPanel ShotIcon(bool cancel, string caption)
    {
        var panel = new StackPanel();
        var visual = new Grid { Width = 34, Height = 34 };
        panel.Children.Add(visual);
        panel.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        visual.Children.Add(new TextBlock
        {
            Text = "\uE74E", // Kaydet
            FontFamily = UI.IconFont,
            FontSize = 30,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = cancel ? 0.55 : 1
        });

        if (cancel)
        {
            visual.Children.Add(new TextBlock
            {
                Text = "\uE711", // Kapat
                FontFamily = UI.IconFont,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(227, 30, 36)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
        }
        return panel;
    }

    private async Task TakeScreenshotAsync()
    {
        // In pen mode the layer is rendered instead of the web view, so the ink is part of the
        // picture.
        var tab = _current;
        if (tab?.Core == null) return;
        // Whichever way the image is taken, a null result stops here with a warning and the strip
        // is left unchanged.
        var img = tab.Pen != null ? tab.Pen.Render() : await CaptureAsync(tab);
        if (img == null)
        {
            MessageBox.Show(this, "Ekran görüntüsü alınamadı.", "Ekran görüntüsü",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The clipboard copy comes first; the image also becomes the pending shot, replacing any
        // earlier unsaved one. The hide timer is stopped so a fresh image is not hidden by a
        // countdown from the last save.
        bool copied = SetClipboardImage(img);
        _pendingShot = img;
        _shotHideTimer?.Stop();

        _shotThumb.Source = img;
        _shotThumb.Visibility = Visibility.Visible;
        _shotButtons.Visibility = Visibility.Visible;
        _shotOpenFolder.Visibility = Visibility.Collapsed;
        _shotInfo.Text = copied ? "Panoya kopyalandı.\nCtrl+V ile yapıştır." : "Panoya kopyalanamadı.";
        _shotStrip.Visibility = Visibility.Visible;
    }

    // Pano başka bir program tarafından kısa süreliğine açık tutulabiliyor; deneyip yeniden denemek gerekli
    private static bool SetClipboardImage(BitmapSource img)
    {
        // Up to five tries with 60 ms sleeps, blocking the UI thread for at most about 300 ms.
        // After the fifth COMException it returns false, and the strip says the copy failed.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try { Clipboard.SetImage(img); return true; }
            catch (System.Runtime.InteropServices.COMException) { System.Threading.Thread.Sleep(60); }
        }
        return false;
    }

    private void SaveShot(bool pdf)
    {
        // Does nothing once the pending shot was saved or cancelled, so a late click on a hidden
        // button cannot save twice.
        if (_pendingShot == null) return;
        // SaveTarget.Ask decides between a dialog and a default folder. The suggested name carries
        // the time, and a null result means the user cancelled.
        var path = SaveTarget.Ask(this, "Ekran görüntüsünü kaydet",
            $"Ekran görüntüsü {DateTime.Now:yyyy-MM-dd HH.mm.ss}",
            pdf ? ".pdf" : ".jpg",
            pdf ? "PDF belgesi (*.pdf)|*.pdf" : "JPEG resmi (*.jpg)|*.jpg");
        if (path == null) return;
        try
        {
            // The JPEG path uses SaveImage with png set to false, so transparency is flattened to
            // 24-bit colour.
            if (pdf) PdfWriter.SaveImage(_pendingShot, path); else SaveImage(_pendingShot, path, png: false);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Kaydedilemedi:\n" + ex.Message, "Ekran görüntüsü",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Only after a successful write is the pending image dropped, which lets the hide timer
        // take the strip away.
        _pendingShot = null;
        _shotButtons.Visibility = Visibility.Collapsed;
        _lastShotFile = path;
        // Shows only the last folder name: for a file in D:\Okul\Resimler the line reads
        // "Resimler".
        _shotInfo.Text = "Kaydedildi ✓\n" + Path.GetFileName(Path.GetDirectoryName(path));
        _shotOpenFolder.Visibility = Visibility.Visible;
        HideShotStripSoon(TimeSpan.FromSeconds(6));
    }

    private void CancelShot()
    {
        // The clipboard is cleared only when a shot is still pending and the clipboard holds an
        // image; text copied since then is left alone, and clipboard errors are ignored.
        if (_pendingShot != null)
        {
            // Panodaki görüntü de temizlenir ki yanlışlıkla yapıştırılmasın
            try { if (Clipboard.ContainsImage()) Clipboard.Clear(); } catch { }
            _pendingShot = null;
        }
        // The thumbnail source is dropped so the bitmap is no longer referenced by the hidden
        // strip.
        _shotThumb.Source = null;
        _shotStrip.Visibility = Visibility.Collapsed;
    }

    private void HideShotStripSoon(TimeSpan after)
    {
        // Any earlier countdown is stopped and replaced, so only the most recent call decides when
        // the strip hides.
        _shotHideTimer?.Stop();
        _shotHideTimer = new System.Windows.Threading.DispatcherTimer { Interval = after };
        _shotHideTimer.Tick += (_, _) =>
        {
            _shotHideTimer!.Stop();
            if (_pendingShot != null) return; // Bu arada yeni ekran görüntüsü alınmışsa dokunma
            _shotThumb.Source = null;
            _shotStrip.Visibility = Visibility.Collapsed;
        };
        _shotHideTimer.Start();
    }

    // ---------- İndirmeler: kayıt yeri ----------

    public void OnDownloadStarting(CoreWebView2DownloadStartingEventArgs e)
    {
        // WebView2's proposed target path. A null path becomes empty, which gives an empty file
        // name.
        string suggested = e.ResultFilePath ?? "";
        string fileName = Path.GetFileName(suggested);
        string savedDir = Storage.Settings.DownloadDir;
        bool savedOk = !string.IsNullOrEmpty(savedDir) && Directory.Exists(savedDir);

        // Without asking, the download is redirected to the stored folder only if it still exists;
        // otherwise WebView2's own path is kept.
        if (!Storage.Settings.AskDownloadLocation)
        {
            if (savedOk) e.ResultFilePath = Path.Combine(savedDir, fileName);
            return;
        }

        // The deferral lets this handler return while the dialog is shown later through the
        // dispatcher. Completing it in finally releases the download in every outcome, including
        // an exception in the dialog.
        var deferral = e.GetDeferral();
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                string ext = Path.GetExtension(fileName);
                // Example: for "notes.pdf" the filter reads "PDF dosyası (*.pdf)|*.pdf|Tüm
                // dosyalar (*.*)|*.*"; a name without an extension gets only the all-files filter.
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "İndirilen dosyayı nereye kaydedeyim?",
                    FileName = fileName,
                    Filter = string.IsNullOrEmpty(ext)
                        ? "Tüm dosyalar (*.*)|*.*"
                        : $"{ext.TrimStart('.').ToUpperInvariant()} dosyası (*{ext})|*{ext}|Tüm dosyalar (*.*)|*.*",
                    InitialDirectory = savedOk ? savedDir : Path.GetDirectoryName(suggested)
                };
                // Accepting stores the chosen folder as the new download folder. Cancelling the
                // dialog cancels the download itself.
                if (dlg.ShowDialog(this) == true)
                {
                    e.ResultFilePath = dlg.FileName;
                    Storage.Settings.DownloadDir = Path.GetDirectoryName(dlg.FileName) ?? "";
                    Storage.SaveSettings();
                }
                else e.Cancel = true;
            }
            catch { }
            finally { deferral.Complete(); }
        }));
    }

    // ---------- Parola yönetimi ----------

    private void SetSavePasswords(bool on)
    {
        // The setting is saved, then pushed to every tab in every window, so already open pages
        // follow it too.
        Storage.Settings.SavePasswords = on;
        Storage.SaveSettings();
        foreach (var t in AllWindows().SelectMany(w => w._tabs)) t.ApplyPasswordSetting();
    }

    private async void DeleteSavedPasswords()
    {
        // Defaults to No, since the deletion cannot be undone.
        var result = MessageBox.Show(this,
            "IxdaBex'de kaydedilmiş tüm parolalar silinsin mi?\n\n"
            + "Sitelere bir dahaki girişte parolanı yeniden yazman gerekir. Bu işlem geri alınamaz.",
            "Kaydedilen parolaları sil", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (result != MessageBoxResult.Yes) return;
        try
        {
            // Saved passwords belong to the WebView2 profile, so clearing through any one
            // initialised core covers all tabs. With no initialised core the method returns
            // without a message.
            var core = AllWindows().SelectMany(w => w._tabs).Select(t => t.Core).FirstOrDefault(c => c != null);
            if (core == null) return;
            await core.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.PasswordAutosave);
            MessageBox.Show(this, "Kaydedilen parolalar silindi.", "Kaydedilen parolaları sil",
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Parolalar silinemedi:\n" + ex.Message,
                "Kaydedilen parolaları sil", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnTabDragMove(object sender, MouseEventArgs e)
    {
        // Works only after a press on a tab header set _dragTab, and only while the left button is
        // still down.
        if (_dragTab == null || e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(_tabStrip);
        if (!_dragging)
        {
            if (Math.Abs(pos.X - _dragStart.X) < 10) return; // Tek tık; sürüklemeye sayma
            _dragging = true;
            // Capturing the whole strip subtree keeps move and release events coming when the
            // pointer leaves a header or the strip.
            Mouse.Capture(_tabStrip, CaptureMode.SubTree);
            _dragTab.Header.Opacity = 0.7;
        }

        // The target index counts the other tabs whose horizontal midpoint lies left of the
        // pointer. With other tabs centred at 50, 150 and 250 and the pointer at 180, two
        // midpoints are to the left and the dragged tab goes to index 2.
        int target = 0;
        foreach (var t in _tabs)
        {
            if (t == _dragTab) continue;
            var p = t.Header.TranslatePoint(new Point(0, 0), _tabStrip);
            if (p.X + t.Header.ActualWidth / 2 < pos.X) target++;
        }
        // Called on every move past the threshold; MoveTabTo returns early when the index does not
        // change.
        MoveTabTo(_dragTab, target);
    }

    // true: az önce bir taşıma yapıldı (tıklama değil)
    private bool EndTabDrag()
    {
        // Clears the drag state in every case. Capture is released and the session saved only
        // after a real drag, and the return value tells the mouse-up handler whether to swallow
        // the click.
        bool moved = _dragging;
        var tab = _dragTab;
        _dragging = false;
        _dragTab = null;
        if (tab != null) tab.Header.Opacity = 1;
        if (moved)
        {
            if (Mouse.Captured == _tabStrip) _tabStrip.ReleaseMouseCapture();
            SaveSession();
        }
        return moved;
    }

    /// <summary>
    /// Keyboard move by one place. Clamping in MoveTabTo makes moving the first tab left, or the
    /// last tab right, do nothing.
    /// </summary>
    private void MoveTab(BrowserTab? tab, int dir)
    {
        if (tab == null) return;
        MoveTabTo(tab, _tabs.IndexOf(tab) + dir);
        tab.Header.BringIntoView();
        SaveSession();
    }

    // Sekmeyi şerit sırasında hedef konuma taşır (görünüm + model)
    private void MoveTabTo(BrowserTab tab, int target)
    {
        // target is read as an index after removal. Because the count stays the same after remove
        // and insert, Count - 1 is the last slot, and a tab not in this window is ignored.
        int from = _tabs.IndexOf(tab);
        target = Math.Clamp(target, 0, _tabs.Count - 1);
        if (from < 0 || target == from) return;
        _tabs.RemoveAt(from);
        _tabs.Insert(target, tab);
        // The header is moved in the strip the same way, which keeps _tabStrip.Children in step
        // with _tabs.
        _tabStrip.Children.Remove(tab.Header);
        _tabStrip.Children.Insert(target, tab.Header);
    }

    // ---------- Adres çubuğu ----------

    private void UpdateAddress()
        => _address.Text = BlankPage.IsBlank(_current?.Url) ? "" : _current?.Url ?? "";

    // ---------- Yer imleri ----------

    private void UpdateStar()
    {
        // No current tab shows the empty star. The glyph and tooltip switch together.
        bool on = _current != null && Storage.IsBookmarked(_current.Url);
        UI.SetGlyph(_star, on ? "\uE735" : "\uE734");
        _star.ToolTip = on ? "Yer iminden kaldır (Ctrl+D)" : "Bu sayfayı yer imlerine ekle (Ctrl+D)";
    }

    private void ReloadOrStop()
    {
        // Reload and stop both pass through PenGuard first, since a reload would also drop the pen
        // layer's page.
        if (_current?.Core == null || !PenGuard()) return;
        if (_current.IsLoading) _current.Core.Stop();
        else _current.Core.Reload();
    }

    private void NavigateFromAddress()
    {
        // Empty or blank input makes ToUrl return null, and then nothing happens.
        var url = ToUrl(_address.Text);
        if (url == null || _current == null || !PenGuard()) return;
        _current.Navigate(url);
        _current.View.Focus();
    }

    // Çıplak "github.com" yazılırsa https eklenir, düz metinse Google'da aranır
    public static string? ToUrl(string? text)
    {
        text = (text ?? "").Trim();
        if (text.Length == 0) return null;
        // Absolute URIs with these schemes pass unchanged. Other schemes, including a
        // host-and-port form read as a scheme, fall through to the checks below.
        if (Uri.TryCreate(text, UriKind.Absolute, out var abs)
            && abs.Scheme is "http" or "https" or "file" or "edge" or "about")
            return text;
        // Treated as an address only when there is no space and there is a dot or a leading
        // "localhost", and the result parses as an absolute URI.
        if (!text.Contains(' ') && (text.Contains('.') || text.StartsWith("localhost"))
            && Uri.TryCreate("https://" + text, UriKind.Absolute, out _))
            return "https://" + text;
        // Anything else becomes a web search; EscapeDataString encodes spaces, '&' and other
        // reserved characters in the query.
        return "https://www.google.com/search?q=" + Uri.EscapeDataString(text);
    }

    private void ToggleBookmark()
    {
        // Pages without a URL cannot be bookmarked. The star icon is updated later through
        // Storage.Changed rather than here.
        if (_current == null || string.IsNullOrEmpty(_current.Url)) return;
        Storage.ToggleBookmark(_current.Title, _current.Url);
    }

    /// <summary>
    /// Queues UpdateStar on this window's dispatcher, so it runs on the UI thread after the current
    /// work whichever thread raised Changed.
    /// </summary>
    private void OnStorageChanged() => Dispatcher.BeginInvoke(new Action(UpdateStar));

    public async void ClearHistory()
    {
        var dlg = new ClearHistoryDialog { Owner = this };
        // The dialog decides what to delete; closing it without confirming leaves everything as it
        // was.
        if (dlg.ShowDialog() != true) return;

        var kinds = dlg.SelectedKinds;
        try
        {
            // Browser data is cleared through the first initialised core of this window, for the
            // kinds chosen in the dialog. A kinds value of 0 skips the call.
            var core = _tabs.Select(t => t.Core).FirstOrDefault(c => c != null);
            if (core != null && kinds != 0)
                await core.Profile.ClearBrowsingDataAsync(kinds);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Bazı veriler silinemedi:\n" + ex.Message,
                "Geçmişi sil", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // The program's own visit list is cleared separately, and only when the dialog asked for
        // it. This runs even if clearing browser data failed.
        if (dlg.ClearVisits) Storage.ClearHistory();

        // Shows "Silindi ✓" for two seconds, then restores the normal label with a one-shot timer.
        _clear.Content = ClearButtonContent("Silindi ✓");
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => { timer.Stop(); _clear.Content = ClearButtonContent("Geçmişi sil"); };
        timer.Start();
    }

    // ---------- Bul ----------

    private void BuildFindBar()
    {
        _findBox.Width = 240;
        _findBox.Height = 26;
        _findBox.VerticalContentAlignment = VerticalAlignment.Center;
        _findBox.Padding = new Thickness(6, 0, 6, 0);
        // Each text change restarts the search, so matches follow typing.
        _findBox.TextChanged += async (_, _) => await StartFindAsync();
        _findBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Shift+Enter searches backwards. Any other modifier together with Enter still
                // counts as forward.
                if (Keyboard.Modifiers == ModifierKeys.Shift) _current?.Core?.Find.FindPrevious();
                else _current?.Core?.Find.FindNext();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape) { StopFind(); e.Handled = true; }
        };

        var prev = UI.IconButton("\uE70E", "Önceki (Shift+Enter)", 12);
        var next = UI.IconButton("\uE70D", "Sonraki (Enter)", 12);
        var close = UI.IconButton("\uE711", "Kapat (Esc)", 11);
        prev.Click += (_, _) => _current?.Core?.Find.FindPrevious();
        next.Click += (_, _) => _current?.Core?.Find.FindNext();
        close.Click += (_, _) => StopFind();
        _findCount.VerticalAlignment = VerticalAlignment.Center;
        _findCount.Margin = new Thickness(8, 0, 8, 0);
        _findCount.MinWidth = 50;

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8, 4, 8, 4)
        };
        panel.Children.Add(new TextBlock { Text = "Bul:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        panel.Children.Add(_findBox);
        panel.Children.Add(_findCount);
        panel.Children.Add(prev);
        panel.Children.Add(next);
        panel.Children.Add(close);

        _findBar.Child = panel;
        _findBar.SetResourceReference(BackgroundProperty, ThemeKeys.Toolbar);
        _findBar.SetResourceReference(TextElement.ForegroundProperty, ThemeKeys.ToolbarText);
        _findBar.Visibility = Visibility.Collapsed;
    }

    private void ShowFind()
    {
        _findBar.Visibility = Visibility.Visible;
        _findBox.Focus();
        _findBox.SelectAll();
    }

    // Her tuş vuruşunda çağrılır
    private async Task StartFindAsync()
    {
        // Without a current core nothing happens. Clearing the box stops the search and blanks the
        // counter.
        var core = _current?.Core;
        if (core == null) return;
        if (_findBox.Text.Length == 0)
        {
            core.Find.Stop();
            _findCount.Text = "";
            return;
        }
        // Handlers are attached once per core. Handlers on cores hooked earlier stay attached, and
        // UpdateFindCount ignores them once their tab is no longer current.
        if (_findHooked.Add(core))
        {
            core.Find.MatchCountChanged += (_, _) => UpdateFindCount(core);
            core.Find.ActiveMatchIndexChanged += (_, _) => UpdateFindCount(core);
        }
        // The shared WebView2 environment is awaited each time to build fresh options. The
        // built-in find dialog is suppressed so only this bar is shown.
        var opt = (await Program.Environment).CreateFindOptions();
        opt.FindTerm = _findBox.Text;
        opt.SuppressDefaultFindDialog = true;
        opt.ShouldHighlightAllMatches = true;
        // Errors from starting the search are ignored, and the counter keeps its last text.
        try { await core.Find.StartAsync(opt); } catch { }
    }

    private void UpdateFindCount(CoreWebView2 core)
    {
        // Events from a core that is no longer current are dropped, so a background tab cannot
        // overwrite the counter.
        if (core != _current?.Core) return;
        int count = core.Find.MatchCount;
        int index = core.Find.ActiveMatchIndex;
        // No matches shows "Yok". Otherwise the active index is at least 1: count 5 with index 0
        // reads "1 / 5", and with index 3 reads "3 / 5".
        _findCount.Text = count <= 0 ? "Yok" : $"{Math.Max(index, 1)} / {count}";
    }

    private void StopFind()
    {
        // A hidden bar means no search to stop. SelectTab relies on this to make its StopFind call
        // cheap.
        if (_findBar.Visibility != Visibility.Visible) return;
        try { _current?.Core?.Find.Stop(); } catch { }
        _findBar.Visibility = Visibility.Collapsed;
        _findCount.Text = "";
        // Focus returns to the page, so the Escape that closed the bar does not leave the cursor
        // in a hidden box.
        _current?.View.Focus();
    }

    // ---------- Düzenle ve Görünüm ----------

    private bool AddressHasFocus => _address.IsKeyboardFocusWithin || _findBox.IsKeyboardFocusWithin;

    // Adres çubuğu ya da Bul kutusu odaktaysa komut metin kutusuna uygulanır, değilse sayfaya.
    private void EditCommand(string command)
    {
        // Cut, copy, paste and select-all go to whichever text box has focus. Other commands do
        // nothing there.
        if (AddressHasFocus)
        {
            // The address box wins if both report focus; otherwise the find box is used.
            var box = _address.IsKeyboardFocusWithin ? _address : _findBox;
            switch (command)
            {
                case "cut": box.Cut(); return;
                case "copy": box.Copy(); return;
                case "paste": box.Paste(); return;
                case "selectAll": box.SelectAll(); return;
                default: return;
            }
        }
        var core = _current?.Core;
        if (core == null) return;
        // Yapıştırmada panodaki metin sayfaya eklenir; pano metin içermiyorsa hiçbir şey yapılmaz.
        if (command == "paste")
        {
            // The text is serialized as JSON, so quotes and line breaks arrive as one JavaScript
            // string literal, which insertText puts at the page's caret.
            string text = Clipboard.ContainsText() ? Clipboard.GetText() : "";
            if (text.Length > 0) core.ExecuteScriptAsync(
                "document.execCommand('insertText', false, " + System.Text.Json.JsonSerializer.Serialize(text) + ")");
        }
        else core.ExecuteScriptAsync("document.execCommand('" + command + "')");
        // Focus moves back to the page, because using the menu may have moved it elsewhere.
        _current!.View.Focus();
    }

    private void Zoom(double factor)
    {
        // Each step multiplies the zoom, clamped to 0.25–5; any factor ≤ 0 resets to 1. From 1.0,
        // two zoom-ins give 1.1 then 1.21, and 4.8 × 1.1 = 5.28 is held at 5.
        if (_current == null) return;
        _current.View.ZoomFactor = factor <= 0 ? 1 : Math.Clamp(_current.View.ZoomFactor * factor, 0.25, 5);
    }

    // ---------- Menü ----------

    private static MenuItem Item(string header, string gesture, Action action)
    {
        // The gesture is only display text. The matching key is handled separately in OnShortcut.
        var item = new MenuItem { Header = header, InputGestureText = gesture };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// The menu has seven top-level items. Theme, history and bookmark lists are rebuilt on each
    /// opening, and the Tools checkboxes are refreshed from settings on opening.
    /// </summary>
    private void BuildMenu()
    {
        // ---- Dosya ----
        var file = new MenuItem { Header = "_Dosya" };
        file.Items.Add(Item("Yeni _sekme", "Ctrl+T", async () => await NewTabAsync()));
        // The new window starts on the saved home page and is independent of this window's tabs.
        file.Items.Add(Item("Yeni _pencere", "Ctrl+N", () => new MainWindow(Storage.Settings.HomePage).Show()));
        file.Items.Add(Item("Dosya _aç (PDF, resim, web sayfası)...", "Ctrl+O", OpenFile));
        file.Items.Add(new Separator());
        file.Items.Add(Item("Sayfayı _Word (DOCX) olarak kaydet...", "Ctrl+Shift+S", async () => await DocxExport.SaveAsync(this, _current)));
        file.Items.Add(Item("_Ekran görüntüsü al", "Ctrl+Shift+E", async () => await TakeScreenshotAsync()));
        file.Items.Add(Item("_Kalem modu", "Ctrl+Shift+K", async () => await TogglePenAsync()));
        file.Items.Add(Item("_Yazdır...", "Ctrl+P",
            () => _current?.Core?.ShowPrintUI()));
        file.Items.Add(new Separator());
        file.Items.Add(Item("Sekmeyi _kapat", "Ctrl+W", () => { if (_current != null) CloseTab(_current); }));
        // Closes windows one by one and stops at the first window still visible after Close, which
        // means its close was cancelled by the unsaved-ink question; later windows stay open.
        file.Items.Add(Item("Ç_ıkış", "Alt+F4", () =>
        {
            // A snapshot is taken because each close removes a window from Application.Windows
            // during the loop.
            foreach (var w in Application.Current.Windows.Cast<Window>().ToList())
            {
                w.Close();
                if (w.IsVisible) break; // Kaydedilmemiş çizim sorusuna hayırla cevap verildi; çıkış iptal
            }
        }));

        // ---- Düzen ----
        var edit = new MenuItem { Header = "D_üzen" };
        edit.Items.Add(Item("_Kes", "Ctrl+X", () => EditCommand("cut")));
        edit.Items.Add(Item("K_opyala", "Ctrl+C", () => EditCommand("copy")));
        edit.Items.Add(Item("_Yapıştır", "Ctrl+V", () => EditCommand("paste")));
        edit.Items.Add(Item("_Tümünü seç", "Ctrl+A", () => EditCommand("selectAll")));
        edit.Items.Add(new Separator());
        edit.Items.Add(Item("Sayfada _bul...", "Ctrl+F", ShowFind));

        // ---- Görünüm ----
        var view = new MenuItem { Header = "_Görünüm" };
        view.Items.Add(Item("_Yakınlaştır", "Ctrl++", () => Zoom(1.1)));
        view.Items.Add(Item("_Uzaklaştır", "Ctrl+-", () => Zoom(1 / 1.1)));
        view.Items.Add(Item("_Gerçek boyut", "Ctrl+0", () => Zoom(0)));
        view.Items.Add(new Separator());
        view.Items.Add(Item("_Tam ekran", "F11", () => SetFullScreen(!_fullScreen)));
        view.Items.Add(new Separator());
        view.Items.Add(Item("_Yenile", "F5", () => { if (PenGuard()) _current?.Core?.Reload(); }));
        view.Items.Add(new Separator());
        var themeMenu = new MenuItem { Header = "T_ema" };
        // Placeholder child so the item shows a submenu arrow and raises SubmenuOpened, where the
        // real list is built.
        themeMenu.Items.Add(new MenuItem()); // Sahte çocuk; alt menü açılınca doldurulur
        themeMenu.SubmenuOpened += (_, e) =>
        {
            // SubmenuOpened bubbles up from nested submenus, so only the event raised for this
            // item itself rebuilds the list.
            if (e.OriginalSource != themeMenu) return;
            themeMenu.Items.Clear();
            // Rebuilt on every opening, so the check mark follows theme changes made elsewhere. A
            // null current theme counts as "ALRINIA".
            foreach (var name in ThemeDef.All.Select(t => t.Name))
            {
                var current = ThemeManager.Current?.Name ?? ThemeManager.DefaultName;
                var item = new MenuItem
                {
                    Header = name.Replace("_", "__"),
                    IsCheckable = true,
                    IsChecked = name == current
                };
                item.Click += (_, _) => ThemeManager.Apply(name);
                themeMenu.Items.Add(item);
            }
        };
        view.Items.Add(themeMenu);

        // ---- Geçmiş ----
        var history = new MenuItem { Header = "Geç_miş" };
        history.Items.Add(Item("_Geri", "Alt+Sol", GoBack));
        history.Items.Add(Item("_İleri", "Alt+Sağ", GoForward));
        history.Items.Add(Item("_Ana sayfa", "Alt+Home", () => GoTo(Storage.Settings.HomePage)));
        history.Items.Add(new Separator());
        history.Items.Add(Item("Tüm _geçmişi göster", "Ctrl+H", ShowHistory));
        history.Items.Add(Item("Geçmişi _sil...", "Ctrl+Shift+Del", ClearHistory));
        history.Items.Add(new Separator());
        // Son ziyaret edilen yerler sabit öğelerden sonra eklenir;
        // her açılışta o bölüm silinip baştan oluşturulur.
        int recentStart = history.Items.Count;
        history.SubmenuOpened += (_, e) =>
        {
            if (e.OriginalSource != history) return;
            while (history.Items.Count > recentStart) history.Items.RemoveAt(recentStart);
            // The first 12 entries of Storage.History are listed; an empty history shows one
            // disabled placeholder line.
            var recent = Storage.History.Take(12).ToList();
            if (recent.Count == 0)
            {
                history.Items.Add(new MenuItem { Header = "(Geçmiş boş)", IsEnabled = false });
            }
            foreach (var entry in recent)
            {
                var url = entry.Url;
                // url is copied into a local per entry, so each menu item's handler keeps its own
                // address.
                history.Items.Add(new MenuItem { Header = Short(entry.Title, entry.Url), ToolTip = url }
                    .With(m => m.Click += (_, _) => GoTo(url)));
            }
        };

        // ---- Yer imleri ----
        _bookmarksMenu.SubmenuOpened += (_, e) => { if (e.OriginalSource == _bookmarksMenu) RebuildBookmarks(); };
        // Placeholder child; RebuildBookmarks replaces it each time the menu opens.
        _bookmarksMenu.Items.Add(new MenuItem()); // Sahte çocuk; liste açılınca yeniden oluşturulur

        // ---- Araçlar ----
        var tools = new MenuItem { Header = "_Araçlar" };
        tools.Items.Add(Item("_İndirilenler", "Ctrl+J",
            () => _current?.Core?.OpenDefaultDownloadDialog()));
        var askDl = new MenuItem { Header = "İndirirken kayıt _yerini sor", IsCheckable = true };
        // Written straight to settings on click. The check state is refreshed from settings
        // whenever the Tools menu opens.
        askDl.Click += (_, _) => { Storage.Settings.AskDownloadLocation = askDl.IsChecked; Storage.SaveSettings(); };
        tools.Items.Add(askDl);
        var askSave = new MenuItem { Header = "Kaydederken kayıt yerini s_or (ekran görüntüsü, DOCX, çizim)", IsCheckable = true };
        askSave.Click += (_, _) => { Storage.Settings.AskSaveLocation = askSave.IsChecked; Storage.SaveSettings(); };
        tools.Items.Add(askSave);
        tools.Items.Add(Item("Kayıt _klasörünü seç...", "", () => SaveTarget.ChooseFolder(this)));
        tools.Items.Add(Item("Kayıt klasörünü _aç", "", SaveTarget.OpenFolder));
        tools.Items.Add(new Separator());
        var savePw = new MenuItem
        {
            Header = "_Parolaları kaydet",
            IsCheckable = true,
            ToolTip = "Sitelere girerken parolayı kaydetmeyi önerir.\nParolalar Windows hesabına bağlı anahtarla şifrelenerek saklanır."
        };
        // Changes apply to all open tabs at once through SetSavePasswords.
        savePw.Click += (_, _) => SetSavePasswords(savePw.IsChecked);
        tools.Items.Add(savePw);
        tools.Items.Add(Item("Kaydedilen parolaları _sil...", "", DeleteSavedPasswords));
        tools.Items.Add(new Separator());
        var videoBack = new MenuItem
        {
            Header = "_Videoback (başka sekmeye geçince video durmasın)",
            IsCheckable = true,
            StaysOpenOnClick = true,
            ToolTip = "Dahili eklenti: video oynayan sekmeden başka sekmeye geçince ya da pencereyi küçültünce\nvideo arkada oynamaya devam eder."
        };
        videoBack.Click += (_, _) => SetVideoBack(videoBack.IsChecked);
        var plugins = new MenuItem { Header = "_Eklentiler" };
        plugins.Items.Add(videoBack);
        tools.Items.Add(plugins);
        tools.Items.Add(new Separator());
        var adItem = new MenuItem { Header = "_Reklam engelleme", IsCheckable = true };
        // Check marks are refreshed from settings on every opening, so changes made in another
        // window or the settings dialog are shown.
        tools.SubmenuOpened += (_, _) =>
        {
            videoBack.IsChecked = Storage.Settings.VideoBack;
            adItem.IsChecked = Storage.Settings.AdBlockEnabled;
            askDl.IsChecked = Storage.Settings.AskDownloadLocation;
            askSave.IsChecked = Storage.Settings.AskSaveLocation;
            savePw.IsChecked = Storage.Settings.SavePasswords;
        };
        // Same effect as the shield menu's global switch: settings change, ad scripts are
        // refreshed, and the current page reloads.
        adItem.Click += async (_, _) =>
        {
            AdBlock.SetEnabled(adItem.IsChecked);
            await ReloadAllAsync();
        };
        tools.Items.Add(adItem);
        tools.Items.Add(Item("Reklam _listelerini güncelle", "", UpdateAdListsAsync));
        tools.Items.Add(new Separator());
        tools.Items.Add(Item("_Ayarlar...", "", async () =>
        {
            // OK hands the saved choices on to the open tabs, as the menu switches do.
            if (new SettingsWindow(_current?.Url) { Owner = this }.ShowDialog() != true) return;
            SetSavePasswords(Storage.Settings.SavePasswords);
            SetVideoBack(Storage.Settings.VideoBack);
            await ReloadAllAsync();
        }));
        tools.Items.Add(Item("Bu sayfayı _ana sayfa yap", "", () =>
        {
            if (string.IsNullOrEmpty(_current?.Url)) return;
            // The exact current URL is stored, including query and fragment.
            Storage.Settings.HomePage = _current.Url;
            Storage.SaveSettings();
            MessageBox.Show(this, "Ana sayfa ayarlandı:\n" + _current.Url,
                "IxdaBex", MessageBoxButton.OK, MessageBoxImage.Information);
        }));
        tools.Items.Add(new Separator());
        tools.Items.Add(Item("_Güncelleme dosyası ara...", "", () => Updater.Run(this)));
        tools.Items.Add(new Separator());
        tools.Items.Add(Item("_Geliştirici araçları", "F12",
            () => _current?.Core?.OpenDevToolsWindow()));

        // ---- Yardım ----
        var help = new MenuItem { Header = "_Yardım" };
        help.Items.Add(Item("_Kısayollar", "", () =>
            MessageBox.Show(this, Shortcuts, "Kısayollar", MessageBoxButton.OK, MessageBoxImage.Information)));
        help.Items.Add(Item("_Güncelleme dosyası ara...", "", () => Updater.Run(this)));
        help.Items.Add(new Separator());
        help.Items.Add(Item("IxdaBex _hakkında", "", () => new AboutWindow { Owner = this }.ShowDialog()));

        // Each string header is swapped for an AccessText so the underscore still marks the access
        // key while its colour follows the T.MenuText theme resource.
        foreach (var top in new[] { file, edit, view, history, _bookmarksMenu, tools, help })
        {
            // The cast holds because every top-level header above was set as a string before this
            // loop.
            var header = new AccessText { Text = (string)top.Header! };
            header.SetResourceReference(AccessText.ForegroundProperty, ThemeKeys.MenuText);
            top.Header = header;
            _menu.Items.Add(top);
        }
    }

    private void BuildThemeBox()
    {
        // One item per theme definition, in ThemeDef.All order, each tagged with its name for
        // lookup.
        _themeBox.Width = 170;
        _themeBox.Height = 24;
        _themeBox.VerticalContentAlignment = VerticalAlignment.Center;
        _themeBox.ToolTip = "Temalar";
        foreach (var def in ThemeDef.All)
            _themeBox.Items.Add(ThemeItem(def.Name, def));
        MaxDropDownHeight();
        SyncThemeBox();
        // Programmatic selection by SyncThemeBox is ignored; a user pick applies the theme by the
        // item's Tag name.
        _themeBox.SelectionChanged += (_, _) =>
        {
            if (_syncingTheme || _themeBox.SelectedItem is not ComboBoxItem { Tag: string name }) return;
            ThemeManager.Apply(name);
        };
    }

    private void MaxDropDownHeight() => _themeBox.MaxDropDownHeight = 520; // Tüm temalar ekranda dursun

    private static ComboBoxItem ThemeItem(string name, ThemeDef t)
    {
        // Each item shows a 16-pixel colour swatch from ThemeManager.Swatch before the name.
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        panel.Children.Add(new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 8, 0),
            Background = ThemeManager.Swatch(t),
            BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(60, 0, 0, 0)),
            BorderThickness = new Thickness(1)
        });
        panel.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center });
        return new ComboBoxItem { Content = panel, Tag = name };
    }

    private void SyncThemeBox()
    {
        // The guard flag is set around the selection change. A name with no matching item leaves
        // the box with no selection.
        _syncingTheme = true;
        string cur = ThemeManager.Current?.Name ?? ThemeManager.DefaultName;
        _themeBox.SelectedItem = _themeBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == cur);
        _syncingTheme = false;
    }

    private void OnThemeChanged()
    {
        // Runs for every theme change, including ones made from another window, since the event is
        // static.
        SyncThemeBox();
        UpdateHeaderBackground();
        UpdateFlag();
    }

    private void UpdateFlag()
    {
        // Only holiday themes show the flag; the tooltip text is taken when the theme changes.
        bool show = ThemeManager.Current?.IsHoliday == true;
        _flag.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _flag.ToolTip = show ? NationalDays.Today() : null;
    }

    private void SetVideoBack(bool on)
    {
        // The setting is saved, then applied to every tab in every window. ApplyVideoBackAsync is
        // started for each tab without waiting for it.
        Storage.Settings.VideoBack = on;
        Storage.SaveSettings();
        foreach (var w in Application.Current.Windows.OfType<MainWindow>())
            foreach (var t in w._tabs) t.ApplyVideoBackAsync();
    }

    private void UpdateHeaderBackground()
    {
        var t = ThemeManager.Current;
        // A theme without a pattern, or no theme at all, uses the plain window brush as a dynamic
        // resource.
        if (t == null || t.Pattern == 0) { _header.SetResourceReference(BackgroundProperty, ThemeKeys.Window); return; }
        // The bitmap is at least 400×60: before layout ActualWidth is 0 and gives 400, and a width
        // of 1279.4 is rounded up to 1280.
        int w = (int)Math.Ceiling(Math.Max(_header.ActualWidth, 400));
        int h = (int)Math.Ceiling(Math.Max(_header.ActualHeight, 60));
        // Stretch None anchored at the top-left draws the bitmap pixel for pixel. That is why size
        // changes trigger a fresh render through SchedulePattern instead of scaling.
        _header.Background = new System.Windows.Media.ImageBrush(Scenes.Render(t.Pattern, w, h))
        {
            Stretch = System.Windows.Media.Stretch.None,
            AlignmentX = System.Windows.Media.AlignmentX.Left,
            AlignmentY = System.Windows.Media.AlignmentY.Top
        };
    }

    // Pencere yeniden boyutlanırken arka arkaya yeniden çizmemek için kısa bir ertelemeyle
    private void SchedulePattern()
    {
        // Themes without a pattern have nothing to redraw, so resizes cost nothing.
        if (ThemeManager.Current?.Pattern is not > 0) return;
        if (_patternTimer == null)
        {
            _patternTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _patternTimer.Tick += (_, _) => { _patternTimer.Stop(); UpdateHeaderBackground(); };
        }
        // Each size change restarts the 150 ms countdown, so a continuous resize renders once, 150
        // ms after the last change.
        _patternTimer.Stop();
        _patternTimer.Start();
    }

    /// <summary>
    /// Tabs with no URL or about:blank are left out of the saved session.
    /// </summary>
    private IEnumerable<string> TabUrls
        => _tabs.Select(t => t.Url).Where(u => !string.IsNullOrEmpty(u) && u != "about:blank");

    /// <summary>
    /// An empty sequence is returned when there is no Application instance.
    /// </summary>
    private static IEnumerable<MainWindow> AllWindows()
        => System.Windows.Application.Current?.Windows.OfType<MainWindow>() ?? Enumerable.Empty<MainWindow>();

    private static void SaveSession()
    {
        // The session holds the URLs of all windows flattened into one list, in window order then
        // tab order. SaveSoon is left to decide when the file is written.
        Storage.Settings.LastSession = AllWindows().SelectMany(w => w.TabUrls).ToList();
        Storage.SaveSoon();
    }

    // ---------- Yer imleri menüsü ----------

    private void RebuildBookmarks()
    {
        // Rebuilt on every opening. The first item adds or removes the current page depending on
        // whether it is already bookmarked.
        _bookmarksMenu.Items.Clear();
        bool bookmarked = _current != null && Storage.IsBookmarked(_current.Url);
        _bookmarksMenu.Items.Add(Item(
            bookmarked ? "Bu sayfayı yer imlerinden _kaldır" : "Bu sayfayı yer imlerine _ekle",
            "Ctrl+D", ToggleBookmark));

        if (Storage.Bookmarks.Count > 0)
        {
            var remove = new MenuItem { Header = "Yer imi _sil" };
            // Iterates a copy for the delete submenu. Each handler captures its own bm, so the
            // right bookmark is removed.
            foreach (var bm in Storage.Bookmarks.ToList())
            {
                remove.Items.Add(new MenuItem { Header = Short(bm.Title, bm.Url), ToolTip = bm.Url }
                    .With(m => m.Click += (_, _) => Storage.RemoveBookmark(bm)));
            }
            _bookmarksMenu.Items.Add(remove);
        }

        _bookmarksMenu.Items.Add(Item("Yer imlerini _içe aktar...", "", () => BookmarkFile.Import(this)));
        _bookmarksMenu.Items.Add(Item("Yer imlerini _dışa aktar...", "", () => BookmarkFile.Export(this)));
        _bookmarksMenu.Items.Add(new Separator());

        // With no bookmarks only a disabled placeholder follows the separator.
        if (Storage.Bookmarks.Count == 0)
        {
            _bookmarksMenu.Items.Add(new MenuItem { Header = "(Henüz yer imi yok)", IsEnabled = false });
        }
        foreach (var bm in Storage.Bookmarks)
        {
            var url = bm.Url;
            _bookmarksMenu.Items.Add(new MenuItem { Header = Short(bm.Title, bm.Url), ToolTip = url }
                .With(m => m.Click += (_, _) => GoTo(url)));
        }
    }

    private static string Short(string title, string url)
    {
        // Title if present, otherwise the URL. Underscores are doubled before the length check,
        // and long text becomes 57 characters plus "...": a 75-character title is shown as 60
        // characters.
        string s = string.IsNullOrWhiteSpace(title) ? url : title;
        s = s.Replace("_", "__"); // WPF menüsü '_' karakterini erişim tuşu sayar
        return s.Length <= 60 ? s : s[..57] + "...";
    }

    /// <summary>
    /// Modeless window. Picking an entry opens it in a new selected tab, and the task is discarded;
    /// the clear button reuses ClearHistory.
    /// </summary>
    private void ShowHistory()
        => new HistoryWindow(url => _ = AddTabAsync(url, true), ClearHistory) { Owner = this }.Show();

    // ---------- Kısayollar ----------

    private async void OnShortcut(object? sender, KeyEventArgs e)
    {
        // Alt ile basılan tuşlar SystemKey olarak gelir
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Modifiers are compared exactly, so Ctrl+Shift+T is not taken as Ctrl+T. With Alt held
        // the real key is in SystemKey, which is why key was taken from there.
        var mods = Keyboard.Modifiers;
        bool ctrl = mods == ModifierKeys.Control;
        bool ctrlShift = mods == (ModifierKeys.Control | ModifierKeys.Shift);
        bool alt = mods == ModifierKeys.Alt;
        bool none = mods == ModifierKeys.None;
        bool handled = true;

        // The first matching branch wins, so order matters. The three pen Escape branches come
        // before the full-screen and stop-loading ones, so Escape first leaves pen mode, then full
        // screen, then stops loading. Pen undo, redo and Escape are skipped while a text box has
        // focus or the layer is editing text, so they fall through to normal editing.
        if (ctrl && key == Key.T) await NewTabAsync();
        else if (ctrl && key == Key.N) new MainWindow(Storage.Settings.HomePage).Show();
        else if (ctrl && key is Key.W or Key.F4) { if (_current != null) CloseTab(_current); }
        else if (ctrl && key == Key.Tab) CycleTab(+1);
        else if (ctrlShift && key == Key.Tab) CycleTab(-1);
        else if (ctrl && key == Key.L || alt && key == Key.D
                 || none && key == Key.F6)
        {
            // Ctrl+L, Alt+D and F6 all move focus to the address box with its text selected.
            _address.Focus();
            _address.SelectAll();
        }
        else if (ctrl && key == Key.R || none && key == Key.F5)
        {
            // F5 and Ctrl+R reload only after PenGuard, just like the menu item.
            if (PenGuard()) _current?.Core?.Reload();
        }
        else if (alt && key == Key.Left) GoBack();
        else if (alt && key == Key.Right) GoForward();
        else if (alt && key == Key.Home) GoTo(Storage.Settings.HomePage);
        else if (ctrl && key == Key.D) ToggleBookmark();
        else if (ctrl && key == Key.H) ShowHistory();
        else if (ctrlShift && key == Key.Delete) ClearHistory();
        else if (ctrl && key == Key.F) ShowFind();
        else if (ctrlShift && key == Key.S) await DocxExport.SaveAsync(this, _current);
        else if (ctrlShift && key == Key.E) await TakeScreenshotAsync();
        else if (ctrlShift && key == Key.K) await TogglePenAsync();
        else if (ctrlShift && key == Key.PageUp) MoveTab(_current, -1);
        else if (ctrlShift && key == Key.PageDown) MoveTab(_current, 1);
        else if (ctrl && key == Key.Z && _current?.Pen is { } undoPen
                 && !AddressHasFocus && !undoPen.IsEditingText) _penBar.Undo();
        else if (ctrl && key == Key.Y && _current?.Pen is { } redoPen
                 && !AddressHasFocus && !redoPen.IsEditingText) _penBar.Redo();
        else if (none && key == Key.Escape && _current?.Pen is { } escPen
                 && !AddressHasFocus && !escPen.IsEditingText) ExitPen(_current, ask: true);
        else if (ctrl && key == Key.P) _current?.Core?.ShowPrintUI();
        else if (ctrl && key == Key.J) _current?.Core?.OpenDefaultDownloadDialog();
        else if (ctrl && key is Key.OemPlus or Key.Add) Zoom(1.1);
        else if (ctrl && key is Key.OemMinus or Key.Subtract) Zoom(1 / 1.1);
        else if (ctrl && key is Key.D0 or Key.NumPad0) Zoom(0);
        else if (ctrl && key == Key.O) OpenFile();
        else if (none && key == Key.F11) SetFullScreen(!_fullScreen);
        else if (none && key == Key.F12) _current?.Core?.OpenDevToolsWindow(); // F12 geliştirici araçları
        else if (none && key == Key.Escape && _fullScreen && _current?.Core?.ContainsFullScreenElement != true) SetFullScreen(false);
        else if (none && key == Key.Escape && _current?.IsLoading == true && !AddressHasFocus)
        {
            // Reached only with no pen layer, not in full screen, and while the page is still
            // loading.
            _current.Core?.Stop();
        }
        else handled = false;

        // Only recognised shortcuts are marked handled; any other key continues to the focused
        // control or the page.
        if (handled) e.Handled = true;
    }

    // Tam ekran: menü, sekmeler ve araç çubuğu gizlenip pencere ekranı kaplar
    public void SetFullScreen(bool on)
    {
        // Repeated calls with the same value do nothing, so the state stored before full screen is
        // not overwritten.
        if (on == _fullScreen) return;
        _fullScreen = on;
        if (on)
        {
            // The state is recorded before anything changes, so leaving full screen returns a
            // normal window to normal and a maximized one to maximized.
            _stateBeforeFull = WindowState;
            _chrome.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            // An already maximized window is set to Normal first, so maximizing is applied again
            // after the border style becomes None.
            if (WindowState == WindowState.Maximized) WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            // The chrome is shown again and the standard border restored before the earlier window
            // state is set back.
            _chrome.Visibility = Visibility.Visible;
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _stateBeforeFull;
        }
    }
}
