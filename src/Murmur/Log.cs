using System;
using System.IO;

namespace Murmur;

/// <summary>Timed lines in %LOCALAPPDATA%\Murmur\murmur.log. Logging never throws: a log that cannot be written is not worth losing the tray over.</summary>
internal static class Log
{
    static readonly object gate = new();
    static readonly string Path = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Murmur", "murmur.log");

    public static void Write(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
        }
        catch { }
    }
}
