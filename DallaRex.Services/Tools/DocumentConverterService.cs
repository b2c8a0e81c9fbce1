using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DallaRex.Core.Models;
using DallaRex.Services.Logging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfPageSize = UglyToad.PdfPig.Content.PageSize;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Fonts.TrueType;
using UglyToad.PdfPig.Fonts.TrueType.Parser;
using UglyToad.PdfPig.Writer;

namespace DallaRex.Services.Tools;

/// <summary>Converts a document's text (see <see cref="DocumentTextReader"/>) to PDF, DOCX, TXT or HTML.</summary>
public class DocumentConverterService : IDocumentConverterService
{
    private readonly IAppLogger? _logger;

    public DocumentConverterService(IAppLogger? logger = null)
    {
        _logger = logger;
    }

    public event Action<int, int, string>? ProgressChanged;

    public async Task<ImageConversionItem> ConvertSingleAsync(string path, DocumentConversionOptions options, CancellationToken cancellationToken)
    {
        var item = ConversionOutput.NewItem(path, "Document");
        item.TargetDocFormat = options.TargetFormat;
        await ConversionOutput.RunAsync(item, () => Convert(path, options), cancellationToken,
            ex => _logger?.LogError("DocumentConverter", "ConvertSingle", ex, path));
        ProgressChanged?.Invoke(1, 1, item.OriginalFileName);
        return item;
    }

    private static string Convert(string path, DocumentConversionOptions options)
    {
        string format = options.TargetFormat.ToUpperInvariant();
        if (format is not ("PDF" or "DOCX" or "TXT" or "HTML"))
            throw new NotSupportedException($"Format de document necunoscut: {options.TargetFormat}.");

        string text = DocumentTextReader.Read(path);
        string target = ConversionOutput.UniquePath(path, options.OutputFolder, "." + format.ToLowerInvariant());
        switch (format)
        {
            case "PDF": WritePdf(text, target); break;
            case "DOCX": WriteDocx(text, target); break;
            case "TXT": File.WriteAllText(target, text.Replace("\n", Environment.NewLine)); break;
            default: WriteHtml(text, Path.GetFileNameWithoutExtension(path), target); break;
        }
        return target;
    }

    private static void WriteDocx(string text, string target)
    {
        using var doc = WordprocessingDocument.Create(target, WordprocessingDocumentType.Document);
        doc.AddMainDocumentPart().Document = new Document(new Body(text.Split('\n').Select(line =>
            new Paragraph(new Run(new Text(line) { Space = SpaceProcessingModeValues.Preserve })))));
    }

    private static void WriteHtml(string text, string title, string target)
    {
        var html = new StringBuilder("<!DOCTYPE html>\n<html>\n<head><meta charset=\"utf-8\"><title>")
            .Append(WebUtility.HtmlEncode(title)).Append("</title></head>\n<body>\n");
        foreach (string line in text.Split('\n'))
            html.Append("<p>").Append(WebUtility.HtmlEncode(line)).Append("</p>\n");
        File.WriteAllText(target, html.Append("</body>\n</html>\n").ToString());
    }

    /// <summary>
    /// A4 pages at 11pt, each paragraph word-wrapped to the margins, new pages as needed. The text
    /// is written in the machine's TrueType font (see <see cref="FindTrueTypeFont"/>), which keeps
    /// every letter it holds; Helvetica stays only where no such font is found.
    /// </summary>
    private static void WritePdf(string text, string target)
    {
        const double fontSize = 11, leading = 15, margin = 50;
        var builder = new PdfDocumentBuilder();
        byte[]? fontData = FindTrueTypeFont() is string fontFile ? File.ReadAllBytes(fontFile) : null;
        var font = fontData == null ? builder.AddStandard14Font(Standard14Font.Helvetica) : builder.AddTrueTypeFont(fontData);
        var glyphs = fontData == null ? null : TrueTypeFontParser.Parse(new TrueTypeDataBytes(fontData));
        var page = builder.AddPage(PdfPageSize.A4);
        double right = page.PageSize.Width - margin, y = page.PageSize.Height - margin;

        foreach (string paragraph in text.Split('\n'))
        {
            string rest = glyphs == null ? ToStandardFontText(paragraph) : ToTrueTypeText(paragraph, glyphs);
            do
            {
                // One letter per character: take those ending inside the margin, then break at the last space.
                int fit = page.MeasureText(rest, fontSize, new PdfPoint(margin, y), font).TakeWhile(l => l.EndBaseLine.X <= right).Count();
                string line = rest;
                if (fit < rest.Length)
                {
                    int space = rest.LastIndexOf(' ', fit);
                    line = rest.Substring(0, space > 0 ? space : Math.Max(fit, 1));
                }
                rest = rest.Substring(line.Length).TrimStart();

                if (y < margin)
                {
                    page = builder.AddPage(PdfPageSize.A4);
                    y = page.PageSize.Height - margin;
                }
                if (line.Length > 0) page.AddText(line, fontSize, new PdfPoint(margin, y), font);
                y -= leading;
            } while (rest.Length > 0);
        }
        File.WriteAllBytes(target, builder.Build());
    }

    /// <summary>Arial from the Windows fonts folder, elsewhere DejaVu Sans (Debian's fonts-dejavu-core); null when missing.</summary>
    private static string? FindTrueTypeFont()
    {
        string file = OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "arial.ttf")
            : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        return File.Exists(file) ? file : null;
    }

    /// <summary>
    /// Keeps each character the font can draw, since PdfPig refuses text with any other: a tab
    /// becomes four spaces, other whitespace a space and anything else '?'.
    /// </summary>
    private static string ToTrueTypeText(string line, TrueTypeFont font) =>
        string.Concat(line.Replace("\t", "    ").Select(c => font.TryGetBoundingBox(c, out _) ? c : char.IsWhiteSpace(c) ? ' ' : '?'));

    /// <summary>
    /// PdfPig's standard 14 fonts only encode printable ASCII: accented letters lose their marks
    /// (ș -> s, ă -> a), other whitespace becomes a space and anything else becomes '?'.
    /// </summary>
    private static string ToStandardFontText(string line)
    {
        var result = new StringBuilder(line.Length);
        foreach (char c in line.Replace("\t", "    ").Normalize(NormalizationForm.FormD))
        {
            if (c >= ' ' && c <= '~') result.Append(c);
            else if (char.IsWhiteSpace(c)) result.Append(' ');
            else if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) result.Append('?');
        }
        return result.ToString();
    }
}
