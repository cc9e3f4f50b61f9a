// Stand-in support, not the real desktop: the folder named by MURMUR_DESK plays the devices.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace Desktop
{
    /// <summary>The files in the folder that MURMUR_DESK names. Each is optional: a missing one is a device this desktop lacks.</summary>
    internal static class Desk
    {
        public static string File(string name)
        {
            var dir = Environment.GetEnvironmentVariable("MURMUR_DESK");
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, name);
        }

        public static bool Has(string name) => File(name) is string f && System.IO.File.Exists(f);

        public static void Append(string name, string line)
        {
            if (File(name) is string f) lock (typeof(Desk)) System.IO.File.AppendAllText(f, line + "\n");
        }

        /// <summary>Runs a program and returns what it printed, or null when it could not run or failed.</summary>
        public static string Run(string program, string arguments, Func<bool> cancelled = null)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(program, arguments)
                       { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true }))
                {
                    p.ErrorDataReceived += (s, e) => { };
                    p.BeginErrorReadLine();
                    var output = p.StandardOutput.ReadToEndAsync();
                    while (!p.WaitForExit(50))
                        if (cancelled != null && cancelled()) { try { p.Kill(); } catch { } return null; }
                    p.WaitForExit();
                    return p.ExitCode == 0 ? output.Result : null;
                }
            }
            catch { return null; }
        }

        public static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>A capture device that plays a WAV file from MURMUR_DESK in real time, in buffers like a sound card's.</summary>
    public abstract class FileCapture : IWaveIn
    {
        readonly string name;
        readonly bool silenceAfter;
        readonly SynchronizationContext context = SynchronizationContext.Current;
        volatile bool running;

        protected FileCapture(string name, bool silenceAfter)
        {
            this.name = name;
            this.silenceAfter = silenceAfter;
        }

        public virtual WaveFormat WaveFormat { get; set; }
        public int BufferMilliseconds { get; set; } = 100;
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        protected static WaveFormat FormatOf(string name)
        {
            using (var r = new WaveFileReader(Desk.File(name))) return r.WaveFormat;
        }

        public void StartRecording()
        {
            if (!Desk.Has(name)) throw new InvalidOperationException("No sound device: " + name + " is missing.");
            var data = new MemoryStream();
            using (var r = new WaveFileReader(Desk.File(name))) r.CopyTo(data);
            running = true;
            new Thread(() => Play(data.ToArray())) { IsBackground = true, Name = "stand-in " + name }.Start();
        }

        void Play(byte[] data)
        {
            var clock = Stopwatch.StartNew();
            long sent = 0;
            int align = WaveFormat.BlockAlign;
            while (running)
            {
                Thread.Sleep(BufferMilliseconds);
                long due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond);
                due -= due % align;
                int n = (int)(due - sent);
                if (n <= 0) continue;
                var buffer = new byte[n];
                int real = (int)Math.Max(0, Math.Min(n, data.Length - sent));
                if (real > 0) Array.Copy(data, sent, buffer, 0, real);
                sent = due;
                int length = silenceAfter ? n : real;
                // Like WASAPI loopback, a device that plays nothing delivers nothing.
                if (!silenceAfter && Array.TrueForAll(buffer, b => b == 0)) continue;
                if (length > 0 && running) DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, length));
            }
            var stopped = new StoppedEventArgs();
            if (context != null) context.Post(_ => RecordingStopped?.Invoke(this, stopped), null);
            else RecordingStopped?.Invoke(this, stopped);
        }

        public void StopRecording() => running = false;

        public void Dispose() => running = false;
    }
}

namespace NAudio.Wave
{
    /// <summary>Stand-in for NAudio's WaveInEvent: the microphone is MURMUR_DESK/mic.wav (16 kHz mono 16-bit), then silence.</summary>
    public class WaveInEvent : Desktop.FileCapture
    {
        public WaveInEvent() : base("mic.wav", true) => WaveFormat = new WaveFormat(8000, 16, 1);

        public static int DeviceCount => Desktop.Desk.Has("mic.wav") ? 1 : 0;
    }

    /// <summary>Stand-in for NAudio's WasapiLoopbackCapture: what the computer plays is MURMUR_DESK/speakers.wav, in its own format; with no file there is no device to capture.</summary>
    public class WasapiLoopbackCapture : Desktop.FileCapture
    {
        public WasapiLoopbackCapture() : base("speakers.wav", false)
        {
            if (!Desktop.Desk.Has("speakers.wav")) throw new InvalidOperationException("No sound device plays here.");
            WaveFormat = FormatOf("speakers.wav");
        }
    }
}
