/*
 * Writes PDF files whose pages are JPEG pictures. SaveJpegPages embeds each JPEG as it is (the
 * DCTDecode filter) on a page of its own, sized from its pixels at 96 pixels per inch, so a
 * screen-sized picture prints at its screen size. Jpeg encodes a bitmap as JPEG, and SaveImage
 * writes a one-page PDF of a bitmap.
 */
using System.Globalization;
using System.IO;
using System.Text;
#if WINDOWS
using System.Windows.Media.Imaging;
#endif

namespace NorbeNor;

// Resimlerden PDF
public static class PdfWriter
{
    public static void SaveJpegPages(List<(byte[] Jpeg, int Width, int Height)> pages, string path)
    {
        using var file = File.Create(path);
        var offsets = new List<long>();
        void Text(string s) { var b = Encoding.Latin1.GetBytes(s); file.Write(b, 0, b.Length); }
        void Begin(int n) { offsets.Add(file.Position); Text($"{n} 0 obj\n"); }
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        Text("%PDF-1.4\n%\u00e2\u00e3\u00cf\u00d3\n");
        Begin(1);
        Text("<< /Type /Catalog /Pages 2 0 R >>\nendobj\n");
        Begin(2);
        // Her sayfa üç nesne: sayfa, içerik, resim (3, 4, 5; 6, 7, 8; ...)
        var kids = string.Join(" ", pages.Select((_, i) => $"{3 + i * 3} 0 R"));
        Text($"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>\nendobj\n");
        for (int i = 0; i < pages.Count; i++)
        {
            var (jpeg, width, height) = pages[i];
            int page = 3 + i * 3;
            double w = width * 72.0 / 96, h = height * 72.0 / 96;
            Begin(page);
            Text($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(w)} {N(h)}] " +
                 $"/Resources << /XObject << /Im0 {page + 2} 0 R >> >> /Contents {page + 1} 0 R >>\nendobj\n");
            var content = $"q {N(w)} 0 0 {N(h)} 0 0 cm /Im0 Do Q\n";
            Begin(page + 1);
            Text($"<< /Length {content.Length} >>\nstream\n{content}endstream\nendobj\n");
            Begin(page + 2);
            Text($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB " +
                 $"/BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n");
            file.Write(jpeg, 0, jpeg.Length);
            Text("\nendstream\nendobj\n");
        }
        long xref = file.Position;
        Text($"xref\n0 {offsets.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) Text($"{o:D10} 00000 n \n");
        Text($"trailer\n<< /Size {offsets.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
    }

#if WINDOWS
    public static byte[] Jpeg(BitmapSource image, int quality)
    {
        // Renk kanalları üçe indirilir: PDF'teki resim DeviceRGB.
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        enc.Frames.Add(BitmapFrame.Create(new FormatConvertedBitmap(image, PixelFormats.Bgr24, null, 0)));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    public static void SaveImage(BitmapSource image, string path)
        => SaveJpegPages(new() { (Jpeg(image, 90), image.PixelWidth, image.PixelHeight) }, path);
#endif
}
