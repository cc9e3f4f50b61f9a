using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using MurmurWindows;

namespace Murmur;

/// <summary>The text selected in the program in front, copied with Ctrl+C.</summary>
internal static class Selection
{
    /// <summary>The selection, or null when nothing was copied. Whatever text was on the clipboard is put back.</summary>
    public static async Task<string> Grab(Func<bool> stillWanted)
    {
        string before = null;
        try { if (Clipboard.ContainsText()) before = Clipboard.GetText(); } catch { }
        uint sequence = Native.GetClipboardSequenceNumber();
        Native.Chord(0x11, 0x43);
        string text = null;
        // The other program copies in its own time: up to a second.
        for (int i = 0; i < 20 && stillWanted(); i++)
        {
            await Task.Delay(50);
            if (Native.GetClipboardSequenceNumber() == sequence) continue;
            try { if (Clipboard.ContainsText()) text = Clipboard.GetText(); } catch { }
            break;
        }
        if (Native.GetClipboardSequenceNumber() != sequence)
            try { if (before != null) Clipboard.SetText(before); else Clipboard.Clear(); } catch { }
        return string.IsNullOrEmpty(text) ? null : text;
    }
}
