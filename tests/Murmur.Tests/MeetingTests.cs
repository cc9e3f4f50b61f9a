/*
 * Tests the meeting features against a FakeService that answers each request by its path, checking
 * both what the code sends and what it makes of the replies. Recorded builds a stopped meeting
 * with two seconds of silent audio for the write-up and crash tests. Written builds a meeting that
 * already has a transcript and notes, for the text, email, chat, file and handover tests.
 * MeetingsStore is shared across tests, so the AskAll test first deletes every stored meeting. The
 * window test swaps in its own SynchronizationContext so that awaited work runs only when the test
 * pumps it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Murmur.Tests
{
    public class MeetingTests
    {
        /// <summary>
        /// A transcript reply made of words with start times and speaker ids, spacing entries
        /// between them, and one audio event. The write-up leaves the audio event out of the line
        /// text, and the change of speaker splits the words into two lines.
        /// </summary>
        const string Words = "{\"text\":\"x\",\"words\":["
            + "{\"text\":\"Hello\",\"start\":0.5,\"type\":\"word\",\"speaker_id\":\"speaker_0\"},{\"text\":\" \",\"type\":\"spacing\",\"speaker_id\":\"speaker_0\"},"
            + "{\"text\":\"Sam.\",\"start\":0.9,\"type\":\"word\",\"speaker_id\":\"speaker_0\"},{\"text\":\" \",\"type\":\"spacing\",\"speaker_id\":\"speaker_1\"},"
            + "{\"text\":\"(laughs)\",\"start\":1.2,\"type\":\"audio_event\",\"speaker_id\":\"speaker_1\"},"
            + "{\"text\":\"Hi\",\"start\":1.5,\"type\":\"word\",\"speaker_id\":\"speaker_1\"},{\"text\":\" \",\"type\":\"spacing\",\"speaker_id\":\"speaker_1\"},"
            + "{\"text\":\"Alex.\",\"start\":1.8,\"type\":\"word\",\"speaker_id\":\"speaker_1\"}]}";

        /// <summary>
        /// Notes with prose before the object and several entries that must be dropped: an empty
        /// decision, a topic without points, an event whose date is not a date, an email with
        /// nothing to be about, and a blank name for Speaker 2.
        /// </summary>
        const string Notes = "Here you are: {\"title\":\"Price call\",\"summary\":\"Speaker 2 agreed the price.\",\"client\":\"Acme\","
            + "\"decisions\":[\"Price is 12 pounds\",\"\"],\"actions\":[\"Speaker 1: send the contract\"],\"numbers\":[],\"questions\":[],\"highlights\":[],"
            + "\"topics\":[{\"title\":\"Price\",\"points\":[\"12 pounds\"]},{\"title\":\"Empty\",\"points\":[]}],"
            + "\"events\":[{\"title\":\"Review\",\"date\":\"2026-12-20\",\"time\":\"14:30\",\"minutes\":45,\"note\":\"bring numbers\"},{\"title\":\"Bad\",\"date\":\"soon\"}],"
            + "\"emails\":[{\"to\":\"Alex\",\"about\":\"the contract\"},{\"to\":\"Nobody\",\"about\":\"\"}],"
            + "\"names\":{\"Speaker 1\":\"Sam\",\"Speaker 2\":\"  \"}}";

        static Meeting Recorded()
        {
            var m = new Meeting { Status = "stopped" };
            Directory.CreateDirectory(MeetingsStore.Folder(m.Id));
            // 64000 zero bytes are 32000 silent 16-bit samples, which the tests count as 2 seconds
            // at 16000 samples a second.
            File.WriteAllBytes(Path.Combine(MeetingsStore.Folder(m.Id), "part-000.pcm"), new byte[64000]);
            return m;
        }

        [Fact]
        public async Task AMeetingIsWrittenUpFromTheTranscriptAndTheNotes()
        {
            using (var service = new FakeService())
            {
                // Transcription requests go to a path ending in murmur-stt; every other request
                // gets the notes wrapped as the text of the reply.
                service.Answer = (path, body) => path.EndsWith("murmur-stt") ? (200, Words) : (200, Account.Json.Serialize(new { text = Notes }));
                var m = Recorded();
                // A bookmark at 65 s must appear in the notes request as the clock time 1:05.
                m.Bookmarks.Add(65);
                await MeetingAI.WriteUp(m);

                Assert.Equal("ready", m.Status);
                Assert.Null(m.Error);
                Assert.Equal(2, m.Seconds);
                Assert.Equal(new[] { "Hello Sam.", "Hi Alex." }, m.Lines.Select(l => l.Text));
                Assert.Equal(new[] { "speaker_0", "speaker_1" }, m.Speakers);
                Assert.Equal("Price call", m.Title);
                Assert.Equal("Acme", m.Client);
                Assert.Equal(new[] { "Price is 12 pounds" }, m.Decisions);
                Assert.Equal("Price", m.Topics.Single().Title);
                var review = m.Events.Single();
                Assert.Equal(("2026-12-20", "14:30", 45), (review.Date, review.Time, review.Minutes));
                Assert.Equal("Alex", m.Emails.Single().To);
                // Speaker 1 in the notes' names maps to speaker_0, so a speaker's number is one
                // more than its id's index; the blank name for Speaker 2 gives no suggestion.
                Assert.Equal("Sam", m.Suggested["speaker_0"]);
                Assert.False(m.Suggested.ContainsKey("speaker_1"));

                // The request named the bookmark, and what was written is on disk.
                Assert.Contains("1:05", service.Json("/api/murmur-ai", "instructions"));
                // Reloading from disk shows that WriteUp saved the meeting and did not just change
                // it in memory.
                MeetingsStore.Load();
                Assert.Equal("Price call", MeetingsStore.Get(m.Id).Title);
            }
        }

        [Fact]
        public async Task AFailedTranscriptLeavesTheMeetingFailedWithAMessage()
        {
            using (var service = new FakeService())
            {
                service.Answer = (path, body) => (500, "down");
                var m = Recorded();
                await MeetingAI.WriteUp(m);
                Assert.Equal("failed", m.Status);
                Assert.Contains("error 500", m.Error);

                // A reply without an object keeps the transcript and says the notes were unreadable.
                service.Answer = (path, body) => path.EndsWith("murmur-stt") ? (200, Words) : (200, "{\"text\":\"no notes today\"}");
                // The same failed meeting is written up again and recovers, so a failure leaves it
                // usable for a retry.
                await MeetingAI.WriteUp(m);
                Assert.Equal("ready", m.Status);
                Assert.Contains("unreadable", m.Error);
            }
        }

        [Fact]
        public void AMeetingLeftRecordingByACrashComesBackStopped()
        {
            var m = Recorded();
            // The meeting is written straight to meeting.json as if the app stopped mid-recording.
            // Load then marks it stopped and works out Seconds from the part file, since Recorded
            // never set it.
            m.Status = "recording";
            File.WriteAllText(Path.Combine(MeetingsStore.Folder(m.Id), "meeting.json"), Account.Json.Serialize(m));
            MeetingsStore.Load();
            var back = MeetingsStore.Get(m.Id);
            Assert.Equal("stopped", back.Status);
            Assert.Equal(2, back.Seconds);
            Assert.Equal(m.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"), back.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        [Fact]
        public async Task ATranslatedChunkIsKeptOnlyWhenItLinesUp()
        {
            using (var service = new FakeService())
            {
                var m = new Meeting();
                m.Lines.AddRange(Enumerable.Range(0, 90).Select(i => new MeetingLine { Speaker = "speaker_0", Text = "line " + i }));
                // The first chunk of 80 comes back whole, the second one short.
                service.Answer = (path, body) =>
                {
                    // The request body carries the lines to translate as a JSON list in its input
                    // field. Each "line N" comes back as "ligne N", because Substring(5) drops the
                    // five characters of "line ".
                    var sent = (System.Collections.IList)Account.Json.DeserializeObject(Api.Str(Api.ParseObject(body), "input"));
                    var back = sent.Cast<string>().Select(s => "ligne " + s.Substring(5)).Take(sent.Count == 80 ? 80 : 3);
                    return (200, Account.Json.Serialize(new { text = "[" + string.Join(",", back.Select(b => "\"" + b + "\"")) + "]" }));
                };
                await MeetingAI.TranslateTranscript(m, "fr");
                Assert.Equal("fr", m.TranslatedInto);
                Assert.Equal(90, m.TranslatedLines.Count);
                Assert.Equal("ligne 79", m.TranslatedLines[79]);
                Assert.Equal("line 80", m.TranslatedLines[80]);
                // The code fr is sent to the service as the language's name.
                Assert.Contains("French", service.Json("/api/murmur-ai", "instructions"));
            }
        }

        static Meeting Written()
        {
            // The lines are out of time order and speaker_1 speaks first, which shows that order
            // of appearance, not the id, decides the speaker list.
            var m = new Meeting { Title = "Price call", Summary = "Speaker 2 agreed with Speaker 1.", CreatedAt = new DateTime(2026, 12, 14, 9, 5, 0) };
            // 3725 s is 1 h 2 min 5 s, shown as 1:02:05.
            m.Lines.Add(new MeetingLine { Speaker = "speaker_1", Start = 3725, Text = "Twelve pounds." });
            m.Lines.Add(new MeetingLine { Speaker = "speaker_0", Start = 4, Text = "Fine." });
            m.Actions.Add("Speaker 1: send it");
            m.Topics.Add(new MeetingTopic { Title = "Price", Points = { "12 pounds" } });
            m.Names["speaker_0"] = "Sam";
            return m;
        }

        [Fact]
        public void NotesAreSectionsWithNamesWhereTheyAreGiven()
        {
            var m = Written();
            Assert.Equal(new[] { "Summary", "Actions", "Price" }, m.Sections(true).Select(s => s.Item1));
            // With names on, Speaker 1 in the text becomes Sam because speaker_0 has that name;
            // Speaker 2 has no name and stays as it is.
            Assert.Equal("Speaker 2 agreed with Sam.", m.Sections(true)[0].Item2.Single());
            Assert.Equal("- Sam: send it", m.Sections(true)[1].Item2.Single());
            Assert.Equal("- Speaker 1: send it", m.Sections(false)[1].Item2.Single());
            Assert.Equal("Summary\nSpeaker 2 agreed with Sam.\n\nActions\n- Sam: send it\n\nPrice\n- 12 pounds", m.NotesText(true));
            Assert.Equal("[1:02:05] Speaker 2: Twelve pounds.\n[0:04] Sam: Fine.", m.TranscriptText(true));
            Assert.Equal(new[] { "speaker_1", "speaker_0" }, m.Speakers);
            Assert.Equal("Speaker 2", m.Name("speaker_1"));
            Assert.Equal("Speaker 1", Meeting.Number("speaker_0"));
            // 245.9 s shows as 4:05, so fractions of a second are cut off rather than rounded up
            // to 4:06.
            Assert.Equal("4:05", Meeting.Clock(245.9));
            Assert.Equal("Meeting on Mon 14 Dec, 09:05", new Meeting { CreatedAt = m.CreatedAt }.DisplayTitle);
            // The slash and the colon are each replaced by a hyphen, and the space is kept.
            Assert.Equal("a-b- c", new Meeting { Title = "a/b: c" }.FileName);

            // Stored and read back the same, without the derived members.
            var json = Account.Json.Serialize(m);
            Assert.DoesNotContain("DisplayTitle", json);
            Assert.Equal(m.NotesText(true), Account.Json.Deserialize<Meeting>(json).NotesText(true));
        }

        /// <summary>
        /// Wraps the text as the service's usual reply object, with status 200.
        /// </summary>
        static (int, string) Reply(string text) => (200, Account.Json.Serialize(new { text }));

        [Fact]
        public async Task AnEmailIsDraftedUnderTheSubjectTheReplyGives()
        {
            using (var service = new FakeService())
            {
                var m = Written();
                var e = new MeetingEmail { To = "Alex", About = "the contract" };
                // When the first line starts with Subject:, that line becomes the subject and the
                // rest becomes the draft.
                service.Answer = (path, body) => Reply("Subject: The contract\nHi Alex,\n\nHere it is.");
                await MeetingAI.Draft(e, m);
                Assert.Equal("The contract", e.Subject);
                Assert.Equal("Hi Alex,\n\nHere it is.", e.Draft);
                // The draft request carries the meeting's transcript.
                Assert.Contains("Twelve pounds.", service.Json("/api/murmur-ai", "input"));

                // Without a subject line the meeting's name stands in.
                service.Answer = (path, body) => Reply("Hi Alex.");
                await MeetingAI.Draft(e, m);
                Assert.Equal(("Price call", "Hi Alex."), (e.Subject, e.Draft));
            }
        }

        [Fact]
        public async Task AQuestionAboutAMeetingCarriesTheEarlierTurns()
        {
            using (var service = new FakeService())
            {
                var m = Written();
                service.Answer = (path, body) => Reply("Twelve pounds.");
                var answer = await MeetingAI.Ask(m, "What was the price?");
                Assert.Equal("Twelve pounds.", answer);
                // Adding the turn to Chat is what makes the next request send it back as an
                // earlier question and answer.
                m.Chat.Add(new ChatTurn { Question = "What was the price?", Answer = answer });

                await MeetingAI.Ask(m, "Who agreed?");
                var input = service.Json("/api/murmur-ai", "input");
                Assert.Contains("[1:02:05] Speaker 2: Twelve pounds.", input);
                Assert.Contains("EARLIER QUESTION: What was the price?\nYOUR ANSWER: Twelve pounds.", input);
                Assert.EndsWith("NEW QUESTION OR REQUEST: Who agreed?", input);
            }
        }

        [Fact]
        public async Task AskingAllMeetingsSendsEachOneWithATranscript()
        {
            using (var service = new FakeService())
            {
                // The store is emptied first so that only this test's meetings are asked about.
                foreach (var old in MeetingsStore.All.ToList()) MeetingsStore.Delete(old);
                MeetingsStore.Save(new Meeting { Title = "Not written up" });
                // A meeting without a transcript does not count. With none left, the fixed reply
                // comes back and no request is sent.
                Assert.Equal("There are no written-up meetings yet.", await MeetingAI.AskAll("What was the price?"));
                Assert.Empty(service.Asked);

                MeetingsStore.Save(Written());
                service.Answer = (path, body) => Reply("Twelve pounds, in Price call.");
                Assert.Equal("Twelve pounds, in Price call.", await MeetingAI.AskAll("What was the price?"));
                var input = service.Json("/api/murmur-ai", "input");
                Assert.StartsWith("QUESTION: What was the price?", input);
                // Each meeting in the input is headed by its number, its title and its long date.
                Assert.Contains("=== MEETING 1: Price call, Monday 14 December 2026, 09:05 ===", input);
                Assert.Contains("[1:02:05] Speaker 2: Twelve pounds.", input);
                Assert.DoesNotContain("Not written up", input);
            }
        }

        /// <summary>Runs the window's awaits on the test's own thread, whenever the test pumps them.</summary>
        sealed class Pumped : SynchronizationContext
        {
            readonly System.Collections.Concurrent.ConcurrentQueue<Action> work = new System.Collections.Concurrent.ConcurrentQueue<Action>();
            /// <summary>
            /// Post only queues the callback and nothing runs until Pump, which drains the queue on
            /// the calling thread, including work queued while it pumps.
            /// </summary>
            public override void Post(SendOrPostCallback d, object state) => work.Enqueue(() => d(state));
            public void Pump() { while (work.TryDequeue(out var next)) next(); }
        }

        [Fact]
        public void RedoNotesInTheWindowWritesThemAgainAndLeavesRenameAndDeleteUsable()
        {
            using (var service = new FakeService())
            {
                service.Answer = (path, body) => Reply("{\"summary\":\"Twelve pounds agreed.\"}");
                var m = Written();
                m.Status = "ready";
                MeetingsStore.Save(m);
                using (var form = new MeetingsForm(() => Task.CompletedTask, text => { }))
                {
                    form.Show();
                    form.Reload(m.Id);
                    IEnumerable<System.Windows.Forms.Control> All(System.Windows.Forms.Control c) => c.Controls.Cast<System.Windows.Forms.Control>().SelectMany(x => All(x).Prepend(x));
                    System.Windows.Forms.Button Find(string text) => All(form).OfType<System.Windows.Forms.Button>().Single(b => b.Text == text);
                    var before = SynchronizationContext.Current;
                    var pumped = new Pumped();
                    // With this context current, the click's awaits come back through Post and run
                    // only inside Pump, on the test's thread, as they would on a window's own
                    // thread.
                    SynchronizationContext.SetSynchronizationContext(pumped);
                    try
                    {
                        Find("Redo notes").PerformClick();
                        // Pumps until the button is enabled again, which the test takes as the end
                        // of the redo; Sandbox.Until gives up after its limit of 30.
                        Assert.True(Sandbox.Until(() => { pumped.Pump(); return Find("Redo notes").Enabled; }, 30));
                    }
                    finally { SynchronizationContext.SetSynchronizationContext(before); }
                    Assert.Equal("Twelve pounds agreed.", MeetingsStore.Get(m.Id).Summary);
                    Assert.True(Find("Rename").Enabled && Find("Delete").Enabled);
                }
            }
        }

        [Fact]
        public void ADateOpensANewCalendarEvent()
        {
            var timed = new MeetingEvent { Title = "Review & sign", Date = "2026-12-20", Time = "14:30", Minutes = 45, Note = "bring it" };
            // The end time is the start plus the minutes, 14:30 + 45 = 15:15, and the title's
            // space and ampersand are escaped as %20 and %26.
            Assert.Equal("https://calendar.google.com/calendar/render?action=TEMPLATE&text=Review%20%26%20sign&dates=20261220T143000/20261220T151500&details=bring%20it", timed.CalendarUrl);
            Assert.Equal("Sun 20 Dec 2026, 14:30", timed.When);
            var allDay = new MeetingEvent { Title = "Launch", Date = "2026-12-31" };
            // An event with no time is all day: it ends on the next date, which here falls in the
            // next year.
            Assert.Contains("&dates=20261231/20270101&", allDay.CalendarUrl);
            Assert.Equal("Thu 31 Dec 2026", allDay.When);
            // Month 13 is not a real date, so no link is made at all.
            Assert.Null(new MeetingEvent { Title = "Later", Date = "2026-13-45" }.CalendarUrl);
        }

        [Fact]
        public void TheLanguageIsGuessedFromItsCommonWords()
        {
            Assert.Equal("fr", Languages.Guess("Je pense que c'est une bonne idée pour nous"));
            Assert.Equal("de", Languages.Guess("Ich weiß nicht, ob das eine gute Idee ist"));
            Assert.Equal("es", Languages.Guess("El precio es muy alto para los clientes"));
            Assert.Equal("en", Languages.Guess("The price is fine and we are done"));
            // With no common words to go by, the guess is English.
            Assert.Equal("en", Languages.Guess("12345 ok"));
            Assert.Equal("Dutch", Languages.Name("nl"));
        }

        [Fact]
        public void TheSpecFillsItsPlaceholdersAndListsItsStyles()
        {
            Assert.Equal("auto", MeetingSpec.Styles.Keys.First());
            Assert.Equal("", MeetingSpec.StyleExtra("no-such-style"));
            // Each occurrence of a known placeholder is filled, and an unknown placeholder is left
            // as written.
            Assert.Equal("Hi Sam, Sam {{other}}", MeetingSpec.Fill("Hi {{me}}, {{me}} {{other}}", new Dictionary<string, string> { ["me"] = "Sam" }));
            // Each request that is parsed as JSON shows the shape it wants.
            var summary = MeetingAI.SummaryInstructions(new Meeting());
            // The example object is taken from the first { to the last } in the instructions and
            // must parse as JSON.
            var example = Api.ParseObject(summary.Substring(summary.IndexOf('{'), summary.LastIndexOf('}') - summary.IndexOf('{') + 1));
            Assert.Contains("names", example.Keys);
            Assert.Contains("events", example.Keys);
        }

        [Fact]
        public void NotesSaveAsAWordDocument()
        {
            var path = Path.Combine(Sandbox.Root, "notes.docx");
            Docs.SaveWord(Written(), path);
            using (var zip = ZipFile.OpenRead(path))
            {
                Assert.NotNull(zip.GetEntry("[Content_Types].xml"));
                Assert.NotNull(zip.GetEntry("_rels/.rels"));
                // The document XML must parse, and its text shows the title, the long date, and
                // the actions as bullets with the speaker's given name.
                var xml = new StreamReader(zip.GetEntry("word/document.xml").Open()).ReadToEnd();
                System.Xml.Linq.XDocument.Parse(xml);
                Assert.Contains(">Price call<", xml);
                Assert.Contains(">Monday 14 December 2026, 09:05<", xml);
                Assert.Contains(">• Sam: send it<", xml);
            }
        }

        [Fact]
        public void CopiedNotesCarryTheirHtmlFragmentByItsByteOffsets()
        {
            // The header's offsets are counted in UTF-8 bytes. The é of Café takes two bytes, so a
            // count in characters would put EndFragment and EndHTML one short.
            Docs.CopyHtml("<html><body style=\"x\"><p>Café & tea</p></body></html>", "Café\ntea");
            var data = (string)System.Windows.Forms.Clipboard.GetData(System.Windows.Forms.DataFormats.Html);
            var bytes = System.Text.Encoding.UTF8.GetBytes(data);
            int Offset(string name) => int.Parse(System.Text.RegularExpressions.Regex.Match(data, name + ":(\\d+)").Groups[1].Value);
            string Between(int a, int b) => System.Text.Encoding.UTF8.GetString(bytes, a, b - a);
            // The fragment is the body's content, without the body tag and its style.
            Assert.Equal("<p>Café & tea</p>", Between(Offset("StartFragment"), Offset("EndFragment")));
            Assert.StartsWith("<html>", Between(Offset("StartHTML"), Offset("EndHTML")));
            Assert.Equal(bytes.Length, Offset("EndHTML"));
            // The plain text's \n line breaks come back as Environment.NewLine.
            Assert.Equal("Café" + Environment.NewLine + "tea", System.Windows.Forms.Clipboard.GetText());
        }

        [Fact]
        public async Task AHandoverPutsEachPersonsItemsTogetherAndMeLast()
        {
            using (var service = new FakeService())
            {
                // Setting the name to sam jones is why the sign-off ends with Sam and why Sam's
                // items go last.
                Settings.Name = "sam jones";
                service.Answer = (path, body) => (200, Account.Json.Serialize(new
                {
                    text = "{\"subject\":\"Next steps\",\"sections\":[{\"title\":\"Actions\",\"items\":[\"Sam: a\",\"Alex: b\",\"c\",\"Sam: d\",\"Alex: e\"]},{\"title\":\"Later\",\"items\":[\"Sam: f\",\"Alex: g\"]}]}",
                }));
                var h = await MeetingAI.MakeHandover(Written(), "French");
                // In the first section Alex's items come first, then the unnamed item, then Sam's.
                // The second section, with one item per person, keeps its order.
                Assert.Equal(new[] { "Alex: b", "Alex: e", "c", "Sam: a", "Sam: d" }, h.Sections[0].Items);
                Assert.Equal(new[] { "Sam: f", "Alex: g" }, h.Sections[1].Items);
                Assert.Equal("Best,\nSam", h.Signoff);
                Assert.Contains("French", service.Json("/api/murmur-ai", "instructions"));
            }
        }
    }
}
