using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Murmur;

/// <summary>A handover note: greeting, intro, headed sections of items, closing and sign-off, rendered as plain text and a minimal HTML alternative and written out as an unsent .eml draft for the default mail client to open.</summary>
internal class Handover
{
    public string Subject = "", Greeting = "", Intro = "", Closing = "", Signoff = "";
    public List<(string Heading, List<string> Items)> Sections = new();

    public string PlainText
    {
        get
        {
            // Each section is its heading line, its items prefixed "- ", then a blank line, so
            // Closing always follows a blank line.
            var s = new StringBuilder(Greeting + "\n\n" + Intro + "\n\n");
            foreach (var (h, items) in Sections) s.Append(h + "\n" + string.Join("\n", items.Select(i => "- " + i)) + "\n\n");
            return s + Closing + "\n\n" + Signoff;
        }
    }

    /// <summary>
    /// Null becomes empty. The ampersand is replaced first so the entities added after it are not
    /// escaped again.
    /// </summary>
    static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    public string Html
    {
        get
        {
            static string Item(string s)
            {
                // A colon at positions 1 to 24 marks a short label, which is bolded. "Owner: ops
                // team" gives <b>Owner:</b> ops team. A leading colon, or one further in, leaves
                // the item plain.
                int i = s.IndexOf(':');
                return i > 0 && i <= 24
                    ? "<li><b>" + Esc(s.Substring(0, i)) + ":</b>" + Esc(s.Substring(i + 1)) + "</li>"
                    : "<li>" + Esc(s) + "</li>";
            }
            var s = new StringBuilder("<p>" + Esc(Greeting) + "</p><p>" + Esc(Intro) + "</p>");
            foreach (var (h, items) in Sections)
                s.Append("<p style=\"margin:18px 0 6px 0\"><b>" + Esc(h) + "</b></p><ul style=\"margin-top:0;padding-left:20px\">"
                         + string.Concat(items.Select(Item)) + "</ul>");
            // Escaping runs before the line breaks are inserted, so the <br> tags are not escaped
            // themselves.
            s.Append("<p>" + Esc(Closing) + "</p><p>" + Esc(Signoff).Replace("\n", "<br>") + "</p>");
            return "<html><body style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;line-height:1.5;color:#1d1d1f\">" + s + "</body></html>";
        }
    }

    /// <summary>Writes a .eml with a multipart/alternative body and the X-Unsent header, so opening it shows a compose window. Returns the file's path.</summary>
    public string WriteEml()
    {
        // Line breaks keep the base64 body in lines of 76 characters.
        static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s), Base64FormattingOptions.InsertLineBreaks);
        // Base64 never contains "-", so a "--" boundary cannot occur inside either encoded body.
        var b = "murmur-" + Guid.NewGuid().ToString("N");
        var msg =
              $"X-Unsent: 1\r\nSubject: =?UTF-8?B?{Convert.ToBase64String(Encoding.UTF8.GetBytes(Subject))}?=\r\n"
            + $"MIME-Version: 1.0\r\nContent-Type: multipart/alternative; boundary=\"{b}\"\r\n\r\n"
            + $"--{b}\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n{B64(PlainText)}\r\n"
            + $"--{b}\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n{B64(Html)}\r\n--{b}--\r\n";
        var dir = Path.Combine(Path.GetTempPath(), "murmur-mail");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "Handover " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".eml");
        // Written without a BOM, so the file starts directly with the X-Unsent header.
        File.WriteAllText(path, msg, new UTF8Encoding(false));
        return path;
    }
}
