/*
 * Blocks requests to the hosts of an ad and tracker list in the hosts-file format ("0.0.0.0 host"
 * or a bare host per line, '#' comments). The list is downloaded from Settings.AdListUrl and cached
 * under Storage.Dir; InitAsync reads the cache and downloads only when the cache is missing or an
 * update is forced, keeping the cache when the download fails. A request is blocked when its host
 * or one of its parent domains is listed, unless blocking is off or the page's site is allowed.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace NorbeNor;

// Reklam ve izleyici engelleme — hosts biçimindeki liste ile.
public static class AdBlock
{
    public const string DefaultListUrl = "https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts";

    static HashSet<string> _hosts = new(StringComparer.OrdinalIgnoreCase);
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static string CacheFile => Path.Combine(Storage.Dir, "reklam-listesi.txt");

    public static int RuleCount => _hosts.Count;

    public static async Task InitAsync(bool forceUpdate)
    {
        string? text = null;
        if (forceUpdate || !File.Exists(CacheFile))
        {
            try
            {
                text = await Http.GetStringAsync(Storage.Settings.AdListUrl);
                Directory.CreateDirectory(Storage.Dir);
                await File.WriteAllTextAsync(CacheFile, text);
            }
            catch { text = null; }   // indirilemedi — eldeki liste kullanılır
        }
        try { text ??= await File.ReadAllTextAsync(CacheFile); } catch { }
        if (text != null) _hosts = Parse(text);
    }

    static HashSet<string> Parse(string text)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            var parts = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            var host = parts[^1];
            if (host is "localhost" or "0.0.0.0" or "127.0.0.1" || Uri.CheckHostName(host) != UriHostNameType.Dns) continue;
            set.Add(host);
        }
        return set;
    }

    public static bool ShouldBlock(string? pageHost, string requestUrl)
    {
        if (!Storage.Settings.AdBlockEnabled || IsSiteAllowed(pageHost)) return false;
        if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out var u)) return false;
        // alan adı ve üst alan adları: a.reklam.com → reklam.com → com
        for (var h = u.Host; h.Length > 0; h = h.Contains('.') ? h[(h.IndexOf('.') + 1)..] : "")
            if (_hosts.Contains(h)) return true;
        return false;
    }

    /// <summary>Sayfanın sitesi ("www." olmadan); kullanılamayan adres için "".</summary>
    public static string Site(string? host)
    {
        host = (host ?? "").Trim().ToLowerInvariant();
        if (host.StartsWith("www.")) host = host[4..];
        return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown ? host : "";
    }

    public static bool IsSiteAllowed(string? host)
    {
        var site = Site(host);
        return site.Length > 0 && Storage.Settings.AdAllowedSites.Contains(site);
    }

    public static void SetSiteAllowed(string? host, bool allowed)
    {
        var site = Site(host);
        if (site.Length == 0) return;
        Storage.Settings.AdAllowedSites.Remove(site);
        if (allowed) Storage.Settings.AdAllowedSites.Add(site);
        Storage.SaveSettings();
    }

    public static void SetEnabled(bool on)
    {
        Storage.Settings.AdBlockEnabled = on;
        Storage.SaveSettings();
    }

    /// <summary>
    /// Engellenen reklamların sayfada bıraktığı boş reklam kutularını gizleyen betik; engelleme
    /// kapalıyken null. İzin verilen sitelerde betik bir şey yapmaz.
    /// </summary>
    public static string? PageScript() => !Storage.Settings.AdBlockEnabled ? null :
        "(function(){var allowed=" + JsonSerializer.Serialize(Storage.Settings.AdAllowedSites) + ";" +
        "if(allowed.indexOf(location.hostname.replace(/^www\\./,''))>=0)return;" +
        "document.addEventListener('DOMContentLoaded',function(){var s=document.createElement('style');" +
        "s.textContent='ins.adsbygoogle,[id^=\"div-gpt-ad\"],[id^=\"google_ads\"],iframe[src*=\"doubleclick.net\"]{display:none!important}';" +
        "document.head.appendChild(s);});})();";
}
