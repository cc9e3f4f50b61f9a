using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Murmur;

/// <summary>What the menu sets and what the account keeps, saved at once in %LOCALAPPDATA%\Murmur\settings.json. Start with Windows lives in the current user's Run key instead.</summary>
internal static class Settings
{
    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Murmur", "settings.json");
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    static readonly Dictionary<string, object> values = Load();

    static Dictionary<string, object> Load()
    {
        try { return Account.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(FilePath, Encoding.UTF8)) ?? new(); }
        catch { return new(); }
    }

    static string Get(string key, string fallback) => values.TryGetValue(key, out var v) && v is string s ? s : fallback;
    static bool Get(string key, bool fallback) => values.TryGetValue(key, out var v) && v is bool b ? b : fallback;

    static void Set(string key, object value)
    {
        values[key] = value;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Account.Json.Serialize(values), new UTF8Encoding(false));
        }
        catch (Exception e) { Log.Write("settings: " + e.Message); }
    }

    public static string Name { get => Get("name", ""); set => Set("name", value); }
    public static string Server { get => Get("server", "https://voicetool.example"); set => Set("server", value); }
    public static string Token { get => Get("token", ""); set => Set("token", value); }
    public static string Email { get => Get("email", ""); set => Set("email", value); }
    public static bool AiTidy { get => Get("aiTidy", true); set => Set("aiTidy", value); }
    public static bool TapToRead { get => Get("tapToRead", true); set => Set("tapToRead", value); }
    /// <summary>A language code, or "" for as written.</summary>
    public static string ReadInto { get => Get("readInto", ""); set => Set("readInto", value); }
    /// <summary>A language code, or "" for the language spoken.</summary>
    public static string TypeIn { get => Get("typeIn", ""); set => Set("typeIn", value); }

    /// <summary>Kept by its Id; an unknown Id is the default key.</summary>
    public static HoldKey HoldKey
    {
        get => HoldKey.All.FirstOrDefault(k => k.Id == Get("holdKey", "")) ?? HoldKey.All[0];
        set => Set("holdKey", value.Id);
    }

    public static bool StartWithWindows
    {
        get
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey))
                return key?.GetValue("Murmur") != null;
        }
        set
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (value) key.SetValue("Murmur", "\"" + Application.ExecutablePath + "\"");
                else key.DeleteValue("Murmur", false);
            }
        }
    }
}
