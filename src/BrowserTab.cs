/*
 * One tab: a WebView2 and its header in the tab strip (title, a busy glyph while loading, a close
 * button). InitAsync creates the core in the shared Program.Environment, maps the new-tab page's
 * virtual host, filters requests through AdBlock and hands downloads, full screen and new windows
 * to the owner window. Every finished navigation is recorded in Storage's history. StateChanged is
 * raised on each title, address, loading or blocked-count change.
 */
using System.Windows.Documents;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace NorbeNor;

// Tek sekme: web görünümü ve sekme şeridindeki başlığı.
public class BrowserTab
{
    readonly MainWindow _owner;
    readonly TextBlock _title = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _busy = new() { Text = "\uE895", FontFamily = UI.IconFont, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
    readonly Button _close = UI.IconButton("\uE711", "Sekmeyi kapat (Ctrl+W)", 10);
    string? _adScriptId, _videoId;

    public WebView2 View { get; } = new();
    public CoreWebView2? Core => View.CoreWebView2;
    public Border Header { get; } = new() { CornerRadius = new CornerRadius(6, 6, 0, 0), Padding = new Thickness(10, 0, 2, 0), Margin = new Thickness(0, 0, 2, 0), Width = 200, Height = 32 };
    public PenLayer? Pen { get; set; }
    public bool IsLoading { get; private set; }
    public string Title { get; private set; } = "Yeni sekme";
    public string Url => Core?.Source ?? "";
    public int BlockedCount { get; private set; }
    public event Action<BrowserTab>? StateChanged;

    /// <summary>Sayfanın sunucu adı; boş sekmede ya da okunamayan adreste "".</summary>
    public string PageHost => !BlankPage.IsBlank(Url) && Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : "";

    public BrowserTab(MainWindow owner)
    {
        _owner = owner;
        _close.Width = 26; _close.Height = 26;
        _close.Click += (_, _) => _owner.CloseTab(this);
        var row = new DockPanel();
        DockPanel.SetDock(_close, Dock.Right);
        row.Children.Add(_close);
        row.Children.Add(_busy);
        row.Children.Add(_title);
        Header.Child = row;
        Header.MouseLeftButtonDown += (_, _) => _owner.SelectTab(this);
        UpdateHeader();
        SetActive(false);
    }

    public async Task InitAsync()
    {
        await View.EnsureCoreWebView2Async(await Program.Environment);
        var core = Core!;
        core.SetVirtualHostNameToFolderMapping(BlankPage.Host, BlankPage.Folder, CoreWebView2HostResourceAccessKind.Allow);
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (!AdBlock.ShouldBlock(PageHost, e.Request.Uri)) return;
            e.Response = core.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
            BlockedCount++;
            StateChanged?.Invoke(this);
        };
        core.NavigationStarting += (_, e) =>
        {
            if (!e.IsRedirected) BlockedCount = 0;
            SetLoading(true);
        };
        core.NavigationCompleted += (_, e) =>
        {
            SetLoading(false);
            if (e.IsSuccess && !BlankPage.IsBlank(Url)) Storage.AddVisit(Title, Url);
        };
        core.DocumentTitleChanged += (_, _) =>
        {
            Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Yeni sekme" : core.DocumentTitle;
            UpdateHeader();
        };
        core.SourceChanged += (_, _) => StateChanged?.Invoke(this);
        core.HistoryChanged += (_, _) => StateChanged?.Invoke(this);
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            _ = _owner.AddTabAsync(e.Uri, select: true);
        };
        core.DownloadStarting += (_, e) => _owner.OnDownloadStarting(e);
        core.ContainsFullScreenElementChanged += (_, _) => _owner.SetFullScreen(core.ContainsFullScreenElement);
        ApplyPasswordSetting();
        await RefreshAdScriptAsync();
        await ApplyVideoBackAsync();
    }

    public void Navigate(string url) => Core?.Navigate(url);

    public void SetActive(bool active)
    {
        Header.Tag = active;
        Header.SetResourceReference(Border.BackgroundProperty, active ? ThemeKeys.TabActive : ThemeKeys.TabInactive);
        Header.SetResourceReference(TextElement.ForegroundProperty, active ? ThemeKeys.TabText : ThemeKeys.TabInactiveText);
        _close.SetResourceReference(Control.ForegroundProperty, active ? ThemeKeys.TabText : ThemeKeys.TabInactiveText);
        UpdateVisibility();
    }

    // Yalnızca seçili sekme görünür; kalem katmanı varken web görünümü onun altında gizlenir.
    public void UpdateVisibility()
    {
        bool active = Header.Tag is true;
        View.Visibility = active && Pen == null ? Visibility.Visible : Visibility.Hidden;
        if (Pen != null) Pen.Visibility = active ? Visibility.Visible : Visibility.Hidden;
    }

    public void ApplyPasswordSetting()
    {
        if (Core == null) return;
        Core.Settings.IsPasswordAutosaveEnabled = Storage.Settings.SavePasswords;
        Core.Settings.IsGeneralAutofillEnabled = Storage.Settings.SavePasswords;
    }

    // Engellenen reklamlardan kalan boş kutuları gizleyen betiği ayara göre yeniler.
    public async Task RefreshAdScriptAsync()
    {
        if (Core == null) return;
        if (_adScriptId != null) Core.RemoveScriptToExecuteOnDocumentCreated(_adScriptId);
        _adScriptId = AdBlock.PageScript() is { } script ? await Core.AddScriptToExecuteOnDocumentCreatedAsync(script) : null;
    }

    public async Task ApplyVideoBackAsync()
    {
        if (Core != null) _videoId = await VideoBack.RegisterAsync(Core, _videoId!);
    }

    void SetLoading(bool on)
    {
        IsLoading = on;
        UpdateHeader();
    }

    void UpdateHeader()
    {
        _title.Text = Title;
        Header.ToolTip = Title;
        _busy.Visibility = IsLoading ? Visibility.Visible : Visibility.Collapsed;
        UI.Spin(_busy, IsLoading);
        StateChanged?.Invoke(this);
    }
}
