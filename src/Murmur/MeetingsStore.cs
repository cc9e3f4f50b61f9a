using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Murmur
{
    /// <summary>
    /// Meetings on disk. One folder per meeting: meeting.json, the recorded parts and the call.
    /// </summary>
    internal static class MeetingsStore
    {
        public static readonly string Dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Murmur", "meetings");

        public static List<Meeting> All { get; private set; } = new List<Meeting>();
        public static event Action Changed;

        public static string Folder(string id) => Path.Combine(Dir, id);
        public static string CallFile(string id) => Path.Combine(Folder(id), "call.pcm");

        /// <summary>Each part of a meeting's sound, in order.</summary>
        public static List<string> AudioParts(string id)
        {
            // Parts play in ordinal order of their names. A missing folder gives an empty list
            // rather than an exception.
            try { return Directory.GetFiles(Folder(id), "part-*.pcm").OrderBy(p => p, StringComparer.Ordinal).ToList(); }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// The divisor is 16,000 samples a second at 2 bytes each, so 32,000 bytes a second; parts
        /// totalling 320,000 bytes give 10 seconds.
        /// </summary>
        public static double AudioSeconds(string id) => AudioParts(id).Sum(p => new FileInfo(p).Length) / (16000.0 * 2);

        /// <summary>A window into the whole recording, read across the parts without joining them into one file.</summary>
        public static byte[] ReadAudio(string id, long offset, int max)
        {
            var buf = new MemoryStream();
            long skip = offset;
            foreach (var p in AudioParts(id))
            {
                long len = new FileInfo(p).Length;
                // Whole parts that end before the offset are skipped, and their length is taken
                // off what is still to skip.
                if (skip >= len) { skip -= len; continue; }
                using (var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    fs.Seek(skip, SeekOrigin.Begin);
                    // Reads no more than the room left under max and no more than what remains of
                    // this part.
                    var b = new byte[Math.Min(max - buf.Length, len - skip)];
                    int n = fs.Read(b, 0, b.Length);
                    buf.Write(b, 0, n);
                }
                // Every part after the first one read is read from its start.
                skip = 0;
                if (buf.Length >= max) break;
            }
            // …and the call, read at the same offset.
            var call = new byte[0];
            string cf = CallFile(id);
            if (File.Exists(cf))
                using (var fs = new FileStream(cf, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    if (offset < fs.Length)
                    {
                        fs.Seek(offset, SeekOrigin.Begin);
                        call = new byte[Math.Min(max, fs.Length - offset)];
                        // Trims the buffer to the bytes actually read.
                        call = call.Take(fs.Read(call, 0, call.Length)).ToArray();
                    }

            // The recorded voice and the call are summed sample by sample, clamped to the 16-bit range.
            byte[] mine = buf.ToArray();
            if (call.Length == 0) return mine;
            // Takes the longer of the two streams; a sample missing from the shorter one counts as
            // silence.
            int samples = Math.Max(mine.Length, call.Length) / 2;
            var mixed = new byte[samples * 2];
            for (int i = 0; i < samples; i++)
            {
                int a = i * 2 + 1 < mine.Length ? BitConverter.ToInt16(mine, i * 2) : 0;
                int b = i * 2 + 1 < call.Length ? BitConverter.ToInt16(call, i * 2) : 0;
                // Clamping keeps loud overlaps from wrapping round: 30000 + 10000 = 40000 becomes
                // 32767.
                short v = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, a + b));
                // Low byte first, matching the little-endian samples read above.
                mixed[i * 2] = (byte)(v & 0xFF);
                mixed[i * 2 + 1] = (byte)((v >> 8) & 0xFF);
            }
            if (mixed.Length % 2 == 1) Array.Resize(ref mixed, mixed.Length - 1);
            return mixed;
        }

        public static void Load()
        {
            var found = new List<Meeting>();
            try
            {
                Directory.CreateDirectory(Dir);
                foreach (var dir in Directory.GetDirectories(Dir))
                {
                    try
                    {
                        var m = Account.Json.Deserialize<Meeting>(File.ReadAllText(Path.Combine(dir, "meeting.json"), Encoding.UTF8));
                        if (m == null) continue;
                        // A meeting caught mid-record by a crash or a power cut is recovered, not lost.
                        if (m.Status == "recording" || m.Status == "transcribing")
                        {
                            m.Status = "stopped";
                            // Duration is recomputed from the parts on disk, and the write stops
                            // the next load from recovering it again. A failed write still lists it.
                            m.Seconds = AudioSeconds(m.Id);
                            try { Write(m); } catch (Exception e) { Log.Write("meeting save: " + e.Message); }
                        }
                        found.Add(m);
                    }
                    catch (Exception e) { Log.Write("meeting unreadable: " + e.Message); }
                }
            }
            catch (Exception e) { Log.Write("meetings folder: " + e.Message); }
            All = found.OrderByDescending(m => m.CreatedAt).ToList();
        }

        static void Write(Meeting m)
        {
            Directory.CreateDirectory(Folder(m.Id));
            string path = Path.Combine(Folder(m.Id), "meeting.json");
            string tmp = path + ".tmp";  // write, then swap it in — a crash mid-write never leaves half a file
            File.WriteAllText(tmp, Account.Json.Serialize(m), new UTF8Encoding(false));
            // File.Replace needs an existing target, so a first save moves the file instead.
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }

        public static Meeting Get(string id) => All.FirstOrDefault(m => m.Id == id);

        public static void Save(Meeting m)
        {
            try { Write(m); } catch (Exception e) { Log.Write("meeting save: " + e.Message); }
            // The list is swapped for a new one, kept newest first, rather than changed in place.
            if (!All.Contains(m)) All = new[] { m }.Concat(All).OrderByDescending(x => x.CreatedAt).ToList();
            Changed?.Invoke();
        }

        public static void DeleteAudio(Meeting m)
        {
            foreach (var p in AudioParts(m.Id)) try { File.Delete(p); } catch { }
            try { File.Delete(CallFile(m.Id)); } catch { }
            // Audio that could not be deleted is still there, so it stays counted.
            m.HasAudio = AudioParts(m.Id).Count > 0 || File.Exists(CallFile(m.Id));
            Save(m);
        }

        public static void Delete(Meeting m)
        {
            try { Directory.Delete(Folder(m.Id), true); } catch (Exception e) { Log.Write("meeting delete: " + e.Message); }
            All = All.Where(x => x.Id != m.Id).ToList();
            Changed?.Invoke();
        }
    }
}
