/*
 * Turns a stored meeting recording into text and notes. Transcribe streams the audio through a
 * temporary multipart body to the speech service, and Lines folds the returned word tokens into
 * one line per speaker. Summarise sends the transcript, with instructions filled from MeetingSpec,
 * to Api.Generate, and the Apply methods copy the JSON reply onto the Meeting. WriteUp runs these
 * in order and saves with MeetingsStore before and after. Ask, AskAll, TranslateTranscript, Draft
 * and MakeHandover build prompts from transcripts, notes and chat, then parse the replies, mostly
 * by cutting out the outermost braces or brackets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace Murmur;

static class MeetingAI
{
    /// <summary>
    /// Fixed culture so weekday and month names in prompts stay English, with the day before the
    /// month, whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo GB = CultureInfo.GetCultureInfo("en-GB");

    /// <summary>
    /// The recorder's first name for prompts: the first space-separated word of Settings.Name, or
    /// of the OS user name when that is blank. Only the first letter is upper-cased, so "ann lee"
    /// gives "Ann" and "mcDonald" stays "McDonald"; an empty result gives a generic phrase instead.
    /// </summary>
    public static string Me
    {
        get
        {
            var n = Settings.Name;
            if (string.IsNullOrWhiteSpace(n)) n = Environment.UserName;
            var first = (n ?? "").Trim().Split(' ').FirstOrDefault() ?? "";
            if (first.Length == 0) return "the person recording";
            return char.ToUpperInvariant(first[0]) + first.Substring(1);
        }
    }

    public static string Day(DateTime d) => d.ToString("dddd d MMMM yyyy, HH:mm", GB);

    /// <summary>
    /// Upload the recording to the speech service as one multipart body,
    /// built on disk first so the audio never has to sit in memory, and
    /// read the words back.
    /// </summary>
    public static async Task<List<MeetingLine>> Transcribe(Meeting m)
    {
        // Fails early with a user-facing message when no audio parts are stored, before any temp
        // file or request exists.
        if (MeetingsStore.AudioParts(m.Id).Count == 0) throw new FriendlyException("The recording is missing.");

        // A fresh GUID per upload makes it unlikely that the boundary text also appears inside the
        // raw audio bytes.
        var boundary = "Boundary-" + Guid.NewGuid().ToString("N");
        var bodyPath = Path.Combine(Path.GetTempPath(), "murmur-meeting-" + m.Id + ".body");
        try
        {
            // BuildBody runs on the thread pool because its file writes are synchronous; it
            // returns audio bytes only, excluding form headers.
            var total = await Task.Run(() => BuildBody(m, boundary, bodyPath));
            // 16 kHz, 16-bit mono: 32000 bytes a second
            var seconds = total / 32000d;
            var req = await Account.Request("murmur-stt");
            // For example, 960000 audio bytes gives "30.0"; invariant culture keeps a dot as the
            // decimal separator.
            req.Headers.Add("X-Audio-Seconds", seconds.ToString("0.0", CultureInfo.InvariantCulture));
            using (var file = new FileStream(bodyPath, FileMode.Open, FileAccess.Read))
            {
                // The body is streamed from disk in 64 KB reads, and ContentLength is set
                // explicitly from the file size so HttpClient does not need chunked transfer.
                req.Content = new StreamContent(file, 65536);
                req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
                req.Content.Headers.ContentLength = file.Length;
                HttpResponseMessage resp;
                try
                {
                    // Only transport failures are wrapped into the internet message; a
                    // FriendlyException raised while sending passes through unchanged.
                    resp = await Api.LongHttp.SendAsync(req);
                }
                catch (Exception ex) when (!(ex is FriendlyException))
                {
                    Log.Write("meeting upload: " + ex.GetType().Name + " " + ex.Message);
                    throw new FriendlyException("Murmur could not send the recording. Please check your internet and try again.");
                }
                var text = await resp.Content.ReadAsStringAsync();
                var code = (int)resp.StatusCode;
                // Account.Refusal gets first say on the status and body; any exception it returns
                // is thrown before the generic non-200 handling.
                var refusal = Account.Refusal(code, text);
                if (refusal != null) throw refusal;
                if (code != 200)
                {
                    // Logs at most the first 300 characters of the error body.
                    Log.Write("meeting stt " + code + ": " + text.Substring(0, Math.Min(300, text.Length)));
                    throw new FriendlyException("The speech service could not write this one up (error " + code + "). Please try again.");
                }
                return Lines(text);
            }
        }
        finally { try { File.Delete(bodyPath); } catch { } }
    }

    // Writes the form fields and then the audio, a megabyte at a time,
    // and returns how many bytes of audio went in.
    static long BuildBody(Meeting m, string boundary, string bodyPath)
    {
        // FileMode.Create truncates any leftover body file from an earlier attempt for the same
        // meeting.
        using (var o = new FileStream(bodyPath, FileMode.Create, FileAccess.Write))
        {
            void Put(string s)
            {
                var b = Encoding.UTF8.GetBytes(s);
                o.Write(b, 0, b.Length);
            }
            // Each field is a boundary line, a Content-Disposition header, a blank line, the value
            // and a CRLF.
            void Field(string name, string value) =>
                Put("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + value + "\r\n");

            Field("model_id", "scribe_v2");
            Field("diarize", "true");
            Field("tag_audio_events", "false");
            Field("timestamps_granularity", "word");
            Field("file_format", "pcm_s16le_16");
            Field("no_verbatim", "true");
            // Header of the file part; the raw PCM bytes follow directly, with no encoding.
            Put("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"meeting.pcm\"\r\nContent-Type: application/octet-stream\r\n\r\n");
            long total = 0;
            while (true)
            {
                // Reads from offset total in 1 MiB chunks; the loop ends at the first empty chunk,
                // so ReadAudio must return an empty array once past the end.
                var chunk = MeetingsStore.ReadAudio(m.Id, total, 1048576);
                if (chunk.Length == 0) break;
                o.Write(chunk, 0, chunk.Length);
                total += chunk.Length;
            }
            // The leading CRLF ends the audio part, and the trailing "--" closes the whole
            // multipart body.
            Put("\r\n--" + boundary + "--\r\n");
            return total;
        }
    }

    /// <summary>
    /// The speech service's words, joined into one line per stretch of
    /// the same speaker.
    /// </summary>
    public static List<MeetingLine> Lines(string json)
    {
        // A reply without a "words" list is an error; entries that are not JSON objects are
        // skipped by the loop.
        var words = Api.ParseObject(json).TryGetValue("words", out var wv) ? wv as IList : null;
        if (words == null) throw new FriendlyException("The speech service returned no words.");

        var lines = new List<MeetingLine>();
        foreach (var w in words.OfType<Dictionary<string, object>>())
        {
            // A token without a type counts as a word, and audio events are dropped entirely.
            var type = Api.Str(w, "type") ?? "word";
            if (type == "audio_event") continue;
            var text = Api.Str(w, "text") ?? "";
            var speaker = Api.Str(w, "speaker_id") ?? "speaker_0";
            // Missing or null start times become 0.
            var start = w.TryGetValue("start", out var st) && st != null ? Convert.ToDouble(st, CultureInfo.InvariantCulture) : 0;
            // spacing arrives as its own token entry; join it into
            // the same line rather than starting a new one
            var last = lines.Count > 0 ? lines[lines.Count - 1] : null;
            // Only a word token from a different speaker than the previous line starts a new line;
            // everything else is appended to the last line, whatever its own speaker_id. Non-word
            // tokens before the first line are lost. Tokens "Hi"(s0), " ", "there"(s0), "Yes"(s1)
            // give "Hi there" for s0 and "Yes" for s1.
            if (type == "word" && (last == null || last.Speaker != speaker))
                lines.Add(new MeetingLine { Speaker = speaker, Start = start, Text = text });
            else if (last != null)
                last.Text += text;
        }
        // Lines that become empty after trimming and quote stripping are removed from the result.
        foreach (var l in lines) l.Text = Rules.WithoutWrappingQuotes((l.Text ?? "").Trim());
        return lines.Where(l => l.Text.Length > 0).ToList();
    }

    // One JSON reply out of the model: locate the object, read it and
    // fail in a way somebody can act on.
    static Dictionary<string, object> JsonObject(string text)
    {
        // Takes the span from the first '{' to the last '}', so prose or code fences around the
        // JSON are tolerated.
        var a = text.IndexOf('{');
        var b = text.LastIndexOf('}');
        Dictionary<string, object> j = null;
        if (a >= 0 && b > a) j = Api.ParseObject(text.Substring(a, b - a + 1));
        // A missing object, or one that parses to nothing, becomes one user-facing error instead
        // of a null.
        if (j == null || j.Count == 0) throw new FriendlyException("The notes came back unreadable. Please try again.");
        return j;
    }

    // A field that ought to be a list and occasionally is not.
    static List<string> Strings(Dictionary<string, object> obj, string key)
    {
        var list = obj.TryGetValue(key, out var v) ? v as IList : null;
        // Non-string and empty entries are dropped; a missing or non-list value yields an empty
        // list, never null.
        return list?.OfType<string>().Where(s => s.Length > 0).ToList() ?? new List<string>();
    }

    public static string SummaryInstructions(Meeting m)
    {
        // The bookmarks paragraph is added only when bookmarks exist, with their Meeting.Clock
        // times joined by commas; otherwise the marks placeholder is filled with an empty string.
        var marks = m.Bookmarks.Count == 0 ? "" : MeetingSpec.Fill(MeetingSpec.Text("marks"), new Dictionary<string, string> { ["me"] = Me, ["marksList"] = string.Join(", ", m.Bookmarks.Select(Meeting.Clock)) });
        return MeetingSpec.Fill(MeetingSpec.Text("summary"), new Dictionary<string, string> { ["me"] = Me, ["recordedAt"] = Day(m.CreatedAt), ["style"] = MeetingSpec.StyleExtra(m.Style ?? "auto"), ["language"] = "English", ["marks"] = marks });
    }

    /// <summary>
    /// Write up the transcript in one read: the summary and its lists,
    /// topics, calendar events, emails to send and guesses at who each
    /// speaker is.
    /// </summary>
    public static async Task Summarise(Meeting m)
    {
        var transcript = m.TranscriptText(false);
        // The time figure passed to Generate grows with transcript length: 30000 characters gives
        // 25 + 100 = 125, while 45000 would give 175 and is capped at 150.
        var seconds = Math.Min(150d, 25d + transcript.Length / 300d);
        var j = JsonObject(await Api.Generate(SummaryInstructions(m), transcript, seconds));

        // Each Apply step replaces its own fields; ApplyNames reads the existing Emails before
        // rebuilding them.
        ApplySummary(m, j);
        ApplyTopics(m, j);
        ApplyEvents(m, j);
        ApplyNames(m, j);
    }

    static void ApplySummary(Meeting m, Dictionary<string, object> j)
    {
        var title = Api.Str(j, "title") ?? "";
        // only replace a title that is still the generated one, so a
        // name somebody has already chosen is never overwritten
        if (string.IsNullOrWhiteSpace(m.Title) || m.Title == m.SummaryTitle) m.Title = title;
        // SummaryTitle is always updated, so the comparison above still recognises a generated
        // title on the next write-up.
        m.SummaryTitle = title;
        m.Summary = Api.Str(j, "summary") ?? "";
        m.Decisions = Strings(j, "decisions");
        m.Actions = Strings(j, "actions");
        m.Numbers = Strings(j, "numbers");
        m.Questions = Strings(j, "questions");
        m.Highlights = Strings(j, "highlights");
        var client = (Api.Str(j, "client") ?? "").Trim();
        // Client is filled from the reply only when it is still blank.
        if (string.IsNullOrWhiteSpace(m.Client) && client.Length > 0) m.Client = client;
    }

    static void ApplyTopics(Meeting m, Dictionary<string, object> j)
    {
        // Rebuilt from scratch; topics missing a title or any non-empty points are dropped.
        m.Topics = new List<MeetingTopic>();
        var topics = j.TryGetValue("topics", out var tv) ? tv as IList : null;
        foreach (var t in topics?.OfType<Dictionary<string, object>>() ?? Enumerable.Empty<Dictionary<string, object>>())
        {
            var points = Strings(t, "points");
            var title = Api.Str(t, "title");
            if (title != null && points.Count > 0) m.Topics.Add(new MeetingTopic { Title = title, Points = points });
        }
    }

    static void ApplyEvents(Meeting m, Dictionary<string, object> j)
    {
        m.Events = new List<MeetingEvent>();
        var events = j.TryGetValue("events", out var ev) ? ev as IList : null;
        foreach (var e in events?.OfType<Dictionary<string, object>>() ?? Enumerable.Empty<Dictionary<string, object>>())
        {
            var title = Api.Str(e, "title");
            var date = Api.Str(e, "date");
            // Only events with a title and a date of exactly 10 characters are kept; the date's
            // content itself is not checked.
            if (title != null && date != null && date.Length == 10)
            {
                var minutes = 60;
                // Duration defaults to 60 minutes and stays 60 when the value cannot be converted.
                if (e.TryGetValue("minutes", out var mv) && mv != null)
                    try { minutes = Convert.ToInt32(mv, CultureInfo.InvariantCulture); } catch { }
                m.Events.Add(new MeetingEvent
                {
                    Title = title, Date = date, Time = Api.Str(e, "time") ?? "",
                    Minutes = minutes, Note = Api.Str(e, "note") ?? "",
                });
            }
        }
    }

    static void ApplyNames(Meeting m, Dictionary<string, object> j)
    {
        // Emails that already have a draft are kept as they are; names
        // only fill in guesses for speakers nobody has named yet.
        var saved = m.Emails.Where(x => x.Draft != null).GroupBy(x => x.To + "|" + x.About).ToDictionary(g => g.Key, g => g.First());
        m.Emails = new List<MeetingEmail>();
        var emails = j.TryGetValue("emails", out var em) ? em as IList : null;
        foreach (var e in emails?.OfType<Dictionary<string, object>>() ?? Enumerable.Empty<Dictionary<string, object>>())
        {
            var about = Api.Str(e, "about");
            // Emails with no subject are skipped, and a drafted email is dropped if the new reply
            // does not list it again.
            if (string.IsNullOrEmpty(about)) continue;
            var to = Api.Str(e, "to") ?? "";
            m.Emails.Add(saved.TryGetValue(to + "|" + about, out var kept) ? kept :
                new MeetingEmail { To = to, About = about });
        }

        // Guesses are looked up by Meeting.Number for each speaker and go into Suggested only for
        // speakers absent from Names, replacing any earlier suggestion.
        var names = j.TryGetValue("names", out var nm) ? nm as Dictionary<string, object> : null;
        if (names != null)
            foreach (var s in m.Speakers)
            {
                var guess = (Api.Str(names, Meeting.Number(s)) ?? "").Trim();
                if (guess.Length > 0 && !m.Names.ContainsKey(s)) m.Suggested[s] = guess;
            }
    }

    /// <summary>
    /// Everything that happens once a meeting's audio is safe on disk:
    /// transcribe it, then write it up.
    /// </summary>
    public static async Task WriteUp(Meeting m)
    {
        // Saved first so the "transcribing" status and the cleared error are visible while the
        // work runs.
        m.Status = "transcribing";
        m.Error = null;
        MeetingsStore.Save(m);
        try
        {
            m.Seconds = MeetingsStore.AudioSeconds(m.Id);
            m.Lines = await Transcribe(m);
            // A fresh transcript invalidates any earlier translation.
            m.TranslatedLines = null; m.TranslatedInto = null;
            // Saving here keeps the new lines even if summarising fails afterwards.
            MeetingsStore.Save(m);
            // An empty transcript ends as ready with a fixed summary, skipping the model call.
            if (m.Lines.Count == 0) { m.Status = "ready"; m.Summary = "Nothing was said that could be written down."; MeetingsStore.Save(m); return; }
            await Summarise(m);
            m.Status = "ready";
        }
        catch (Exception ex)
        {
            // keep going with as much as we have, it still saves
            m.Status = m.Lines.Count > 0 ? "ready" : "failed";
            // Only FriendlyException messages are shown to the user; anything else gets a generic
            // message and is logged.
            m.Error = ex is FriendlyException ? ex.Message : "Something went wrong writing this up. Please try again.";
            Log.Write("write-up: " + ex.GetType().Name + " " + ex.Message);
        }
        MeetingsStore.Save(m);
    }

    static string Context(Meeting m)
    {
        // Shared by Ask and Draft: the context template filled with the recorder, the recording
        // date and the transcript.
        return MeetingSpec.Fill(MeetingSpec.Text("context"), new Dictionary<string, string> { ["me"] = Me, ["recordedAt"] = Day(m.CreatedAt), ["transcript"] = m.TranscriptText(true) });
    }

    public static async Task<string> Ask(Meeting m, string question)
    {
        var instructions = MeetingSpec.Fill(MeetingSpec.Text("ask"), new Dictionary<string, string> { ["me"] = Me });
        var context = Context(m);
        // the last few turns go along so the model keeps its place,
        // with the new question after them
        foreach (var t in m.Chat.Skip(Math.Max(0, m.Chat.Count - 6)))
            context += "\n\nEARLIER QUESTION: " + t.Question + "\nYOUR ANSWER: " + t.Answer;
        context += "\n\nNEW QUESTION OR REQUEST: " + question;
        // Time figure is 20 plus one per 300 context characters, capped at 120.
        return await Api.Generate(instructions, context, Math.Min(120d, 20d + context.Length / 300d));
    }

    /// <summary>
    /// A short numbered card built from the summary, actions and numbers, used when the meetings
    /// are too many to send whole.
    /// </summary>
    static string Card(Meeting m, int n)
    {
        var s = "[" + n + "] " + m.DisplayTitle + ", " + Day(m.CreatedAt);
        if (!string.IsNullOrEmpty(m.Client)) s += ", about " + m.Client;
        s += "\nSummary: " + (m.Summary ?? "(none)");
        if (m.Actions.Count > 0) s += "\nActions: " + string.Join("; ", m.Actions);
        if (m.Numbers.Count > 0) s += "\nNumbers: " + string.Join("; ", m.Numbers);
        return s;
    }

    public static async Task<string> AskAll(string question)
    {
        // Only meetings with transcript lines count, newest first, so card number 1 is the most
        // recent.
        var all = MeetingsStore.All.Where(x => x.Lines.Count > 0).OrderByDescending(x => x.CreatedAt).ToList();
        if (all.Count == 0) return "There are no written-up meetings yet.";

        // Too many for one prompt comfortably, so have the model pick
        // the handful that look relevant from their summaries first.
        List<Meeting> chosen = all;
        // The picking step runs only when the combined transcripts exceed 120000 characters.
        if (all.Sum(x => x.TranscriptText(true).Length) > 120000)
        {
            var cards = string.Join("\n\n", all.Select((x, i) => Card(x, i + 1)));
            var pick = await Api.Generate("Pick the meetings needed to answer the question. Return ONLY JSON: {\"meetings\": [numbers]}, at most 6, most useful first.", "QUESTION: " + question + "\n\nMEETINGS:\n" + cards, 60d);
            var js = pick.IndexOf('{');
            var jl = pick.LastIndexOf('}');
            // The reply's numbers are 1-based card numbers; values that will not convert become 0
            // and, like any out-of-range number, are filtered out below.
            var numbers = js < 0 || jl <= js ? null : Api.ParseObject(pick.Substring(js, jl - js + 1)).TryGetValue("meetings", out var v) ? v as IList : null;
            chosen = (numbers?.Cast<object>() ?? Enumerable.Empty<object>())
                .Select(x => { try { return Convert.ToInt32(x); } catch { return 0; } })
                .Where(n => n >= 1 && n <= all.Count).Select(n => all[n - 1]).ToList();
            // If the model picks nothing usable, the three newest meetings are used.
            if (chosen.Count == 0) chosen = all.Take(3).ToList();
        }

        var sb = new StringBuilder("QUESTION: " + question + "\n");
        for (var i = 0; i < chosen.Count; i++)
        {
            var x = chosen[i];
            // Meetings are renumbered here in chosen order, so these numbers need not match the
            // card numbers.
            sb.Append("\n=== MEETING " + (i + 1) + ": " + x.DisplayTitle + ", " + Day(x.CreatedAt) + (string.IsNullOrEmpty(x.Client) ? "" : ", about " + x.Client) + " ===\n");
            if (!string.IsNullOrEmpty(x.Summary)) sb.Append("Summary: " + x.Summary + "\n");
            sb.Append(x.TranscriptText(true) + "\n");
        }
        return await Api.Generate("You are " + Me + "'s assistant. You are given several recorded meetings and a question. Answer from these meetings only.\nSay which meeting (title and date) each fact comes from. If they do not say, say so plainly; never guess.\nUse plain, simple English, short sentences, short bullet points for lists, so it is easy to read or hear. Lead with the answer.\nPlain text only, \"- \" for bullets. Never use em dashes or en dashes.", sb.ToString(), Math.Min(150d, 25d + sb.Length / 300d));
    }

    public static async Task TranslateTranscript(Meeting m, string code)
    {
        // the wording comes from the spec, so it can be changed
        // without changing this program
        var instructions = MeetingSpec.Fill(MeetingSpec.Text("translateLines"), new Dictionary<string, string> { ["language"] = Languages.Name(code) });
        // Works in chunks of 80 lines: 170 lines are sent as 80, 80 and 10.
        var texts = m.Lines.Select(l => l.Text).ToList();
        var outText = new List<string>();
        // 80 lines at a time; a chunk that comes back short keeps its
        // own original lines rather than failing the whole thing.
        for (var i = 0; i < texts.Count;)
        {
            var chunk = texts.Skip(i).Take(80).ToList();
            var json = Account.Json.Serialize(chunk);
            // Time figure is 20 plus one per 200 JSON characters, capped at 120.
            var reply = await Api.Generate(instructions, json, Math.Min(120d, 20d + json.Length / 200d));
            var s = reply.IndexOf('['); var e = reply.LastIndexOf(']');
            List<string> back = null;
            try
            {
                var list = s < 0 || e <= s ? null : Account.Json.DeserializeObject(reply.Substring(s, e - s + 1)) as IList;
                // Non-string items in the reply become empty strings.
                back = list?.Cast<object>().Select(x => x as string ?? "").ToList();
            }
            catch { }
            // A reply of the wrong length keeps that chunk's original lines, so outText stays
            // aligned with m.Lines index for index.
            outText.AddRange(back != null && back.Count == chunk.Count ? back : chunk);
            i += 80;
        }
        // Set only after every chunk succeeds; an exception from Generate leaves the previous
        // translation untouched.
        m.TranslatedLines = outText;
        m.TranslatedInto = code;
    }

    public static async Task Draft(MeetingEmail e, Meeting m)
    {
        var instructions = MeetingSpec.Fill(MeetingSpec.Text("email"), new Dictionary<string, string> { ["me"] = Me, ["to"] = string.IsNullOrEmpty(e.To) ? "the person concerned" : e.To, ["about"] = e.About });
        var context = Context(m);
        var reply = await Api.Generate(instructions, context, Math.Min(90d, 20d + context.Length / 300d));
        var lines = reply.Replace("\r", "").Split('\n').ToList();
        // First line is the subject (the system prompt asks for exactly
        // this); if it is not there, fall back to the meeting's name.
        var subject = m.DisplayTitle;
        // "subject:" is 8 characters, which Substring(8) skips; the rest of the reply, trimmed,
        // becomes the draft body.
        if (lines.Count > 0 && lines[0].Trim().StartsWith("subject:", StringComparison.OrdinalIgnoreCase))
        {
            subject = lines[0].Trim().Substring(8).Trim();
            lines.RemoveAt(0);
        }
        e.Subject = subject;
        e.Draft = string.Join("\n", lines).Trim();
    }

    // The name before the colon on a decision or action, when the
    // colon comes within the first 24 characters; otherwise empty.
    internal static string Owner(string s)
    {
        var c = s.IndexOf(':');
        // A colon at index 0 or after index 24 gives no owner: "Sam: send deck" gives "Sam", ": x"
        // gives "".
        return c > 0 && c <= 24 ? s.Substring(0, c).Trim() : "";
    }

    /// <summary>
    /// A handover document for the people in the meeting, written in
    /// the given language.
    /// </summary>
    public static async Task<Handover> MakeHandover(Meeting m, string languageName)
    {
        // Default "Speaker " names and the recorder are left out of the audience; the client
        // stands in when nobody else is named.
        var names = m.Speakers.Select(m.Name).Where(n => !n.StartsWith("Speaker ") && !string.Equals(n, Me, StringComparison.OrdinalIgnoreCase)).ToList();
        if (names.Count == 0 && !string.IsNullOrEmpty(m.Client)) names.Add(m.Client);
        var audience = names.Count == 0 ? "the people who were in the meeting" : string.Join(", ", names);

        var instructions = MeetingSpec.Fill(MeetingSpec.Text("handover"), new Dictionary<string, string> { ["me"] = Me, ["audience"] = audience, ["language"] = languageName });
        var context = "MEETING: " + m.DisplayTitle + ", " + Day(m.CreatedAt) + "\n\nNOTES:\n" + m.NotesText(true) + "\n\nTRANSCRIPT:\n" + m.TranscriptText(true);
        // Context is cut to 150000 characters, which also caps the time figure: 30 + 375 is
        // limited to 120.
        if (context.Length > 150000) context = context.Substring(0, 150000);

        var j = JsonObject(await Api.Generate(instructions, context, Math.Min(120d, 30d + context.Length / 400d)));
        var h = new Handover
        {
            Subject = Api.Str(j, "subject") ?? m.DisplayTitle,
            Greeting = Api.Str(j, "greeting") ?? "Hi,",
            Intro = Api.Str(j, "intro") ?? "",
            Closing = Api.Str(j, "closing") ?? "",
            Signoff = Api.Str(j, "signoff") ?? ("Best,\n" + Me),
        };
        var sections = j.TryGetValue("sections", out var sv) ? sv as IList : null;
        foreach (var s in sections?.OfType<Dictionary<string, object>>() ?? Enumerable.Empty<Dictionary<string, object>>())
        {
            var items = Strings(s, "items");
            var title = Api.Str(s, "title");
            // Only the first section has its items grouped by owner; later sections keep the
            // model's order.
            if (title != null && items.Count > 0) h.Sections.Add((title, h.Sections.Count == 0 ? Grouped(items) : items));
        }
        return h;
    }

    /// <summary>
    /// Put each person's own items together. Within a person the order
    /// they were given is kept, and so is the order in which each person
    /// first appears, except that the person recording comes last.
    /// </summary>
    static List<string> Grouped(List<string> items)
    {
        var people = new List<string>();
        // Owners in order of first appearance, including "" for items with no owner.
        foreach (var i in items) if (!people.Contains(Owner(i))) people.Add(Owner(i));
        var me = people.FindIndex(p => string.Equals(p, Me, StringComparison.OrdinalIgnoreCase));
        if (me >= 0) { var mine = people[me]; people.RemoveAt(me); people.Add(mine); }
        // With Me as "Sam", items "Sam: x", "Bo: y", "Sam: z", "note" give owners Sam, Bo, ""
        // reordered to Bo, "", Sam, so the result is "Bo: y", "note", "Sam: x", "Sam: z".
        return people.SelectMany(p => items.Where(i => Owner(i) == p)).ToList();
    }
}
