/*
 * Keeps the program's settings, bookmarks and visit history as JSON files under Dir. Load reads
 * them, and a missing or broken file gives its defaults. SaveAll writes all three; SaveSoon writes
 * them once after a short pause, so a burst of changes costs one write. Changed is raised when the
 * bookmarks change or the history is cleared.
 */
using System.IO;
using System.Text.Json;

namespace NorbeNor;

public class AppSettings
{
    public string HomePage { get; set; } = BlankPage.Url;
    public bool AdBlockEnabled { get; set; } = true;
    public string AdListUrl { get; set; } = AdBlock.DefaultListUrl;
    public List<string> AdAllowedSites { get; set; } = new();
    public string DownloadDir { get; set; } = "";
    public bool AskDownloadLocation { get; set; }
    public string SaveDir { get; set; } = "";
    public bool AskSaveLocation { get; set; }
    public bool SavePasswords { get; set; }
    public bool VideoBack { get; set; } = true;
    public List<string> LastSession { get; set; } = new();
    public bool RestoreLastSession { get; set; } = true;
    public string ThemeName { get; set; } = "ALRINIA";
}

public class Bookmark
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
}

public class Visit
{
    public string Title { get; set; } = "";
    public string Url { get; set; } = "";
    public DateTime Time { get; set; }
}

// Ayarlar, yer imleri ve geçmiş — kullanıcının yerel uygulama verisi klasöründe.
public static class Storage
{
    const int MaxVisits = 1000;
    static readonly object Gate = new();
    static Timer? _saveTimer;

    public static string Dir { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorbeNor");
    public static string WebDataDir => Path.Combine(Dir, "WebView2");

    public static AppSettings Settings { get; private set; } = new();
    public static List<Bookmark> Bookmarks { get; private set; } = new();
    public static List<Visit> History { get; private set; } = new();   // en yenisi başta

    public static event Action? Changed;

    public static void Load()
    {
        lock (Gate)
        {
            Settings = Read<AppSettings>("settings.json") ?? new();
            Bookmarks = Read<List<Bookmark>>("bookmarks.json") ?? new();
            History = Read<List<Visit>>("history.json") ?? new();
        }
    }

    public static void SaveSettings() { lock (Gate) Write("settings.json", Settings); }

    public static void SaveAll()
    {
        lock (Gate)
        {
            Write("settings.json", Settings);
            Write("bookmarks.json", Bookmarks);
            Write("history.json", History);
        }
    }

    // Art arda gelen değişiklikler tek yazmada toplanır.
    public static void SaveSoon()
    {
        lock (Gate)
            (_saveTimer ??= new Timer(_ => SaveAll())).Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);
    }

    public static bool IsBookmarked(string? url)
    {
        lock (Gate) return !string.IsNullOrEmpty(url) && Bookmarks.Any(b => b.Url == url);
    }

    /// <summary>Yer imi yoksa ekler, varsa kaldırır.</summary>
    public static void ToggleBookmark(string title, string url)
    {
        lock (Gate)
        {
            if (Bookmarks.RemoveAll(b => b.Url == url) == 0)
                Bookmarks.Add(new Bookmark { Title = title, Url = url });
        }
        BookmarksChanged();
    }

    public static void RemoveBookmark(Bookmark bm)
    {
        lock (Gate) Bookmarks.Remove(bm);
        BookmarksChanged();
    }

    /// <summary>Listede olmayanları ekler; eklenen sayısını döndürür.</summary>
    public static int AddBookmarks(IEnumerable<Bookmark> items)
    {
        int added = 0;
        lock (Gate)
        {
            foreach (var b in items)
            {
                if (string.IsNullOrEmpty(b.Url) || Bookmarks.Any(x => x.Url == b.Url)) continue;
                Bookmarks.Add(b);
                added++;
            }
        }
        if (added > 0) BookmarksChanged();
        return added;
    }

    // Aynı adres art arda açılırsa tek kayıt kalır, başlığı güncellenir.
    public static void AddVisit(string title, string url)
    {
        if (string.IsNullOrEmpty(url)) return;
        lock (Gate)
        {
            if (History.Count > 0 && History[0].Url == url) History.RemoveAt(0);
            History.Insert(0, new Visit { Title = title, Url = url, Time = DateTime.Now });
            if (History.Count > MaxVisits) History.RemoveRange(MaxVisits, History.Count - MaxVisits);
        }
        SaveSoon();
    }

    public static void ClearHistory()
    {
        lock (Gate)
        {
            History.Clear();
            Write("history.json", History);
        }
        Changed?.Invoke();
    }

    static void BookmarksChanged()
    {
        lock (Gate) Write("bookmarks.json", Bookmarks);
        Changed?.Invoke();
    }

    static T? Read<T>(string name) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Dir, name))); }
        catch { return null; }   // yok ya da bozuk — varsayılanlar
    }

    static void Write<T>(string name, T value)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(Path.Combine(Dir, name), JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }   // yazılamayan dosya programı durdurmasın
    }
}
