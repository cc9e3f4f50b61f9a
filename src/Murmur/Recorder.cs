using System;
using System.IO;
using NAudio.Wave;

namespace Murmur;

/// <summary>The default microphone as 16 kHz mono 16-bit PCM: kept in memory for a dictation, or handed on chunk by chunk for a meeting.</summary>
internal sealed class Recorder : IDisposable
{
    public bool KeepInMemory = true;
    public Action<byte[]> OnChunk;
    readonly MemoryStream kept = new();
    WaveInEvent wave;

    public static bool HasMicrophone
    {
        get
        {
            try { return WaveInEvent.DeviceCount > 0; }
            catch { return false; }
        }
    }

    public void Start()
    {
        if (!HasMicrophone) throw new FriendlyException("Murmur can't find a microphone. Plug one in, then try again.");
        var w = new WaveInEvent { WaveFormat = new WaveFormat(16000, 16, 1), BufferMilliseconds = 100 };
        w.DataAvailable += (s, e) =>
        {
            var chunk = new byte[e.BytesRecorded];
            Buffer.BlockCopy(e.Buffer, 0, chunk, 0, e.BytesRecorded);
            if (KeepInMemory) lock (kept) kept.Write(chunk, 0, chunk.Length);
            OnChunk?.Invoke(chunk);
        };
        // The device is let go once its thread has really stopped, not while it may still be filling a buffer.
        w.RecordingStopped += (s, e) => w.Dispose();
        wave = w;
        w.StartRecording();
    }

    /// <summary>Stops recording and returns what was kept.</summary>
    public byte[] Stop()
    {
        var w = wave;
        wave = null;
        w?.StopRecording();
        lock (kept) return kept.ToArray();
    }

    public void Dispose() => Stop();

    /// <summary>The loudest sample's size, 0 to 32768.</summary>
    public static int Peak(byte[] pcm)
    {
        int peak = 0;
        for (int i = 0; i + 1 < pcm.Length; i += 2) peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, i)));
        return peak;
    }
}
