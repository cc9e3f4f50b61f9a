using System;
using System.Runtime.InteropServices;

namespace MurmurWindows
{
    /// <summary>
    /// The user32 calls of the workspace: the window in front, the hotkey, the clipboard's
    /// sequence number, and keys typed into the program in front by SendInput. The tray program
    /// links this file too, for its own copy and paste.
    /// </summary>
    internal static class Native
    {
        private const uint InputKeyboard = 1, KeyUp = 0x0002;
        private const ushort Control = 0x11, Windows = 0x5B;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr window, int id);

        [DllImport("user32.dll")]
        public static extern uint GetClipboardSequenceNumber();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint SendInput(uint count, Input[] inputs, int size);

        /// <summary>Ctrl+V in the program in front; true when every input went in.</summary>
        public static bool Paste() => Chord(Control, 0x56);

        /// <summary>Win+H opens Windows voice typing in the focused field.</summary>
        public static bool VoiceTyping() => Chord(Windows, 0x48);

        /// <summary>Presses the keys in order and lets them go in reverse, in one SendInput so nothing typed by the user lands between them.</summary>
        public static bool Chord(params ushort[] keys)
        {
            var inputs = new Input[keys.Length * 2];
            for (int i = 0; i < keys.Length; i++)
            {
                inputs[i] = new Input { Type = InputKeyboard, Union = { Key = { Vk = keys[i] } } };
                inputs[inputs.Length - 1 - i] = new Input { Type = InputKeyboard, Union = { Key = { Vk = keys[i], Flags = KeyUp } } };
            }
            return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf(typeof(Input))) == inputs.Length;
        }

        // INPUT holds a union whose largest member is MOUSEINPUT; SendInput refuses any other size.
        [StructLayout(LayoutKind.Sequential)]
        private struct Input { public uint Type; public InputUnion Union; }

        [StructLayout(LayoutKind.Explicit)]
        private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MouseInput { public int X, Y; public uint Data, Flags, Time; public IntPtr Extra; }

        [StructLayout(LayoutKind.Sequential)]
        private struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public IntPtr Extra; }
    }
}
