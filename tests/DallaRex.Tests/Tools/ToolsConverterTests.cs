/*
 * Checks the image and document converters end to end on files built in a temp folder. Image tests
 * convert a transparent PNG to each target format, checking the written format and the result
 * metadata. Document tests write the same two lines as PDF, DOCX, Word 97 .doc, RTF, HTML, text,
 * Markdown and CSV, convert each to PDF, DOCX, TXT and HTML, and read the text back. WriteInput
 * builds the sources and ReadOutput extracts text per target format. Lines trims and drops empty
 * lines, so only line content is compared.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DallaRex.Core.Models;
using DallaRex.Services.Tools;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ImageMagick;
using OpenMcdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;
using PdfPageSize = UglyToad.PdfPig.Content.PageSize;

namespace DallaRex.Tests.Tools;

public class ToolsConverterTests
{
    private const string Line1 = "Total: 42 lei";
    private const string Line2 = "Ședință în martie: ăîâșț";
    private const string Line2Ascii = "Sedinta in martie: aiast"; // what the PDF input, in a standard font, can hold

    [Theory]
    [InlineData("PNG", MagickFormat.Png)]
    [InlineData("JPG", MagickFormat.Jpeg)]
    [InlineData("WEBP", MagickFormat.WebP)]
    [InlineData("BMP", MagickFormat.Bmp)]
    [InlineData("GIF", MagickFormat.Gif)]
    [InlineData("TIFF", MagickFormat.Tiff)]
    [InlineData("ICO", MagickFormat.Ico)]
    public async Task ImageConvertsToEachFormat(string target, MagickFormat expected)
    {
        string dir = TestPaths.NewTempDir(), source = Path.Combine(dir, "logo.png"), output = Path.Combine(dir, "out");
        // A fully transparent source makes the JPEG corner pixel show what the converter flattened
        // it onto, and its 300 width is what the ICO check relies on.
        using (var image = new MagickImage(MagickColors.Transparent, 300, 200)) image.Write(source);

        // OutputFolder names a folder that does not exist yet, so the converter must create it.
        // The result is named after the source with the target in lower case.
        var item = await new ImageConverterService().ConvertSingleAsync(source, new ImageConversionOptions { TargetFormat = target, OutputFolder = output }, CancellationToken.None);

        Assert.Equal(("Finalizat", true), (item.Status, item.IsSuccess));
        Assert.Equal(Path.Combine(output, "logo." + target.ToLowerInvariant()), item.ResultPath);
        Assert.Equal(new FileInfo(item.ResultPath).Length, item.ResultSizeBytes);
        using var result = new MagickImage(item.ResultPath);
        Assert.Equal(expected, result.Format);
        Assert.True(result.Width <= 256 || target != "ICO"); // ICO is shrunk to fit 256x256
        if (target == "JPG") Assert.Equal(MagickColors.White, result.GetPixels().GetPixel(0, 0).ToColor()); // transparency flattened on white
    }

    /// <summary>
    /// 8 input types by 4 targets gives 32 cases, each run by the theory below.
    /// </summary>
    public static IEnumerable<object[]> DocumentCases() =>
        from input in new[] { ".pdf", ".docx", ".doc", ".rtf", ".html", ".txt", ".md", ".csv" }
        from target in new[] { "PDF", "DOCX", "TXT", "HTML" }
        select new object[] { input, target };

    [Theory]
    [MemberData(nameof(DocumentCases))]
    public async Task DocumentKeepsItsTextInEachFormat(string inputExt, string target)
    {
        string dir = TestPaths.NewTempDir(), source = Path.Combine(dir, "raport" + inputExt);
        WriteInput(source);

        var item = await new DocumentConverterService().ConvertSingleAsync(source, new DocumentConversionOptions { TargetFormat = target }, CancellationToken.None);

        Assert.True(item.IsSuccess, item.ErrorMessage);
        Assert.Equal("Finalizat", item.Status);
        // When input and target share an extension, writing beside the source would collide with
        // it, so the result gets " (1)". For example, .docx to DOCX yields raport (1).docx, while
        // .md to DOCX yields raport.docx.
        string expectedName = "raport" + (inputExt == "." + target.ToLowerInvariant() ? " (1)." : ".") + target.ToLowerInvariant();
        Assert.Equal(Path.Combine(dir, expectedName), item.ResultPath);
        // The PDF input only holds the ASCII form of the second line, so that is what its four
        // outputs must carry.
        Assert.Equal(new[] { Line1, inputExt == ".pdf" ? Line2Ascii : Line2 }, Lines(ReadOutput(item.ResultPath, target)));
    }

    [Fact]
    public async Task PdfWrapsLongParagraphsOntoNewPages()
    {
        string dir = TestPaths.NewTempDir(), source = Path.Combine(dir, "lung.txt");
        // 1500 words in one paragraph with no line breaks is more than one page holds, so the
        // converter has to wrap lines and start new pages itself.
        var words = Enumerable.Range(1, 1500).Select(i => "cuvant" + i).ToArray();
        File.WriteAllText(source, string.Join(" ", words));

        var item = await new DocumentConverterService().ConvertSingleAsync(source, new DocumentConversionOptions { TargetFormat = "PDF" }, CancellationToken.None);

        using var pdf = PdfDocument.Open(item.ResultPath);
        Assert.True(pdf.NumberOfPages > 1);
        // Every word must appear exactly once and in order across all pages, so nothing is lost or
        // repeated at a page break.
        Assert.Equal(words, pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        // Every glyph must end at x 545 or less, which bounds how far a wrapped line may run.
        Assert.All(pdf.GetPages().SelectMany(p => p.Letters), l => Assert.InRange(l.EndBaseLine.X, 0, 545));
    }

    [Fact]
    public async Task DocxKeepsTabsAndLineBreaks()
    {
        string dir = TestPaths.NewTempDir(), source = Path.Combine(dir, "fisa.docx");
        // One run mixes a tab, a Break and a CarriageReturn. The TXT output must keep the tab and
        // turn both breaks into newlines.
        using (var doc = WordprocessingDocument.Create(source, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(
                new Text("Nume"), new TabChar(), new Text("Prenume"), new Break(), new Text("Adresa"), new CarriageReturn(), new Text("Oraș")))));

        var item = await new DocumentConverterService().ConvertSingleAsync(source, new DocumentConversionOptions { TargetFormat = "TXT" }, CancellationToken.None);

        // Line ends are normalized first, so the check holds whatever Environment.NewLine is.
        Assert.Equal("Nume\tPrenume\nAdresa\nOraș", File.ReadAllText(item.ResultPath).Replace(Environment.NewLine, "\n"));
    }

    [Fact]
    public async Task RtfIsDecodedInItsCodePage()
    {
        string dir = TestPaths.NewTempDir(), source = Path.Combine(dir, "wordpad.rtf");
        // \ansicpg1250 declares the code page, and the \'xx hex bytes must be decoded in it; read
        // in another ANSI code page they would give other letters.
        File.WriteAllText(source, @"{\rtf1\ansi\ansicpg1250\deff0{\fonttbl{\f0 Arial;}}\f0 \'baedin\'fe\'e3\par}");

        var item = await new DocumentConverterService().ConvertSingleAsync(source, new DocumentConversionOptions { TargetFormat = "TXT" }, CancellationToken.None);

        Assert.Equal("şedinţă", File.ReadAllText(item.ResultPath).Trim());
    }

    [Fact]
    public async Task ConvertersNeverOverwriteAndReportFailures()
    {
        string dir = TestPaths.NewTempDir(), photo = Path.Combine(dir, "photo.png");
        using (var image = new MagickImage(MagickColors.Red, 8, 8)) image.Write(photo);
        // These extensions promise formats their bytes do not hold, so both converters fail on
        // them.
        File.WriteAllText(Path.Combine(dir, "broken.jpg"), "not an image");
        File.WriteAllText(Path.Combine(dir, "broken.docx"), "not a document");

        var beside = await new ImageConverterService().ConvertSingleAsync(photo, new ImageConversionOptions { TargetFormat = "PNG" }, CancellationToken.None);
        // Default options are enough here: the test only needs the conversion to fail, not a
        // particular target.
        var badImage = await new ImageConverterService().ConvertSingleAsync(Path.Combine(dir, "broken.jpg"), new ImageConversionOptions(), CancellationToken.None);
        var badDoc = await new DocumentConverterService().ConvertSingleAsync(Path.Combine(dir, "broken.docx"), new DocumentConversionOptions(), CancellationToken.None);

        // A PNG to PNG result lands beside its source, so the name clashes and gets " (1)".
        Assert.Equal(Path.Combine(dir, "photo (1).png"), beside.ResultPath);
        Assert.All(new[] { badImage, badDoc }, bad =>
        {
            Assert.Equal(("Eroare", "#EF4444", false), (bad.Status, bad.StatusColor, bad.IsSuccess));
            Assert.NotEmpty(bad.ErrorMessage);
        });
        // The four files are photo.png, broken.jpg, broken.docx and photo (1).png.
        Assert.Equal(4, Directory.GetFiles(dir).Length); // nothing written for the failures
    }

    private static void WriteInput(string path)
    {
        // Each input holds the same two lines in its own format, so one expectation fits every
        // case.
        switch (Path.GetExtension(path))
        {
            case ".pdf":
                // Two 12-point lines, 20 units apart near the top of an A4 page, so extraction
                // reads them in order.
                var builder = new PdfDocumentBuilder();
                var font = builder.AddStandard14Font(Standard14Font.Helvetica);
                var page = builder.AddPage(PdfPageSize.A4);
                page.AddText(Line1, 12, new PdfPoint(50, 780), font);
                page.AddText(Line2Ascii, 12, new PdfPoint(50, 760), font);
                File.WriteAllBytes(path, builder.Build());
                break;
            case ".docx":
                using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                    doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text(Line1))), new Paragraph(new Run(new Text(Line2)))));
                break;
            case ".doc":
                WriteWord97(path);
                break;
            case ".rtf":
                File.WriteAllText(path, @"{\rtf1\ansi\deff0{\fonttbl{\f0 Arial;}}{\*\generator Test;}\f0\fs24 Total: 42 lei\par \u536?edin\u539?\u259? \'een martie: \u259?\'ee\'e2\u537?\u539?\par}");
                break;
            case ".html":
                // The title and style block must not reach the output. The heading splits the
                // first line with a newline and a space, so whitespace must collapse back to one
                // space. The second line uses numeric and named character references.
                File.WriteAllText(path, "<html><head><title>x</title><style>p{color:red}</style></head>\n<body><h1>Total:\n 42 lei</h1><p>&#536;edin&#539;&#259; &icirc;n martie: &#259;&icirc;&acirc;&#537;&#539;</p></body></html>");
                break;
            default:
                // CRLF line ends; the same text serves .txt, .md and .csv.
                File.WriteAllText(path, Line1 + "\r\n" + Line2 + "\r\n");
                break;
        }
    }

    /// <summary>
    /// Word 97 layout: FIB in "WordDocument", text in one 8-bit and one UTF-16 piece, and the CLX
    /// (a Prc, then the piece table) in "1Table".
    /// </summary>
    private static void WriteWord97(string path)
    {
        // Line1 plus a CR is 14 Latin-1 bytes. Line2 plus a CR is 25 characters, which is 50
        // UTF-16 bytes.
        byte[] compressed = Encoding.Latin1.GetBytes(Line1 + "\r"), unicode = Encoding.Unicode.GetBytes(Line2 + "\r");
        // With those lengths, cp1 = 14 and cp2 = 39. The UTF-16 piece starts at 1024 + 14 = 1038,
        // and cp1 % 2 would add one byte after an odd-length 8-bit piece to keep it on an even
        // offset.
        int cp1 = compressed.Length, cp2 = cp1 + unicode.Length / 2, unicodeAt = 1024 + cp1 + cp1 % 2;
        // The stream is 1038 + 50 = 1088 bytes: the header area up to 1024, then the two pieces.
        var word = new byte[unicodeAt + unicode.Length];
        // The table holds a 5-byte Prc (type byte, 2-byte size, 2-byte grpprl) and a 5-byte Pcdt
        // header (type byte, 4-byte size). After them come three 4-byte character positions and
        // two 8-byte piece descriptors, 38 bytes in all.
        var table = new byte[5 + 5 + 3 * 4 + 2 * 8];
        void Put16(byte[] b, int at, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(at), (ushort)v);
        void Put32(byte[] b, int at, int v) => BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at), v);

        Put16(word, 0, 0xA5EC); Put16(word, 2, 0xC1); Put16(word, 0x0A, 0x0200); // wIdent, nFib, fWhichTblStm
        Put16(word, 0x20, 14); Put16(word, 0x3E, 22); Put32(word, 0x4C, cp2);    // csw, cslw, ccpText
        Put16(word, 0x98, 0x5D); Put32(word, 0x1A2, 0); Put32(word, 0x1A6, table.Length); // cbRgFcLcb, fcClx, lcbClx
        compressed.CopyTo(word, 1024);
        unicode.CopyTo(word, unicodeAt);

        table[0] = 1; Put16(table, 1, 2);                       // Prc with a 2-byte grpprl
        table[5] = 2; Put32(table, 6, 3 * 4 + 2 * 8);           // Pcdt
        // Piece 1 covers characters 0 to 14 and piece 2 covers 14 to 39.
        Put32(table, 10, 0); Put32(table, 14, cp1); Put32(table, 18, cp2);
        // The + 2 skips the 2-byte field at the start of each 8-byte descriptor to reach its
        // offset. An 8-bit piece stores its offset doubled with bit 0x40000000 set, while the
        // UTF-16 piece stores its byte offset as is.
        Put32(table, 22 + 2, 1024 * 2 | 0x40000000);           // piece 1: compressed at 1024
        Put32(table, 30 + 2, unicodeAt);                         // piece 2: UTF-16

        // RootStorage writes the compound file container that .doc files use, with the two streams
        // named as the reader looks them up.
        using var root = RootStorage.Create(path);
        using (var s = root.CreateStream("WordDocument")) s.Write(word);
        using (var s = root.CreateStream("1Table")) s.Write(table);
    }

    private static string ReadOutput(string path, string format)
    {
        // PDF text is taken per page in content order and DOCX per paragraph. HTML is taken only
        // from <p> elements with entities decoded; the pattern does not cross newlines, so each
        // paragraph must sit on one line. TXT is read as is.
        switch (format)
        {
            case "PDF":
                using (var pdf = PdfDocument.Open(path))
                    return string.Join("\n", pdf.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)));
            case "DOCX":
                using (var doc = WordprocessingDocument.Open(path, false))
                    return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>().Select(p => p.InnerText));
            case "HTML":
                return string.Join("\n", Regex.Matches(File.ReadAllText(path), "<p>(.*?)</p>").Select(m => WebUtility.HtmlDecode(m.Groups[1].Value)));
            default:
                return File.ReadAllText(path);
        }
    }

    private static string[] Lines(string text) =>
        text.Split('\n', '\r').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
}
