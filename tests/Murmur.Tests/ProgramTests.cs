/*
 * Runs the built programs under mono as separate processes and drives them only through files:
 * JSON lines appended to page.in, key events appended to keys, and a prepared mic.wav or
 * selection.txt. Results are read back from page.out, field.txt, the clipboard through xsel,
 * murmur.log, the spoken folder and settings.json. Each wait polls through Sandbox.Until with a
 * time limit. Every test kills its process in finally, so a failed assertion leaves no program
 * running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Murmur.Tests
{
    /// <summary>Each program started as a user starts it, on the stand-ins, with a desk and a data folder of its own.</summary>
    public class ProgramTests
    {
        /// <summary>
        /// Quotes the executable path so a base directory containing spaces stays one mono
        /// argument. UseShellExecute must be false for EnvironmentVariables to reach the child.
        /// XDG_DATA_HOME points inside the desk, so the child's settings and log land in
        /// desk/data/Murmur rather than in the test process's own data folder.
        /// </summary>
        static Process Start(string exe, string desk)
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\"") { UseShellExecute = false };
            info.EnvironmentVariables["MURMUR_DESK"] = desk;
            info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(desk, "data");
            return Process.Start(info);
        }

        /// <summary>
        /// Each call makes a new GUID-named folder, so tests never share page, key or field files.
        /// data/Murmur is created up front so a test can write settings.json before the program
        /// starts.
        /// </summary>
        static string Desk()
        {
            var desk = Path.Combine(Sandbox.Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(desk, "data", "Murmur"));
            return desk;
        }

        /// <summary>
        /// A file not yet written reads as empty, so polling conditions can call Contains or Length
        /// without a separate existence check.
        /// </summary>
        static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

        [Fact]
        public void TheWorkspaceDictatesInThePage()
        {
            var desk = Desk();
            Sandbox.Speak("We agreed to send the price list on Monday.", Path.Combine(desk, "mic.wav"));
            var pageIn = Path.Combine(desk, "page.in");
            var pageOut = Path.Combine(desk, "page.out");
            using (var workspace = Start("MurmurWindows.exe", desk))
                try
                {
                    // The status request is waited on for up to 60 seconds, which covers start-up
                    // before dictation is requested with a shorter limit.
                    File.AppendAllText(pageIn, "{\"action\":\"status\"}\n");
                    Assert.True(Sandbox.Until(() => Read(pageOut).Contains("\"murmur-native-status\""), 60));
                    File.AppendAllText(pageIn, "{\"action\":\"startInApp\",\"language\":\"en-US\"}\n");
                    // Waits for a final result from the spoken sentence in mic.wav, then stops
                    // dictation and waits for the end event.
                    Assert.True(Sandbox.Until(() => Read(pageOut).Contains("\"isFinal\":true"), 30));
                    File.AppendAllText(pageIn, "{\"action\":\"stopInApp\"}\n");
                    Assert.True(Sandbox.Until(() => Read(pageOut).Contains("{\"type\":\"end\"}"), 30));

                    // Keeping only speech events makes order checkable: the first must be start,
                    // the last end, and at least one interim result (isFinal false) must appear.
                    var events = File.ReadAllLines(pageOut).Where(l => l.Contains("murmur-native-speech")).ToList();
                    Assert.Contains("{\"type\":\"start\"}", events.First());
                    Assert.Contains(events, e => e.Contains("\"isFinal\":false"));
                    Assert.Contains("{\"type\":\"end\"}", events.Last());
                }
                finally { workspace.Kill(); }
        }

        [Fact]
        public void TheWorkspaceTypesIntoAnotherProgramAndOpensVoiceTyping()
        {
            var desk = Desk();
            Sandbox.Speak("We agreed to send the price list on Monday.", Path.Combine(desk, "mic.wav"));
            var field = Path.Combine(desk, "field.txt");
            File.WriteAllText(field, "");
            var pageIn = Path.Combine(desk, "page.in");
            var pageOut = Path.Combine(desk, "page.out");
            // Puts "kept" on the clipboard before the program starts; the check after typing
            // expects the same value back, so the clipboard must be left as it was found.
            Sandbox.Run("sh", "-c \"printf kept | xsel -b -i\"");
            using (var workspace = Start("MurmurWindows.exe", desk))
                try
                {
                    // Both lines go in one append. The configure line sets clean mode and a
                    // dictionary that maps "agreed" to "settled", which the typed text is checked
                    // against below.
                    File.AppendAllText(pageIn, "{\"action\":\"requestAccessibility\"}\n"
                        + "{\"action\":\"configure\",\"language\":\"en-US\",\"mode\":\"clean\",\"dictionary\":[{\"from\":\"agreed\",\"to\":\"settled\"}]}\n");
                    // Insertion has to be reported as enabled before any hotkey line is sent.
                    Assert.True(Sandbox.Until(() => Read(pageOut).Contains("\"insertionEnabled\":true"), 60));
                    // The same hotkey line is sent twice, five seconds apart, with the spoken
                    // sentence in mic.wav between them.
                    File.AppendAllText(pageIn, "hotkey 3101\n");
                    System.Threading.Thread.Sleep(5000);
                    File.AppendAllText(pageIn, "hotkey 3101\n");
                    Assert.True(Sandbox.Until(() => Read(field).Length > 0, 30));

                    // Formatted by the page's murmurFormat: the dictionary, a capital and a full stop.
                    var typed = Read(field);
                    Assert.StartsWith("We settled ", typed);
                    Assert.EndsWith(".", typed);
                    // The text in the captured event must match the field's contents exactly, so
                    // the page and the other program receive the same words.
                    Assert.Contains("\"murmur-native-captured\",\"detail\":{\"text\":\"" + typed + "\"", Read(pageOut));
                    Assert.True(Sandbox.Until(() => Sandbox.Run("xsel", "-b -o") == "kept", 10));

                    File.AppendAllText(pageIn, "{\"action\":\"windowsVoiceTyping\"}\n");
                    // input.log records the keys the workspace sends; the test waits for that key
                    // combination after asking for voice typing.
                    Assert.True(Sandbox.Until(() => Read(Path.Combine(desk, "input.log")).Contains("0x5B+0x48"), 30));
                }
                finally { workspace.Kill(); }
        }

        [Fact]
        public void TappingTheKeyReadsTheSelectionAloud()
        {
            var desk = Desk();
            File.WriteAllText(Path.Combine(desk, "selection.txt"), "The price list goes out on Monday.");
            // The holdKey setting is written before the program starts, and the keys line below is
            // a down and an up with no pause between them.
            File.WriteAllText(Path.Combine(desk, "data", "Murmur", "settings.json"), "{\"holdKey\":\"f8\"}");
            Sandbox.Run("sh", "-c \"printf kept | xsel -b -i\"");
            using (var tray = Start("Murmur.exe", desk))
                try
                {
                    // Waits for "started" in the log, then for another 1.5 seconds before sending
                    // keys.
                    Assert.True(Sandbox.Until(() => Read(Path.Combine(desk, "data", "Murmur", "murmur.log")).Contains("started"), 60));
                    System.Threading.Thread.Sleep(1500);
                    File.AppendAllText(Path.Combine(desk, "keys"), "down 0x77\nup 0x77\n");
                    var spoken = Path.Combine(desk, "spoken");
                    // Any WAV file in the spoken folder counts as the selection having been read
                    // aloud.
                    Assert.True(Sandbox.Until(() => Directory.Exists(spoken) && Directory.GetFiles(spoken, "*.wav").Length > 0, 30));
                    Assert.Equal("kept", Sandbox.Run("xsel", "-b -o"));
                }
                finally { tray.Kill(); }
        }

        [Fact]
        public void HoldingTheKeyTypesTheTidiedWordsIntoTheField()
        {
            var desk = Desk();
            // sox makes 3 seconds of a 300 Hz sine at 16 kHz mono 16-bit. This gives the program
            // audio to send, while the words come from the service's answer.
            Sandbox.Run("sox", "-n -r 16000 -c 1 -b 16 \"" + Path.Combine(desk, "mic.wav") + "\" synth 3 sine 300 vol 0.3");
            File.WriteAllText(Path.Combine(desk, "field.txt"), "");
            // pointSettings is false because Settings.Server in this process does not reach the
            // separate program; the service URL goes into its settings.json instead.
            using (var service = new FakeService(pointSettings: false))
            {
                // Speech-to-text returns the raw words. The tidy call returns the sentence wrapped
                // in escaped quotes, and the field is expected to hold it without them. Any other
                // path gets a version reply.
                service.Answer = (path, body) => path.EndsWith("murmur-stt") ? (200, "{\"text\":\"hello from the test\"}")
                    : path.EndsWith("murmur-ai") ? (200, "{\"text\":\"\\\"Hello from the test.\\\"\"}")
                    : (200, "{\"version\":\"0.0.0\"}");
                File.WriteAllText(Path.Combine(desk, "data", "Murmur", "settings.json"),
                    "{\"server\":\"" + service.Url.TrimEnd('/') + "\",\"token\":\"t-1\",\"email\":\"sam@example.com\",\"aiTidy\":true}");
                using (var tray = Start("Murmur.exe", desk))
                    try
                    {
                        var keys = Path.Combine(desk, "keys");
                        Assert.True(Sandbox.Until(() => Read(Path.Combine(desk, "data", "Murmur", "murmur.log")).Contains("started"), 60));
                        System.Threading.Thread.Sleep(1500);
                        // The key is held for 1.5 seconds between down and up.
                        File.AppendAllText(keys, "down 0xA3\n");
                        System.Threading.Thread.Sleep(1500);
                        File.AppendAllText(keys, "up 0xA3\n");
                        Assert.True(Sandbox.Until(() => Read(Path.Combine(desk, "field.txt")).Length > 0, 30));
                        Assert.Equal("Hello from the test.", Read(Path.Combine(desk, "field.txt")));
                        // The tidy request must carry the token from settings.json as a bearer
                        // header.
                        Assert.Contains(service.Asked, a => a.Path == "/api/murmur-ai" && a.Authorization == "Bearer t-1");

                        // The service no longer knows the token: the tray signs out.
                        service.Answer = (path, body) => (401, "{\"error\":\"signed-out\",\"message\":\"Please sign in.\"}");
                        File.AppendAllText(keys, "down 0xA3\n");
                        System.Threading.Thread.Sleep(1500);
                        File.AppendAllText(keys, "up 0xA3\n");
                        Assert.True(Sandbox.Until(() => Read(Path.Combine(desk, "data", "Murmur", "settings.json")).Contains("\"token\":\"\""), 30));
                    }
                    finally { tray.Kill(); }
            }
        }
    }
}
