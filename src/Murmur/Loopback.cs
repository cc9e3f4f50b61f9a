using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Murmur;

/// <summary>What the computer plays (the other side of a call), turned into 16 kHz mono 16-bit chunks like the microphone's.</summary>
internal sealed class Loopback : IDisposable
{
    public Action<byte[]> OnChunk;
    WasapiLoopbackCapture capture;
    BufferedWaveProvider input;
    IWaveProvider output;

    /// <summary>False when the computer's sound cannot be captured; the meeting then records the microphone alone.</summary>
    public bool Start()
    {
        try
        {
            capture = new WasapiLoopbackCapture();
            var f = capture.WaveFormat;
            // The shared-mode mix format arrives as "extensible"; its samples are 32-bit floats.
            input = new BufferedWaveProvider(f.Encoding == WaveFormatEncoding.Extensible ? WaveFormat.CreateIeeeFloatWaveFormat(f.SampleRate, f.Channels) : f)
            {
                BufferDuration = TimeSpan.FromSeconds(10),
                DiscardOnBufferOverflow = true,
                ReadFully = false,
            };
            var samples = input.ToSampleProvider();
            if (samples.WaveFormat.Channels == 2) samples = samples.ToMono();
            output = new WdlResamplingSampleProvider(samples, 16000).ToWaveProvider16();
            capture.DataAvailable += OnData;
            capture.StartRecording();
            return true;
        }
        catch (Exception e)
        {
            Log.Write("loopback: " + e.Message);
            Dispose();
            return false;
        }
    }

    void OnData(object sender, WaveInEventArgs e)
    {
        input.AddSamples(e.Buffer, 0, e.BytesRecorded);
        var chunk = new MemoryStream();
        var buf = new byte[16000];
        int n;
        while ((n = output.Read(buf, 0, buf.Length)) > 0) chunk.Write(buf, 0, n);
        if (chunk.Length > 0) OnChunk?.Invoke(chunk.ToArray());
    }

    public void Dispose()
    {
        var c = capture;
        capture = null;
        if (c == null) return;
        try { c.StopRecording(); } catch { }
        c.Dispose();
    }
}
