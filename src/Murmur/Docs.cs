using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace Murmur;

/// <summary>Notes leaving Murmur: on the clipboard with their formatting, or as a Word document.</summary>
internal static class Docs
{
    /// <summary>The clipboard's HTML format (its header gives the byte offsets of the HTML and the fragment), with plain text beside it.</summary>
    public static void CopyHtml(string html, string plain)
    {
        var body = html;
        int b = body.IndexOf("<body", StringComparison.OrdinalIgnoreCase), e = body.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        if (b >= 0 && e > b)
        {
            int open = body.IndexOf('>', b) + 1;
            body = body.Substring(open, e - open);
        }
        var page = "<html><body><!--StartFragment-->" + body + "<!--EndFragment--></body></html>";
        const string header = "Version:0.9\r\nStartHTML:{0:0000000000}\r\nEndHTML:{1:0000000000}\r\nStartFragment:{2:0000000000}\r\nEndFragment:{3:0000000000}\r\n";
        int headerLength = string.Format(header, 0, 0, 0, 0).Length;
        int Bytes(string s) => Encoding.UTF8.GetByteCount(s);
        int start = headerLength + Bytes(page.Substring(0, page.IndexOf("<!--StartFragment-->") + 20));
        int end = headerLength + Bytes(page.Substring(0, page.IndexOf("<!--EndFragment-->")));
        var data = new DataObject();
        data.SetData(DataFormats.Html, string.Format(header, headerLength, headerLength + Bytes(page), start, end) + page);
        data.SetData(DataFormats.UnicodeText, plain.Replace("\n", Environment.NewLine));
        Clipboard.SetDataObject(data, true, 10, 50);
    }

    /// <summary>A .docx with the meeting's title, date and notes: the smallest package Word opens.</summary>
    public static void SaveWord(Meeting m, string path)
    {
        string P(string text, bool bold = false, int halfPoints = 0) =>
            "<w:p><w:r>" + (bold || halfPoints > 0 ? "<w:rPr>" + (bold ? "<w:b/>" : "") + (halfPoints > 0 ? "<w:sz w:val=\"" + halfPoints + "\"/>" : "") + "</w:rPr>" : "")
            + "<w:t xml:space=\"preserve\">" + SecurityElement.Escape(text) + "</w:t></w:r></w:p>";
        var doc = new StringBuilder(P(m.DisplayTitle, true, 36) + P(m.CreatedAt.ToString("dddd d MMMM yyyy, HH:mm", CultureInfo.GetCultureInfo("en-GB"))));
        foreach (var (heading, lines) in m.Sections(true))
            doc.Append(P(heading, true, 26)).Append(string.Concat(lines.Select(l => P(l.StartsWith("- ") ? "• " + l.Substring(2) : l))));

        using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
        {
            void Put(string name, string xml)
            {
                using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                    w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
            }
            Put("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Put("_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Put("word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + doc + "</w:body></w:document>");
        }
    }
}
