/*
 * Starts the application and holds resources shared by the whole process. Main loads stored
 * settings, clears the temporary folder and sets default theme brushes. It then hooks the error,
 * exit and startup handlers, applies the saved theme, chooses the opening tabs and runs the main
 * window. The WebView2 environment and the embedded images are created lazily and cached once they
 * have been created or loaded.
 */
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace NorbeNor;

public static class Program
{
    internal const string Imza = "DENİZ YILDIRIM tarafından tasarlanmıştır.";

    /// <summary>
    /// The task itself is cached, not its result, so every tab awaits the same creation even if it
    /// asks before creation finishes. A null browser folder uses the installed runtime, with user
    /// data under Storage.WebDataDir.
    /// </summary>
    static Task<CoreWebView2Environment>? _env;

    /// <summary>Tüm sekmeler tek WebView2 ortamını (oturumunu) paylaşır.</summary>
    public static Task<CoreWebView2Environment> Environment => _env ??= CoreWebView2Environment.CreateAsync(
        null, Storage.WebDataDir, new CoreWebView2EnvironmentOptions(
            // Otomatik oynatılan videolar (deprem simülatörü, ısı patlaması,
            // hidrolik baskı...) pencere arkaya geçse ya da arka sekmeye atlansa da
            // oynamaya devam etsin diye arka plan kısıtlarını kaldırıyoruz.
            VideoBack.BrowserArguments));

    static ImageSource? _icon;
    /// <summary>
    /// Each image loads once. A failed load returns null, which ??= doesn't cache, so the next
    /// access tries again.
    /// </summary>
    public static ImageSource? AppIcon => _icon ??= LoadImage("alrinia.ico");

    static ImageSource? _logo;          // 3D büyük logo (pencere başlığı, Hakkında)
    public static ImageSource? Logo => _logo ??= LoadImage("alrinia-3d.png");

    static ImageSource? _mark;          // düz, yalnız işaret (menüler, logo menüsü simgesi)
    public static ImageSource? Mark => _mark ??= LoadImage("alrinia-mark.png");

    static ImageSource? _wide;          // yalnız logo — şeffaf zemin (araç çubuğu için)
    public static ImageSource? LogoWide => _wide ??= LoadImage("alrinia-logo-yatay.png");

    static ImageSource? _full;          // logo + "NORBENOR" — şeffaf zemin
    public static ImageSource? LogoFull => _full ??= LoadImage("alrinia-logo-tam.png");

    static ImageSource? _ataturk;       // Atatürk portresi
    public static ImageSource? Ataturk => _ataturk ??= LoadImage("ataturk.png");

    /// <summary>Gömülü kaynağın ham baytları (ikon eklenti olarak kopyalanıyor).</summary>
    public static byte[] ResourceBytes(string name)
    {
        // A missing resource yields an empty array rather than null.
        using var s = typeof(Program).Assembly.GetManifestResourceStream(name);
        if (s == null) return Array.Empty<byte>();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    static ImageSource? LoadImage(string name)
    {
        try
        {
            using var s = typeof(Program).Assembly.GetManifestResourceStream(name);
            // OnLoad decodes the whole image immediately, so the stream can be disposed when the
            // method returns. Undecodable data gives null through the catch.
            return s == null ? null : BitmapFrame.Create(s, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        }
        catch { return null; }
    }

    /// <summary>
    /// WPF requires the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Settings must be loaded first, because the theme, home page and session list below read
        // them.
        Storage.Load();
        try   // eski oturumdan kalan geçici dosyalar silinir
        {
            // Failures, such as a file still in use, are ignored so that start-up continues.
            string tmp = Path.Combine(Storage.Dir, "gecici");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
        }
        catch { }

        // The app ends when its last window closes.
        var app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
        ApplyDefaultColors(app.Resources);   // XAML yüklenmeden önce — yoksa yazı rengi miras kalmıyor

        app.DispatcherUnhandledException += (_, e) =>
        {
            MessageBox.Show("Beklenmeyen bir hata oluştu:\n\n" + e.Exception.Message,
                "IxdaBex", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the exception handled keeps the app running after the message is shown.
            e.Handled = true;
        };
        app.Exit += (_, _) => Storage.SaveAll();   // oturum kendiliğinden kapatılırsa da yaz
        // This runs once the dispatcher starts; Main doesn't wait for it.
        app.Startup += async (_, _) => await AdBlock.InitAsync(false);
        ThemeManager.Apply(Storage.Settings.ThemeName);
        BlankPage.Prepare();

        // Başlangıç sekmeleri: komut satırı > "son oturum"u aç > ana sayfa
        var tabs = new List<string> { Storage.Settings.HomePage };
        // The saved session replaces the home page only when restoring is on and the list is
        // non-empty.
        if (Storage.Settings.RestoreLastSession && Storage.Settings.LastSession.Count > 0)
            tabs = new List<string>(Storage.Settings.LastSession);

        var cliTabs = new List<string>();
        foreach (var a in args ?? Array.Empty<string>())
        {
            try
            {
                if (File.Exists(a)) cliTabs.Add(new Uri(Path.GetFullPath(a)).AbsoluteUri);
                else if (Uri.TryCreate(a, UriKind.Absolute, out var u) &&
                         (u.Scheme == "http" || u.Scheme == "https")) cliTabs.Add(a);
            }
            catch { }
        }
        // Any valid command-line entry replaces both the session and the home page.
        if (cliTabs.Count > 0) tabs = cliTabs;

        app.Run(new MainWindow(tabs));
    }

    /// <summary>Tema tanımlanmayan alanlar varsayılan renkle çizilsin.</summary>
    public static void ApplyDefaultColors(ResourceDictionary r)
    {
        // Each key gets a frozen brush built from a hex RGB literal.
        r[ThemeKeys.Window] = Brush(0xDEDEDB);
        r[ThemeKeys.Menu] = Brush(0xF3F3F1);
        r[ThemeKeys.MenuText] = Brush(0x222222);
        r[ThemeKeys.Toolbar] = Brush(0xF9F9F8);
        r[ThemeKeys.ToolbarText] = Brush(0x2A2A2A);
        r[ThemeKeys.TabActive] = Brush(0xF9F9F8);
        r[ThemeKeys.TabInactive] = Brush(0xCFCFCB);
        r[ThemeKeys.TabText] = Brush(0x222222);
        r[ThemeKeys.TabInactiveText] = Brush(0x333333);
        r[ThemeKeys.ProgramButton] = Brush(0xE6E6E3);
        r[ThemeKeys.ProgramButtonText] = Brush(0x222222);
        r[ThemeKeys.SiteButton] = Brush(0xC4C4C4);
        r[ThemeKeys.SiteButtonText] = Brush(0x222222);
        r[ThemeKeys.Address] = Brush(0xFFFFFF);
        r[ThemeKeys.AddressText] = Brush(0x1A1A1A);
        r[ThemeKeys.Border] = Brush(0xB9B9B4);
        r[ThemeKeys.ClearButton] = Brush(0xD2141C);
        r[ThemeKeys.ClearButtonText] = Brush(0xFFFFFF);
    }

    public static SolidColorBrush Brush(int rgb)
    {
        // Channels are taken by shifting and truncating to a byte: 0x123456 gives R 0x12, G 0x34
        // and B 0x56, and bits above 24 are ignored. Freezing lets the brush be shared.
        var b = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        b.Freeze();
        return b;
    }
}
