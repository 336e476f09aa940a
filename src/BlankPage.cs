/*
 * The new-tab page. Prepare writes it as plain HTML into a folder under Storage.Dir, which every
 * BrowserTab maps to the virtual host norbenor.yerel, so Url opens it. Its search box sends the
 * words to the same search engine as the address bar.
 */
using System.IO;

namespace NorbeNor;

// Yeni sekme sayfası
public static class BlankPage
{
    public const string Host = "norbenor.yerel";
    public const string Url = "https://" + Host + "/yeni-sekme.html";
    public static string Folder => Path.Combine(Storage.Dir, "yerel");

    public static bool IsBlank(string? url)
        => string.Equals(url, Url, StringComparison.OrdinalIgnoreCase);

    public static void Prepare()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "yeni-sekme.html"), Html);
        }
        catch { }   // yazılamazsa sekme boş açılır
    }

    const string Html = """
        <!DOCTYPE html>
        <html lang="tr">
        <head>
        <meta charset="utf-8">
        <title>Yeni sekme</title>
        <style>
          body { margin: 0; height: 100vh; display: flex; flex-direction: column; align-items: center;
                 justify-content: center; font-family: "Segoe UI", sans-serif; background: #F9F9F8; color: #222; }
          h1 { font-weight: 600; letter-spacing: .2em; margin-bottom: 24px; }
          input { width: min(560px, 80vw); padding: 12px 18px; font-size: 17px; border: 1px solid #B9B9B4;
                  border-radius: 24px; outline: none; }
        </style>
        </head>
        <body>
        <h1>NORBENOR</h1>
        <form action="https://www.google.com/search" method="get">
          <input name="q" placeholder="Ara ya da adres yaz" autofocus>
        </form>
        </body>
        </html>
        """;
}
