using System.Windows.Forms;
using MurmurWindows;

namespace Murmur;

/// <summary>Types text into the focused field of the program in front, by the clipboard and Ctrl+V.</summary>
internal static class Paster
{
    public static void Paste(string text)
    {
        // Retries, because another program may hold the clipboard for a moment.
        Clipboard.SetDataObject(text, true, 10, 50);
        if (!Native.Paste()) Log.Write("paste: SendInput was blocked");
    }
}
