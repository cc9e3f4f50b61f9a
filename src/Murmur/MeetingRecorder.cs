using System;
using System.IO;

namespace Murmur;

/// <summary>A meeting's two tracks: the microphone (Recorder, written to disk in numbered parts) and what comes through the speakers (Loopback, written to one file kept on the microphone's clock). While paused, neither track is written.</summary>
internal sealed class MeetingRecorder
{
    /// <summary>
    /// A part rolls over once it reaches this size, so a part can run past it by up to one chunk.
    /// </summary>
    const int BytesPerPart = 9_600_000;

    public readonly Meeting Meeting;
    readonly object gate = new();
    readonly Recorder mic = new() { KeepInMemory = false };
    Loopback? call;
    FileStream? part, callFile;
    int partNumber, partBytes;
    long callBytes, micBytes; // a loopback that falls behind the microphone is silence-padded up to it, never shifted
    bool paused;
    DateTime? pausedAt;
    TimeSpan pausedTotal;
    readonly DateTime started = DateTime.UtcNow;

    public MeetingRecorder(Meeting m) => Meeting = m;

    public bool IsPaused { get { lock (gate) return paused; } }
    public bool HasCallSound => call != null;
    /// <summary>Seconds of the meeting that haven't been paused — the clock every bookmark reads against.</summary>
    public double ActiveSeconds
    {
        // While paused, the clock is frozen at pausedAt, so it does not advance until Resume.
        get { lock (gate) return (( pausedAt ?? DateTime.UtcNow) - started - pausedTotal).TotalSeconds; }
    }

    public void Start()
    {
        Directory.CreateDirectory(MeetingsStore.Folder(Meeting.Id));
        // The part must exist before mic callbacks start, because AppendMic drops chunks while
        // part is null.
        OpenPart();
        mic.OnChunk = AppendMic;
        mic.Start();
        // The call file is created before the loopback starts so its first chunks have a target.
        // If the loopback fails to start, the file is removed, and a failed delete is ignored.
        callFile = new FileStream(MeetingsStore.CallFile(Meeting.Id), FileMode.Create, FileAccess.Write, FileShare.Read);
        var lb = new Loopback { OnChunk = AppendCall };
        if (lb.Start()) call = lb;
        else { callFile.Dispose(); callFile = null; try { File.Delete(MeetingsStore.CallFile(Meeting.Id)); } catch { } }
        Meeting.CallSound = call != null;
    }

    public void Pause()
    {
        lock (gate)
        {
            // A second Pause keeps the first pausedAt, so the paused time is not undercounted.
            if (paused) return;
            paused = true;
            pausedAt = DateTime.UtcNow;
        }
    }

    public void Resume()
    {
        lock (gate)
        {
            if (!paused || pausedAt == null) return;
            // A pause from 10:00:00 to 10:05:00 adds 300 s here.
            pausedTotal += DateTime.UtcNow - pausedAt.Value;
            pausedAt = null;
            paused = false;
        }
    }

    /// <summary>A bookmark in the meeting's own clock, not the wall clock: pausing for an hour shouldn't make a bookmark an hour late against the recording it's meant to point at.</summary>
    public double Mark()
    {
        var at = ActiveSeconds;
        // Stored rounded to 0.1 s; the unrounded value is returned.
        lock (gate) Meeting.Bookmarks.Add(Math.Round(at, 1));
        MeetingsStore.Save(Meeting);
        return at;
    }

    /// <summary>Stops both tracks and closes their files.</summary>
    public void Stop()
    {
        // A failing mic stop is logged so the loopback and both files still get closed.
        try { mic.Stop(); } catch (Exception e) { Log.Write("meeting mic stop: " + e.Message); }
        call?.Dispose();
        // Closing under the gate means an in-flight append either finishes first or finds its file
        // null.
        lock (gate)
        {
            part?.Dispose(); part = null;
            callFile?.Dispose(); callFile = null;
        }
    }

    void OpenPart()
    {
        part = new FileStream(Path.Combine(MeetingsStore.Folder(Meeting.Id), $"part-{partNumber:000}.pcm"),
            FileMode.Create, FileAccess.Write, FileShare.Read);
        partBytes = 0;
    }

    void AppendMic(byte[] data)
    {
        lock (gate)
        {
            // Paused chunks are dropped, not buffered, and micBytes stays put, so the call track's
            // alignment skips paused time too.
            if (part == null || paused) return;
            part.Write(data, 0, data.Length);
            part.Flush(); // a recording must survive losing the process
            partBytes += data.Length;
            micBytes += data.Length;
            if (partBytes >= BytesPerPart) { part.Dispose(); partNumber++; OpenPart(); }
        }
    }

    void AppendCall(byte[] data)
    {
        lock (gate)
        {
            if (callFile == null || paused) return;
            // the call track must lie on the microphone's clock: pad up to where this chunk begins by the same count the microphone wrote
            long pad = micBytes - data.Length - callBytes;
            // With micBytes 100,000, a 3,200-byte chunk and callBytes 80,000, the pad is 16,800
            // zero bytes.
            if (pad > 16_000) // small gaps are left alone; only a gap this long is filled with silence
            {
                pad -= pad % 2; // whole samples: a trailing odd byte misaligns every sample that follows it
                var silence = new byte[pad];
                callFile.Write(silence, 0, silence.Length);
                callBytes += pad;
            }
            callFile.Write(data, 0, data.Length);
            callFile.Flush();
            callBytes += data.Length;
        }
    }
}
