using System;
using System.Runtime.InteropServices;

namespace Murmur;

/// <summary>
/// Watches the hold key through a low-level keyboard hook. Started: the key went down. Interrupted:
/// another key went down while it was held, so it is a chord such as Ctrl+C. Finished: the key came
/// up, with use false after a chord or a tap. Tapped: a short press alone, raised after Finished.
/// </summary>
internal sealed class KeyWatcher : IDisposable
{
    const int KeyboardLowLevel = 13;
    const int KeyDown = 0x100, KeyUp = 0x101, SysKeyDown = 0x104, SysKeyUp = 0x105;
    /// <summary>A press alone that is shorter than this is a tap, not a dictation.</summary>
    const int TapMs = 300;

    delegate IntPtr HookProc(int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll", SetLastError = true)]
    static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(IntPtr hook);

    [DllImport("user32.dll")]
    static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);

    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int key);

    // Kept in a field: the hook calls it for as long as it is set, and the collector must not take it.
    readonly HookProc proc;
    IntPtr hook;
    bool held, chord;
    DateTime downAt;
    DateTime? upSince;

    public HoldKey Key;
    public event Action Started, Interrupted, Tapped;
    public event Action<bool> Finished;

    public KeyWatcher(HoldKey key)
    {
        Key = key;
        proc = OnKey;
        hook = SetWindowsHookEx(KeyboardLowLevel, proc, Marshal.GetHINSTANCE(typeof(KeyWatcher).Module), 0);
        if (hook == IntPtr.Zero) Log.Write("keyboard hook failed: " + Marshal.GetLastWin32Error());
    }

    IntPtr OnKey(int code, IntPtr message, IntPtr data)
    {
        if (code >= 0)
        {
            int vk = Marshal.ReadInt32(data);
            int m = message.ToInt32();
            bool down = m == KeyDown || m == SysKeyDown;
            if (vk == Key.Vk)
            {
                if (down) Down();
                else if (m == KeyUp || m == SysKeyUp) Up();
            }
            else if (down && held && !chord)
            {
                chord = true;
                Interrupted?.Invoke();
            }
        }
        return CallNextHookEx(hook, code, message, data);
    }

    void Down()
    {
        // A held key repeats its key-down; only the first counts.
        if (held) return;
        held = true;
        chord = false;
        upSince = null;
        downAt = DateTime.UtcNow;
        Started?.Invoke();
    }

    void Up()
    {
        if (!held) return;
        held = false;
        bool tap = !chord && (DateTime.UtcNow - downAt).TotalMilliseconds < TapMs;
        Finished?.Invoke(!chord && !tap);
        if (tap) Tapped?.Invoke();
    }

    /// <summary>In case the hook never sees the key come up: a hold whose key has read as up for longer than ms is finished.</summary>
    public void CheckStillHeld(int ms)
    {
        // Read on every call, held or not, so the key's state is always fresh.
        bool down = (GetAsyncKeyState(Key.Vk) & 0x8000) != 0;
        if (!held || down) { upSince = null; return; }
        upSince ??= DateTime.UtcNow;
        if ((DateTime.UtcNow - upSince.Value).TotalMilliseconds > ms) Up();
    }

    public void Dispose()
    {
        if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook);
        hook = IntPtr.Zero;
    }
}
