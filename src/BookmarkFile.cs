/*
 * Moves bookmarks to and from other browsers in the common bookmark HTML file (the Netscape format:
 * one <DT><A HREF="...">title</A> per bookmark). Parse reads the links of such a file, folders
 * flattened, keeping web addresses only; ToHtml writes the list back in the same format. Import and
 * Export show the file dialogs; imported bookmarks are added without duplicates.
 */
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace NorbeNor;

// Yer imlerini başka tarayıcılara aktarma ve onlardan alma
public static class BookmarkFile
{
    static readonly Regex Link = new("<A\\s[^>]*?HREF\\s*=\\s*\"([^\"]*)\"[^>]*>(.*?)</A>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    static readonly Regex Tag = new("<[^>]*>");

    public static List<Bookmark> Parse(string html)
    {
        var list = new List<Bookmark>();
        foreach (Match m in Link.Matches(html))
        {
            var url = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || (u.Scheme != "http" && u.Scheme != "https")) continue;
            var title = WebUtility.HtmlDecode(Tag.Replace(m.Groups[2].Value, "")).Trim();
            list.Add(new Bookmark { Title = title.Length > 0 ? title : url, Url = url });
        }
        return list;
    }

    public static string ToHtml(IEnumerable<Bookmark> bookmarks)
    {
        var sb = new StringBuilder();
        sb.Append("<!DOCTYPE NETSCAPE-Bookmark-file-1>\n")
          .Append("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n")
          .Append("<TITLE>Yer imleri</TITLE>\n<H1>Yer imleri</H1>\n<DL><p>\n");
        foreach (var b in bookmarks)
            sb.Append("    <DT><A HREF=\"").Append(WebUtility.HtmlEncode(b.Url)).Append("\">")
              .Append(WebUtility.HtmlEncode(b.Title)).Append("</A>\n");
        return sb.Append("</DL><p>\n").ToString();
    }

#if WINDOWS
    const string Filter = "Yer imi dosyası (*.html;*.htm)|*.html;*.htm|Tüm dosyalar (*.*)|*.*";

    public static void Import(Window owner)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Yer imlerini içe aktar", Filter = Filter };
        if (dlg.ShowDialog(owner) != true) return;
        try
        {
            int added = Storage.AddBookmarks(Parse(File.ReadAllText(dlg.FileName)));
            MessageBox.Show(owner, $"{added} yer imi eklendi.", "Yer imleri", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Dosya okunamadı:\n" + ex.Message, "Yer imleri", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    public static void Export(Window owner)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog { Title = "Yer imlerini dışa aktar", Filter = Filter, FileName = "yer-imleri.html", DefaultExt = ".html" };
        if (dlg.ShowDialog(owner) != true) return;
        try
        {
            File.WriteAllText(dlg.FileName, ToHtml(Storage.Bookmarks.ToList()));
            MessageBox.Show(owner, $"{Storage.Bookmarks.Count} yer imi kaydedildi:\n{dlg.FileName}", "Yer imleri", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, "Dosya yazılamadı:\n" + ex.Message, "Yer imleri", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
#endif
}
