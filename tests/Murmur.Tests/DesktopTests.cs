/*
 * Tests four desktop pieces against the sandbox's files and tools. The hold-key watcher is fed key
 * lines through a keys file, and the meeting recorder is fed microphone and speaker sounds made
 * with sox. The store's reading of a recording split over part files and mixed with the call track
 * is checked, and so is the workspace window's closing rule. The key test's presses must run in
 * order, since each one starts from the state the last one left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Murmur.Tests
{
    public class DesktopTests
    {
        [Fact]
        public void TheHoldKeyTellsHoldsTapsAndChordsApart()
        {
            var keys = Path.Combine(Sandbox.Desk, "keys");
            var seen = new List<string>();
            using (var k = new KeyWatcher(HoldKey.All[0]))
            {
                k.Started += () => seen.Add("started");
                k.Interrupted += () => seen.Add("chord");
                k.Finished += use => seen.Add("finished " + use);
                k.Tapped += () => seen.Add("tap");
                // The stand-in hands the new key lines to the hook whenever the key state is read.
                List<string> Press(params string[] lines)
                {
                    seen.Clear();
                    File.AppendAllLines(keys, lines.Where(l => l != "wait"));
                    if (lines.Contains("wait")) Thread.Sleep(400);
                    k.CheckStillHeld(600);
                    return seen.ToList();
                }

                // Gets the key held before anything is checked, so the next press starts with it
                // already down; its repeated down then raises no second started.
                Press("down 0xA3");
                Assert.Equal(new[] { "finished True" }, Press("down 0xA3", "wait", "up 0xA3"));
                // The same down and up without the 400 ms wait ends the hold with false and adds a
                // tap, so the wait is what makes a hold count.
                Assert.Equal(new[] { "started", "finished False", "tap" }, Press("down 0xA3", "up 0xA3"));
                // Another key going down while the hold key is held reports a chord; the hold
                // stays open until the next press brings its own up, which ends it with false.
                Assert.Equal(new[] { "started", "chord" }, Press("down 0xA3", "down 0x43", "up 0x43"));
                Assert.Equal(new[] { "finished False" }, Press("wait", "up 0xA3"));
                Assert.Empty(Press("down 0x41", "up 0x41"));

                // A changed key counts at once; a hold whose key reads as up is finished after the time given.
                k.Key = HoldKey.All[1];
                Assert.Equal(new[] { "started" }, Press("down 0xA5", "wait"));
                k.Key = HoldKey.All[2];
                Assert.Empty(Press());
                // 700 ms is past the 600 ms passed to CheckStillHeld, so the next check ends the
                // hold that still reads as up, and reports it with true.
                Thread.Sleep(700);
                Assert.Equal(new[] { "finished True" }, Press());
            }
        }

        [Fact]
        public void AMeetingRecordsBothTracksOnTheMicrophonesClockAndSkipsThePause()
        {
            var mic = Path.Combine(Sandbox.Desk, "mic.wav");
            var speakers = Path.Combine(Sandbox.Desk, "speakers.wav");
            Sandbox.Run("sox", "-n -r 16000 -c 1 -b 16 \"" + mic + "\" synth 6 sine 300 vol 0.3");
            // The call plays for a second, is quiet for 1.5 s, then plays again.
            Sandbox.Run("sox", "-n -r 44100 -c 2 -b 16 \"" + speakers + "\" synth 1 sine 500 vol 0.5 pad 0 1.5 : synth 1 sine 500 vol 0.5");
            try
            {
                var m = new Meeting();
                var rec = new MeetingRecorder(m);
                rec.Start();
                Assert.True(rec.HasCallSound && m.CallSound);
                Thread.Sleep(3000);
                rec.Pause();
                Thread.Sleep(1000);
                // The mark is taken after a second of pause yet must read 2.7 to 3.3 s, because
                // paused time does not count on the recording's clock.
                var at = rec.Mark();
                rec.Resume();
                Thread.Sleep(1000);
                rec.Stop();

                Assert.InRange(at, 2.7, 3.3);
                // The stored bookmark is the mark rounded to one decimal place, so 3.04 would be
                // kept as 3.0.
                Assert.Equal(Math.Round(at, 1), m.Bookmarks.Single());
                // Three seconds before the pause and one after it give about 4 s of audio; the
                // paused second is left out.
                Assert.InRange(MeetingsStore.AudioSeconds(m.Id), 3.6, 4.4);
                var call = File.ReadAllBytes(MeetingsStore.CallFile(m.Id));
                // The second sound starts 2.5 s in on the microphone's clock, where the quiet was padded.
                int loud = Enumerable.Range(40000, call.Length / 2 - 40000).First(i => Math.Abs(BitConverter.ToInt16(call, i * 2)) > 4000);
                // Sample 40000 is 2.5 s into the call track at 16000 samples a second, past the
                // first one-second tone; the first sample louder than 4000 from there must fall at
                // 2.2 to 2.8 s.
                Assert.InRange(loud / 16000.0, 2.2, 2.8);
                Assert.Equal(0, call.Length % 2);
            }
            finally
            {
                File.Delete(mic);
                File.Delete(speakers);
            }
        }

        [Fact]
        public void TheRecordingIsReadAcrossItsPartsAndMixedWithTheCall()
        {
            var id = new Meeting().Id;
            Directory.CreateDirectory(MeetingsStore.Folder(id));
            byte[] Samples(params short[] s) => s.SelectMany(BitConverter.GetBytes).ToArray();
            File.WriteAllBytes(Path.Combine(MeetingsStore.Folder(id), "part-000.pcm"), Samples(30000, 1, 2));
            File.WriteAllBytes(Path.Combine(MeetingsStore.Folder(id), "part-001.pcm"), Samples(3, -30000));
            File.WriteAllBytes(MeetingsStore.CallFile(id), Samples(10000, 10, 20, 30, -10000, 50, 60));

            short[] Read(long offset, int max)
            {
                var b = MeetingsStore.ReadAudio(id, offset, max);
                return Enumerable.Range(0, b.Length / 2).Select(i => BitConverter.ToInt16(b, i * 2)).ToArray();
            }
            // A call longer than the voice still counts, with silence for the missing voice.
            Assert.Equal(new short[] { 32767, 11, 22, 33, -32768, 50, 60 }, Read(0, 100));
            // Each mixed sample is voice plus call, clamped to 16 bits: 30000 + 10000 gives 32767
            // and -30000 - 10000 gives -32768. Offsets and lengths are in bytes, so Read(4, 4) is
            // samples 2 and 3, and Read(6, 4) crosses from the first part file into the second.
            Assert.Equal(new short[] { 22, 33 }, Read(4, 4));
            Assert.Equal(new short[] { 33, -32768 }, Read(6, 4));

            // Peak returns the largest magnitude as an int, so short.MinValue counts as 32768; a
            // lone byte holds no whole sample and gives 0.
            Assert.Equal(32768, Recorder.Peak(Samples(5, short.MinValue, 7)));
            Assert.Equal(0, Recorder.Peak(new byte[1]));
        }

        [Fact]
        public void ClosingTheWorkspaceHidesItUnlessWindowsIsEndingTheSession()
        {
            var closing = typeof(System.Windows.Forms.Form).GetMethod("OnFormClosing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // Passing true lets Activator use a non-public constructor of Workspace, which is
            // loaded by name from the MurmurWindows assembly.
            using (var workspace = (System.Windows.Forms.Form)Activator.CreateInstance(Type.GetType("MurmurWindows.Workspace, MurmurWindows"), true))
            {
                bool Closes(System.Windows.Forms.CloseReason reason)
                {
                    var e = new System.Windows.Forms.FormClosingEventArgs(reason, false);
                    closing.Invoke(workspace, new object[] { e });
                    return !e.Cancel;
                }
                Assert.False(Closes(System.Windows.Forms.CloseReason.UserClosing));
                Assert.True(Closes(System.Windows.Forms.CloseReason.WindowsShutDown));
            }
        }
    }
}
