/*
 * Builds a pen layer for a browser tab from one of three sources: a tall empty canvas, a PDF drawn
 * by PdfView, or a DevTools screenshot of the web page. CreateAsync picks the source in order: the
 * blank flag or a blank URL, then PDF detection by content type or `.pdf` path, then the
 * screenshot; a PDF that cannot be loaded falls back to the screenshot. PDF bytes come from the
 * local file, from a fetch run inside the page, or from a direct download. PdfView lays out every
 * page at its final size up front but renders bitmaps only when the layer's ViewportChanged calls
 * ShowRange, and `_loading` stops the same page from rendering twice at once.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace NorbeNor;

/// <summary>Sekme içeriğinden boya katmanı (PenLayer) kurar.</summary>
public static class PenSource
{
    /// <summary>
    /// One client is shared by every direct download, and the 60-second timeout bounds each of
    /// them.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Boş sekmede boş bir sayfa, PDF'te sayfa sayfa çizilen görünüm, web sayfasında
    /// yakalanan görüntü üzerine boya katmanı verir.</summary>
    public static async Task<PenLayer?> CreateAsync(BrowserTab t, bool blank = false)
    {
        // Both sizes are floored at 200 DIP so an unmeasured or hidden view still yields a usable
        // layer.
        double viewW = Math.Max(200, t.View.ActualWidth), viewH = Math.Max(200, t.View.ActualHeight);
        // A main window of 1200×900 gives viewW 1180 and viewH 700, and the Max calls keep the 200
        // floor.
        if (blank && t.View.ActualWidth < 50)                       // gizli blank sekme — ana pencereye yay
        {
            var mw = Application.Current?.MainWindow;
            if (mw is not null) { viewW = Math.Max(viewW, mw.ActualWidth - 20); viewH = Math.Max(viewH, mw.ActualHeight - 200); }
        }
        // The height is four view heights with a floor of 3000, so viewH 700 gives 2800, raised to
        // 3000.
        if (blank || BlankPage.IsBlank(t.Url))                      // boş sekme — uzun boş sayfa
            return new PenLayer(null, viewW, Math.Max(viewH * 4, 3000));
        bool pdf = false;
        // The script result arrives JSON-quoted, so Contains is used instead of equality; a script
        // failure leaves pdf false.
        try { pdf = (await t.Core.ExecuteScriptAsync("document.contentType")).Contains("application/pdf", StringComparison.OrdinalIgnoreCase); }
        catch { /* okunamadı */ }
        // AbsolutePath excludes the query string, so `a.pdf?x=1` still matches.
        if (!pdf && Uri.TryCreate(t.Url, UriKind.Absolute, out var u))
            pdf = u.AbsolutePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
        if (pdf)
        {
            // A null result falls through to the web-page capture below.
            var pl = await PdfLayerAsync(t, viewW);
            if (pl is not null) return pl;
        }
        return await WebPageLayerAsync(t, viewW, viewH);
    }

    /// <summary>Web sayfasının görünen konum çevresinden bir dilimini yakalayıp boya katmanının altına koyar;
    /// yakalama olmazsa görünür alanı kullanır.</summary>
    static async Task<PenLayer> WebPageLayerAsync(BrowserTab t, double viewW, double viewH)
    {
        var core = t.Core;
        // A zoom factor of zero or less counts as 1.
        double zoom = t.View.ZoomFactor <= 0 ? 1 : t.View.ZoomFactor;
        double dpi = VisualTreeHelper.GetDpi(t.View).DpiScaleX;
        try
        {
            // Sayfanın CSS boyutları — genişlik en çok 4000 px
            using var doc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}"));
            var root = doc.RootElement;
            var cs = root.GetProperty("cssContentSize");
            var vp = root.GetProperty("cssVisualViewport");
            double contentW = cs.GetProperty("width").GetDouble(), contentH = cs.GetProperty("height").GetDouble();
            double clientW = vp.GetProperty("clientWidth").GetDouble();
            double pageY = vp.GetProperty("pageY").GetDouble(), pageX = vp.GetProperty("pageX").GetDouble();
            // The content width is capped at 4000 but never drops below the client width, so a
            // 6000-wide page with client width 1200 gives 4000.
            double cssW = Math.Max(1, Math.Max(clientW, Math.Min(contentW, 4000)));
            // With dpi 1.5, zoom 1 and cssW 1000, the first limit is 10666.7 and the pixel budget
            // is 6e7/2250 = 26666.7, so maxH is 10666.7.
            double maxH = Math.Min(16000 / (dpi * zoom),                // yükseklik en çok 16000 piksel
                                   6e7 / (cssW * dpi * dpi * zoom * zoom));   // toplam piksel bütçesi
            double cssH = Math.Max(1, Math.Min(contentH, maxH));
            // The slice starts a third of its height above the current scroll position, clamped
            // inside the page. With contentH 30000, cssH 10666.7 and pageY 15000, clipY is 11444.4.
            double clipY = contentH > cssH ? Math.Clamp(pageY - cssH / 3, 0, contentH - cssH) : 0;
            // The clip is given in CSS pixels at scale 1, and captureBeyondViewport lets it reach
            // outside the visible area.
            var p = JsonSerializer.Serialize(new
            {
                format = "jpeg", quality = 92, captureBeyondViewport = true, fromSurface = true,
                clip = new { x = 0.0, y = clipY, width = cssW, height = cssH, scale = 1.0 }
            });
            using var shotDoc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", p));
            // Missing or undecodable data decodes to null and throws, which sends control to the
            // visible-area fallback.
            var src = Decode(Convert.FromBase64String(shotDoc.RootElement.GetProperty("data").GetString() ?? ""))
                      ?? throw new InvalidOperationException();
            // The image is shown at CSS size times zoom so it lines up with the page as the tab
            // displays it.
            double w = cssW * zoom, h = cssH * zoom;
            var img = new Image { Source = src, Width = w, Height = h,
                Stretch = Stretch.Fill, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // The layer is at least the view's size even when the captured slice is smaller.
            var layer = new PenLayer(img, Math.Max(w, viewW - 18), Math.Max(h, viewH));
            // Sayfanın bulunduğu yere kaydır — yakalanan görünüm sekmedekiyle aynı olsun
            layer.ScrollToStart((pageY - clipY) * zoom);
            return layer;
        }
        catch
        {
            // Yakalama alınamadıysa yalnızca görünür alan
            var bmp = await CaptureVisibleAsync(t);
            // If the preview also fails, the layer has no image and only covers the view.
            return new PenLayer(bmp is null ? null : new Image
            {
                Source = bmp, Width = viewW, Height = viewH, Stretch = Stretch.Fill,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top
            }, viewW, viewH);
        }
    }

    /// <summary>
    /// Takes a PNG of the currently visible area through CapturePreviewAsync and returns null on
    /// any failure.
    /// </summary>
    public static async Task<BitmapSource?> CaptureVisibleAsync(BrowserTab t)
    {
        try
        {
            using var ms = new System.IO.MemoryStream();
            await t.Core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
            return Decode(ms.ToArray());
        }
        catch { return null; }
    }

    /// <summary>
    /// OnLoad reads the whole stream before the using block disposes it, and Freeze makes the
    /// bitmap usable from other threads. Bad data gives null.
    /// </summary>
    static BitmapSource? Decode(byte[] bytes)
    {
        try
        {
            using var ms = new System.IO.MemoryStream(bytes);
            var bi = new BitmapImage();
            bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = ms; bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>PDF'i baytlarından sayfa sayfa çizen katman verir; olmazsa null (yakalamaya düşer).</summary>
    static async Task<PenLayer?> PdfLayerAsync(BrowserTab t, double viewW)
    {
        try
        {
            var bytes = await PdfBytesAsync(t);
            if (bytes is null || bytes.Length == 0) return null;
            // The page area is the view width minus 18, with a floor of 300.
            var v = await PdfView.CreateAsync(bytes, Math.Max(300, viewW - 18));
            if (v is null) return null;
            var layer = new PenLayer(v, v.Width, v.Height) { CanRenderFull = false, Pdf = v };
            // Every viewport change re-evaluates which pages to render or release, and Loaded
            // renders the first screen, at least 800 DIP tall.
            layer.ViewportChanged += v.ShowRange;
            layer.Loaded += (_, _) => v.ShowRange(0, Math.Max(800, layer.ActualHeight));
            return layer;
        }
        catch { return null; }
    }

    /// <summary>PDF'in ham baytları: file://'de dosyadan okur, web'de sayfanın KENDİ oturumuyla yeniden çeker
    /// (çerezler korunur); o olmazsa doğrudan indirir.</summary>
    static async Task<byte[]?> PdfBytesAsync(BrowserTab t)
    {
        // A URL that is not absolute yields null, so CreateAsync falls back to the capture.
        if (!Uri.TryCreate(t.Url, UriKind.Absolute, out var u)) return null;
        // A read error here propagates to PdfLayerAsync's catch, which returns null.
        if (u.IsFile) return await File.ReadAllBytesAsync(u.LocalPath);
        try
        {
            // The fetch runs in the page with credentials included. It converts the bytes to
            // base64 in 32768-byte chunks so each String.fromCharCode.apply call gets a bounded
            // argument list.
            var js = JsonSerializer.Serialize(new
            {
                expression = "(async () => {\n" +
                    "  const r = await fetch(location.href, { credentials: 'include' });\n" +
                    "  const b = new Uint8Array(await r.arrayBuffer());\n" +
                    "  let s = '';\n" +
                    "  for (let i = 0; i < b.length; i += 32768) s += String.fromCharCode.apply(null, b.subarray(i, i + 32768));\n" +
                    "  return btoa(s);\n" +
                    "})()",
                awaitPromise = true, returnByValue = true
            });
            using var doc = JsonDocument.Parse(await t.Core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", js));
            if (doc.RootElement.TryGetProperty("result", out var r) && r.TryGetProperty("value", out var v)
                && v.ValueKind == JsonValueKind.String)
            {
                var data = Convert.FromBase64String(v.GetString()!);
                // A result of four bytes or fewer is treated as a failure and falls through to the
                // direct download.
                if (data.Length > 4) return data;
            }
        }
        catch { /* yeniden çekme olmadı — doğrudan indir */ }
        // The direct download sends no page cookies, and any failure returns null.
        try { return await Http.GetByteArrayAsync(u); } catch { return null; }
    }
}

/// <summary>PDF'i sayfa sayfa çizer: görünür dilime yakın sayfalar oluşturulur, uzaktakiler boşaltılır.</summary>
public class PdfView : Grid
{
    /// <summary>
    /// One entry per page, in page order: the image, its top offset, and its height including the
    /// trailing gap.
    /// </summary>
    readonly List<(Image Img, double Top, double H)> _pages = new();
    /// <summary>
    /// Holds the indices of pages whose render is in flight; ShowRange and EnsureRenderedAsync
    /// check it.
    /// </summary>
    readonly HashSet<int> _loading = new();
    PdfDocument? _doc;
    /// <summary>
    /// The DPI scale stays 1 until Loaded reads the real value.
    /// </summary>
    double _pageWidth, _dpi = 1;
    const double Gap = 14;

    public static async Task<PdfView?> CreateAsync(byte[] bytes, double width)
    {
        var v = new PdfView();
        v.Loaded += (_, _) => v._dpi = VisualTreeHelper.GetDpi(v).DpiScaleX;
        // The PDF API loads from a StorageFile, so the bytes are wrapped in a streamed file whose
        // callback writes them; disposing the request tells the file that the data is complete.
        var file = await Windows.Storage.StorageFile.CreateStreamedFileAsync(
            "view.pdf", (stream) => { using (stream) { stream.WriteAsync(bytes.AsBuffer()).AsTask().Wait(); stream.FlushAsync().AsTask().Wait(); } }, null);
        v._doc = await PdfDocument.LoadFromFileAsync(file);
        double y = Gap;
        for (uint i = 0; i < v._doc.PageCount; i++)
        {
            using var pg = v._doc.GetPage(i);
            var sz = pg.Size;                                      // 96 DIP/inç cinsinden
            // The scale fits the page width into width, keeping its shape: width 800 and a
            // 612-wide page give k = 800/612 ≈ 1.307, so a 792-tall page becomes about 1035.
            double k = width / sz.Width;
            double h = Math.Max(1, sz.Height * k);
            var img = new Image { Width = width, Height = h, Stretch = Stretch.Fill };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            // Every cell sits in the same grid cell and is pushed down by its top margin, which
            // stacks the pages with Gap between them.
            var cell = new Grid { Width = width + Gap * 2, Height = h + Gap, Margin = new Thickness(0, y, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
            cell.Children.Add(img);
            v.Children.Add(cell);
            v._pages.Add((img, y, h + Gap));
            y += h + Gap;
        }
        v._pageWidth = width;
        v.Width = width + Gap * 2;
        // The total height is the last page bottom with a floor of 100.
        v.Height = Math.Max(100, y);
        return v;
    }

    public int PageCount => _pages.Count;

    /// <summary>Sayfa i'nin görünüm içindeki konumu ve boyutu (DIP).</summary>
    public Rect PageRect(int i) => new(Gap, _pages[i].Top, _pageWidth, _pages[i].H);

    /// <summary>Sayfa i oluşturulmuş olsun; sürmekte olan oluşturma varsa bir süre beklenir.</summary>
    public async Task EnsureRenderedAsync(int i)
    {
        // Waits at most 200 × 25 ms, about 5 seconds, for an in-flight render before checking the
        // source.
        for (int g = 0; g < 200 && _loading.Contains(i); g++) await Task.Delay(25);
        if (_pages[i].Img.Source is null) await RenderPageAsync(i);
    }

    /// <summary>Görünür dilim: yakındakiler oluşturulur, uzaktakiler boşaltılır.</summary>
    public void ShowRange(double top, double bottom)
    {
        // Pad is one view height with a floor of 400. With top 1000 and bottom 1800, pad is 800:
        // pages overlapping 200–2600 render, and pages ending before -3800 or starting after 6600
        // are released. Pages between these bands keep their current state.
        double pad = Math.Max(400, bottom - top);
        for (int i = 0; i < _pages.Count; i++)
        {
            var (img, pt, ph) = _pages[i];
            bool near = pt + ph >= top - pad && pt <= bottom + pad;           // dilime yakın
            bool far = pt + ph < top - pad * 6 || pt > bottom + pad * 6;      // belleği boşaltmak için uzak
            // The render is started without awaiting it; `_loading` blocks repeats until it
            // finishes.
            if (near && img.Source is null && !_loading.Contains(i)) _ = RenderPageAsync(i);
            else if (far && img.Source is not null) img.Source = null;
        }
    }

    async Task RenderPageAsync(int i)
    {
        // The index is marked before the first await, so a ShowRange call during the render skips
        // this page.
        _loading.Add(i);
        try
        {
            using var page = _doc!.GetPage((uint)i);
            // Genişlik ekran DPI'sine göre (en az 1 kat)
            var opts = new PdfPageRenderOptions { DestinationWidth = (uint)Math.Max(100, _pageWidth * Math.Max(1, _dpi)) };
            using var mem = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(mem, opts);
            mem.Seek(0);
            using var stream = mem.AsStreamForRead();
            // OnLoad decodes fully before the using block disposes the stream.
            var bi = new BitmapImage(); bi.BeginInit(); bi.CacheOption = BitmapCacheOption.OnLoad; bi.StreamSource = stream; bi.EndInit();
            bi.Freeze();
            _pages[i].Img.Source = bi;
        }
        catch { /* bu sayfa olmadı */ }
        finally { _loading.Remove(i); }
    }
}
