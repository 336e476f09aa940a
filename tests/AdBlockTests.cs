/*
 * Checks the hosts-list blocker end to end. Each test points Storage at a fresh directory, writes
 * a list into the cache file there and starts AdBlock from it. It then checks which requests
 * ShouldBlock stops, per-site allowing, the global switch and what a failed download leaves.
 */
using System.IO;
using NorbeNor;
using Xunit;

[Collection("Storage")]
public class AdBlockTests
{
    // Puts a hosts list into the cache, which InitAsync reads at start without downloading.
    static async Task LoadList(string hosts)
    {
        var dir = StorageTests.FreshDir();
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "reklam-listesi.txt"), hosts);
        await AdBlock.InitAsync(forceUpdate: false);
    }

    [Fact]
    public async Task BlocksListedHostsAndTheirSubdomainsOnly()
    {
        await LoadList("# reklam\n0.0.0.0 ads.example.com\n127.0.0.1 localhost\ntracker.example.net # izleyici\n");
        // Four lines give two rules. The comment text after tracker.example.net is dropped, and
        // localhost is expected not to block.
        Assert.Equal(2, AdBlock.RuleCount);
        Assert.True(AdBlock.ShouldBlock("news.example.org", "https://ads.example.com/banner.js"));
        Assert.True(AdBlock.ShouldBlock("news.example.org", "https://cdn.ads.example.com/x.png"));
        Assert.False(AdBlock.ShouldBlock("news.example.org", "https://example.com/page"));
        // Matching goes by whole labels: cdn.ads.example.com is blocked, but notads.example.com
        // and the parent example.com are not.
        Assert.False(AdBlock.ShouldBlock("news.example.org", "https://notads.example.com/"));
        Assert.False(AdBlock.ShouldBlock("news.example.org", "http://localhost/"));
    }

    [Fact]
    public async Task AllowedSiteAndDisabledBlockingLetEverythingThrough()
    {
        await LoadList("0.0.0.0 ads.example.com\n");
        AdBlock.SetSiteAllowed("www.news.example.org", true);
        Assert.True(AdBlock.IsSiteAllowed("news.example.org"));
        Assert.False(AdBlock.ShouldBlock("news.example.org", "https://ads.example.com/a.js"));
        Assert.True(AdBlock.ShouldBlock("other.example.org", "https://ads.example.com/a.js"));

        AdBlock.SetSiteAllowed("news.example.org", false);
        Assert.True(AdBlock.ShouldBlock("news.example.org", "https://ads.example.com/a.js"));

        AdBlock.SetEnabled(false);
        Assert.False(AdBlock.ShouldBlock("other.example.org", "https://ads.example.com/a.js"));
        Assert.Null(AdBlock.PageScript());
        // Reloading from disk shows SetEnabled(false) was saved, not just held in memory.
        Storage.Load();
        Assert.False(Storage.Settings.AdBlockEnabled);
    }

    [Fact]
    public async Task CacheServesWhenTheListCannotBeFetched()
    {
        await LoadList("0.0.0.0 ads.example.com\n");
        Storage.Settings.AdListUrl = "http://127.0.0.1:1/unreachable.hosts";
        // Port 1 on the local machine gives a failed fetch, and the rules already read from the
        // cache stay in place.
        await AdBlock.InitAsync(forceUpdate: true);
        Assert.Equal(1, AdBlock.RuleCount);
        Assert.Equal("", AdBlock.Site(""));
        Assert.Equal("", AdBlock.Site("bad host"));
    }
}
