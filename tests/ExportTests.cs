/*
 * Checks the three export writers by reading their output back. Bookmark HTML is parsed again by
 * BookmarkFile, PDFs are opened with PdfSharp and Word files with the Open XML SDK. Each file is
 * written to its own temp path.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using NorbeNor;
using PdfSharp.Pdf.IO;
using Xunit;

public class ExportTests
{
    static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), "norbenor-" + Guid.NewGuid().ToString("N") + ext);

    [Fact]
    public void BookmarkHtmlRoundTripsAndReadsOtherBrowsersFiles()
    {
        // The title holds &, quotes and <, so the round trip shows that ToHtml escapes them and
        // Parse turns them back.
        var list = new List<Bookmark>
        {
            new() { Title = "Ders & \"Ödev\" <1>", Url = "https://example.org/a?x=1&y=2" },
            new() { Title = "EBA", Url = "https://www.eba.gov.tr/" },
        };
        var back = BookmarkFile.Parse(BookmarkFile.ToHtml(list));
        Assert.Equal(list.Select(b => (b.Title, b.Url)), back.Select(b => (b.Title, b.Url)));

        // In a file from another browser, the folder heading is not a bookmark and the javascript:
        // and place: links are dropped. A link with no text takes its URL as title.
        var other = """
            <DL><p><DT><H3>Klasör</H3>
              <DL><p><DT><A HREF="https://one.example/" ADD_DATE="1">Bir</A>
              <DT><a href="javascript:alert(1)">Betik</a>
              <DT><A HREF="place:sort=8">Sık kullanılan</A>
              <DT><A HREF="https://two.example/"></A></DL><p>
            </DL>
            """;
        var read = BookmarkFile.Parse(other);
        Assert.Equal(new[] { ("Bir", "https://one.example/"), ("https://two.example/", "https://two.example/") },
            read.Select(b => (b.Title, b.Url)));
    }

    [Fact]
    public void PdfHasOnePageSizedFromEachPicture()
    {
        var path = TempFile(".pdf");
        var jpeg = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0, 0, 0xFF, 0xD9 };
        // Page size follows the given pixel size at 72/96 points per pixel: 960×480 gives 720×360
        // points, and 96×96 gives 72×72.
        PdfWriter.SaveJpegPages(new() { (jpeg, 960, 480), (jpeg, 480, 960), (jpeg, 96, 96) }, path);
        using var pdf = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        Assert.Equal(3, pdf.PageCount);
        Assert.Equal((720.0, 360.0), (pdf.Pages[0].Width.Point, pdf.Pages[0].Height.Point));
        Assert.Equal((360.0, 720.0), (pdf.Pages[1].Width.Point, pdf.Pages[1].Height.Point));
        Assert.Equal((72.0, 72.0), (pdf.Pages[2].Width.Point, pdf.Pages[2].Height.Point));
    }

    [Fact]
    public void DocxHoldsTheTextAndTheKnownPictures()
    {
        var path = TempFile(".docx");
        var png = new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 };
        // Only the PNG picture is expected to appear. The item with unrecognized bytes and the one
        // with no bytes add neither a paragraph nor an image part.
        DocxExport.Write(path, "Sayfa", new[]
        {
            new DocxItem("h1", "Başlık"),
            new DocxItem("p", "Birinci satır\nikinci satır"),
            new DocxItem("li", "madde"),
            new DocxItem("img", "", png, 1200, 600),
            new DocxItem("img", "", new byte[] { 1, 2, 3, 4 }, 100, 100),
            new DocxItem("img", "", null, 100, 100),
        });
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        var paragraphs = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText).ToList();
        // The title paragraph comes first, a line break inside a paragraph adds no text, and list
        // items get a bullet prefix.
        Assert.Equal(new[] { "Sayfa", "Başlık", "Birinci satırikinci satır", "• madde", "" }, paragraphs);
        Assert.Single(doc.MainDocumentPart.ImageParts);
        var extent = body.Descendants<DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent>().Single();
        // Extents are in EMU, 360000 per centimetre. The 1200×600 picture is expected at 16×8 cm,
        // keeping its 2:1 ratio.
        Assert.Equal((16 * 360000L, 8 * 360000L), (extent.Cx!.Value, extent.Cy!.Value));
    }
}
