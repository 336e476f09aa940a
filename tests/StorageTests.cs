/*
 * Checks that Storage saves and reloads settings, bookmarks and history, raises Changed, merges
 * imported bookmarks and falls back to defaults on bad files. FreshDir gives every test its own
 * temp directory and a fresh load, and AdBlockTests uses it too.
 */
using System.IO;
using NorbeNor;
using Xunit;

// Storage and AdBlock share static state, so their tests run one at a time.
[CollectionDefinition("Storage", DisableParallelization = true)]
public class StorageCollection { }

[Collection("Storage")]
public class StorageTests
{
    /// <summary>
    /// Sets Storage.Dir to a new unique temp path and loads from it, replacing whatever state an
    /// earlier test left. The path is returned for tests that write files there.
    /// </summary>
    public static string FreshDir()
    {
        Storage.Dir = Path.Combine(Path.GetTempPath(), "norbenor-test-" + Guid.NewGuid().ToString("N"));
        Storage.Load();
        return Storage.Dir;
    }

    [Fact]
    public void SettingsBookmarksAndHistorySurviveSaveAndLoad()
    {
        FreshDir();
        Storage.Settings.HomePage = "https://example.org/";
        Storage.Settings.LastSession = new() { "https://a.example/", "https://b.example/" };
        Storage.ToggleBookmark("Örnek", "https://example.org/");
        Storage.AddVisit("Bir", "https://one.example/");
        Storage.AddVisit("İki", "https://two.example/");
        Storage.SaveAll();

        Storage.Load();
        Assert.Equal("https://example.org/", Storage.Settings.HomePage);
        Assert.Equal(2, Storage.Settings.LastSession.Count);
        Assert.True(Storage.IsBookmarked("https://example.org/"));
        Assert.Equal("Örnek", Storage.Bookmarks.Single().Title);
        // History lists the newest visit first.
        Assert.Equal(new[] { "https://two.example/", "https://one.example/" }, Storage.History.Select(v => v.Url));

        Storage.ClearHistory();
        // Loading after ClearHistory shows the clearing was saved to disk.
        Storage.Load();
        Assert.Empty(Storage.History);
    }

    [Fact]
    public void SecondToggleRemovesBookmarkAndImportSkipsDuplicates()
    {
        FreshDir();
        int changes = 0;
        Action count = () => changes++;
        Storage.Changed += count;
        try
        {
            Storage.ToggleBookmark("A", "https://a.example/");
            Storage.ToggleBookmark("A", "https://a.example/");
            Assert.False(Storage.IsBookmarked("https://a.example/"));
            // Changed fires once for the add and once for the removal.
            Assert.Equal(2, changes);

            Storage.ToggleBookmark("A", "https://a.example/");
            int added = Storage.AddBookmarks(new[]
            {
                new Bookmark { Title = "A again", Url = "https://a.example/" },
                new Bookmark { Title = "B", Url = "https://b.example/" },
                new Bookmark { Title = "B twice", Url = "https://b.example/" },
            });
            // Only B is added. A is already bookmarked, and the second B repeats a URL within the
            // same import, so the first title is kept.
            Assert.Equal(1, added);
            Assert.Equal(new[] { "A", "B" }, Storage.Bookmarks.Select(b => b.Title));
        }
        finally { Storage.Changed -= count; }
    }

    [Fact]
    public void RepeatedVisitKeepsOneEntryWithNewTitle()
    {
        FreshDir();
        Storage.AddVisit("Yükleniyor", "https://a.example/");
        Storage.AddVisit("Sayfa", "https://a.example/");
        // A second visit to the same URL replaces the title instead of adding an entry.
        Assert.Equal("Sayfa", Storage.History.Single().Title);
    }

    [Fact]
    public void BrokenOrMissingFilesLoadDefaults()
    {
        var dir = FreshDir();
        Assert.Equal(BlankPage.Url, Storage.Settings.HomePage);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ not json");
        File.WriteAllText(Path.Combine(dir, "bookmarks.json"), "[");
        // An unreadable settings.json and bookmarks.json load as defaults instead of failing.
        Storage.Load();
        Assert.Equal(BlankPage.Url, Storage.Settings.HomePage);
        Assert.True(Storage.Settings.AdBlockEnabled);
        Assert.Equal("ALRINIA", Storage.Settings.ThemeName);
        Assert.Empty(Storage.Bookmarks);
    }

    [Fact]
    public void OnlyTheNewTabAddressIsBlank()
    {
        Assert.True(BlankPage.IsBlank("https://norbenor.yerel/yeni-sekme.html"));
        // The blank page is recognised whatever the case of its scheme and host, and null is not
        // blank.
        Assert.True(BlankPage.IsBlank("HTTPS://NORBENOR.YEREL/yeni-sekme.html"));
        Assert.False(BlankPage.IsBlank(null));
        Assert.False(BlankPage.IsBlank("https://example.org/"));
    }
}
