using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using OpenMcdf;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace DallaRex.Services.Tools;

/// <summary>Reads the plain text of every document kind the conversion queue accepts, lines separated by '\n'.</summary>
internal static class DocumentTextReader
{
    private static readonly Encoding Win1252 = CodePagesEncodingProvider.Instance.GetEncoding(1252)!;

    // RTF groups without "\*" whose content is not document text.
    private static readonly HashSet<string> RtfSkippedGroups = new()
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "nonshppict", "object",
        "header", "headerl", "headerr", "headerf", "footer", "footerl", "footerr", "footerf"
    };

    public static string Read(string path)
    {
        string text = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".pdf" => ReadPdf(path),
            ".docx" => ReadDocx(path),
            ".doc" => ReadDoc(path),
            ".rtf" => ReadRtf(File.ReadAllText(path, Win1252)),
            ".html" or ".htm" => ReadHtml(File.ReadAllText(path)),
            _ => File.ReadAllText(path) // .txt, .md, .markdown, .csv
        };
        return text.Replace("\r\n", "\n").Replace('\r', '\n');
    }

    private static string ReadPdf(string path)
    {
        using var pdf = PdfDocument.Open(path);
        return string.Join("\n", pdf.GetPages().Select(p => ContentOrderTextExtractor.GetText(p)));
    }

    private static string ReadDocx(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart?.Document?.Body ?? throw new InvalidDataException("Documentul DOCX nu are conținut.");
        // The text of each paragraph as InnerText gives it, with its tabs kept and its breaks as new lines.
        return string.Join("\n", body.Descendants<Paragraph>().Select(p => string.Concat(p.Descendants().Select(e => e switch
        {
            TabChar => "\t",
            Break or CarriageReturn => "\n",
            OpenXmlLeafTextElement leaf => leaf.Text,
            _ => ""
        }))));
    }

    /// <summary>
    /// Word 97-2003: the FIB at the start of the "WordDocument" stream locates the piece table (CLX)
    /// in the 0Table/1Table stream; each piece holds either 8-bit (Windows-1252) or UTF-16 text.
    /// Only the main text (the first ccpText characters) is read.
    /// </summary>
    private static string ReadDoc(string path)
    {
        using var root = RootStorage.OpenRead(path);
        byte[] word = ReadAll(root.OpenStream("WordDocument"));
        if (BitConverter.ToUInt16(word, 0) != 0xA5EC) throw new InvalidDataException("Fișierul .doc nu este un document Word 97-2003.");
        ushort flags = BitConverter.ToUInt16(word, 0x0A);
        if ((flags & 0x0100) != 0) throw new InvalidDataException("Documentul .doc este criptat.");
        byte[] table = ReadAll(root.OpenStream((flags & 0x0200) != 0 ? "1Table" : "0Table"));

        int rgLw = 0x22 + BitConverter.ToUInt16(word, 0x20) * 2 + 2;            // after csw + FibRgW
        int ccpText = BitConverter.ToInt32(word, rgLw + 12);
        int rgFcLcb = rgLw + BitConverter.ToUInt16(word, rgLw - 2) * 4 + 2;     // after cslw + FibRgLw
        int pos = BitConverter.ToInt32(word, rgFcLcb + 33 * 8);                 // fcClx

        while (table[pos] == 0x01) pos += 3 + BitConverter.ToInt16(table, pos + 1); // skip Prc entries
        if (table[pos] != 0x02) throw new InvalidDataException("Tabelul de piese al documentului .doc lipsește.");
        int pieces = (BitConverter.ToInt32(table, pos + 1) - 4) / 12;
        int plc = pos + 5;

        var raw = new StringBuilder();
        for (int i = 0; i < pieces && raw.Length < ccpText; i++)
        {
            int cpStart = BitConverter.ToInt32(table, plc + i * 4);
            int count = Math.Min(BitConverter.ToInt32(table, plc + (i + 1) * 4), ccpText) - cpStart;
            uint fc = BitConverter.ToUInt32(table, plc + (pieces + 1) * 4 + i * 8 + 2);
            if (count <= 0) continue;
            raw.Append((fc & 0x40000000) != 0
                ? Win1252.GetString(word, (int)(fc & 0x3FFFFFFF) / 2, count)
                : Encoding.Unicode.GetString(word, (int)fc, count * 2));
        }

        // Paragraph/cell/line/page marks become new lines; field instructions (0x13..0x14) and other
        // control characters are dropped, field results are kept.
        var text = new StringBuilder();
        var fields = new Stack<bool>(); // true while inside a field's instruction
        foreach (char c in raw.ToString())
        {
            if (c == '\x13') fields.Push(true);
            else if (c == '\x14') { if (fields.Count > 0) { fields.Pop(); fields.Push(false); } }
            else if (c == '\x15') { if (fields.Count > 0) fields.Pop(); }
            else if (fields.Contains(true)) continue;
            else if (c is '\r' or '\x07' or '\x0B' or '\x0C') text.Append('\n');
            else if (c == '\t' || c >= ' ') text.Append(c);
        }
        return text.ToString();
    }

    private static byte[] ReadAll(Stream stream)
    {
        using (stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Plain text of an RTF document: control words dropped, \par/\line as new lines, \uN decoded
    /// and \'hh decoded in the \ansicpgN code page (Windows-1252 when the file names none).
    /// </summary>
    private static string ReadRtf(string rtf)
    {
        var text = new StringBuilder();
        Encoding ansi = Win1252;
        var outer = new Stack<bool>();
        bool skip = false;
        int uc = 1, fallbackToSkip = 0;

        void Emit(char c)
        {
            if (skip) return;
            if (fallbackToSkip > 0) { fallbackToSkip--; return; }
            text.Append(c);
        }

        for (int i = 0; i < rtf.Length;)
        {
            char c = rtf[i];
            if (c == '{') { outer.Push(skip); i++; }
            else if (c == '}') { skip = outer.Count > 0 && outer.Pop(); fallbackToSkip = 0; i++; }
            else if (c is '\r' or '\n') i++;
            else if (c != '\\') { Emit(c); i++; }
            else if (i + 1 >= rtf.Length) break;
            else if (rtf[i + 1] == '\'' && i + 3 < rtf.Length)
            {
                Emit(ansi.GetString(new[] { Convert.ToByte(rtf.Substring(i + 2, 2), 16) })[0]);
                i += 4;
            }
            else if (!char.IsLetter(rtf[i + 1]))
            {
                char symbol = rtf[i + 1];
                if (symbol == '*') skip = true;
                else if (symbol is '\\' or '{' or '}') Emit(symbol);
                else if (symbol == '~') Emit(' ');
                i += 2;
            }
            else
            {
                int j = i + 1;
                while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
                string word = rtf.Substring(i + 1, j - i - 1);
                int numStart = j;
                if (j < rtf.Length && rtf[j] == '-') j++;
                while (j < rtf.Length && char.IsDigit(rtf[j])) j++;
                int? param = j > numStart ? int.Parse(rtf.Substring(numStart, j - numStart)) : null;
                if (j < rtf.Length && rtf[j] == ' ') j++;
                i = j;

                switch (word)
                {
                    case "par" or "line" or "row": Emit('\n'); break;
                    case "tab" or "cell": Emit('\t'); break;
                    case "uc": uc = param ?? 1; break;
                    case "ansicpg" when param.HasValue:
                        ansi = CodePagesEncodingProvider.Instance.GetEncoding(param.Value) ?? Win1252;
                        break;
                    case "u" when param.HasValue:
                        Emit((char)(param.Value < 0 ? param.Value + 65536 : param.Value));
                        fallbackToSkip = uc; // the ANSI fallback that follows \uN
                        break;
                    default:
                        if (RtfSkippedGroups.Contains(word)) skip = true;
                        break;
                }
            }
        }
        return text.ToString();
    }

    /// <summary>Text of an HTML page: scripts, styles and tags removed, block ends as new lines, entities decoded.</summary>
    private static string ReadHtml(string html)
    {
        html = Regex.Replace(html, @"<!--.*?-->|<(script|style|head)\b.*?</\1\s*>", " ", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        html = Regex.Replace(html, @"\s+", " ");
        html = Regex.Replace(html, @"<br\s*/?>|</(p|div|h[1-6]|li|tr|pre|blockquote|table|ul|ol)\s*>", "\n", RegexOptions.IgnoreCase);
        html = WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty));
        return string.Join("\n", html.Split('\n').Select(l => l.Trim()));
    }
}
