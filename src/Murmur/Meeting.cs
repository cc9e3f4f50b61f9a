using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Murmur;

/// <summary>One recorded meeting and everything written from it, stored as meeting.json in its folder. A new Meeting is a new recording.</summary>
internal sealed class Meeting
{
    static readonly CultureInfo GB = CultureInfo.GetCultureInfo("en-GB");
    DateTime createdAt = DateTime.Now;

    // The date first so folders sort by age; the random tail keeps two meetings in one second apart.
    public string Id = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
    public string Title, SummaryTitle, Summary, Client, Style, Error, TranslatedInto;
    public string Status = "recording";
    public double Seconds;
    public bool CallSound;
    public bool HasAudio = true;
    public List<double> Bookmarks = new();
    public List<MeetingLine> Lines = new();
    public List<string> TranslatedLines;
    public List<string> Decisions = new(), Actions = new(), Numbers = new(), Questions = new(), Highlights = new();
    public List<MeetingTopic> Topics = new();
    public List<MeetingEvent> Events = new();
    public List<MeetingEmail> Emails = new();
    /// <summary>Names given by a person, and the service's guesses, both keyed by speaker id ("speaker_0").</summary>
    public Dictionary<string, string> Names = new(), Suggested = new();
    public List<ChatTurn> Chat = new();

    /// <summary>JavaScriptSerializer reads dates back as UTC; the meeting keeps local time, as it was recorded.</summary>
    public DateTime CreatedAt
    {
        get => createdAt;
        set => createdAt = value.Kind == DateTimeKind.Utc ? value.ToLocalTime() : value;
    }

    /// <summary>Speaker ids in the order they first speak.</summary>
    [ScriptIgnore]
    public List<string> Speakers => Lines.Select(l => l.Speaker).Distinct().ToList();

    [ScriptIgnore]
    public string DisplayTitle => string.IsNullOrWhiteSpace(Title) ? "Meeting on " + CreatedAt.ToString("ddd d MMM, HH:mm", GB) : Title;

    [ScriptIgnore]
    public string FileName
    {
        get
        {
            var bad = Path.GetInvalidFileNameChars().Concat(new[] { ':', '/', '\\', '*', '?', '"', '<', '>', '|' });
            var s = new string(DisplayTitle.Select(c => bad.Contains(c) ? '-' : c).ToArray()).Trim(' ', '.');
            return s.Length == 0 ? "Meeting" : s;
        }
    }

    public string Name(string speaker) => Names.TryGetValue(speaker, out var n) && !string.IsNullOrWhiteSpace(n) ? n : Number(speaker);

    /// <summary>"speaker_0" is "Speaker 1": people count from one.</summary>
    public static string Number(string speaker)
    {
        var i = (speaker ?? "").LastIndexOf('_');
        return i >= 0 && int.TryParse(speaker.Substring(i + 1), out var n) ? "Speaker " + (n + 1) : speaker;
    }

    /// <summary>245 seconds is "4:05"; an hour or more is "1:02:03".</summary>
    public static string Clock(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
    }

    /// <summary>With named, a given name stands where the notes say "Speaker N".</summary>
    string Named(string text, bool named) => !named ? text : Regex.Replace(text ?? "", @"\bSpeaker (\d+)\b", x =>
        Names.TryGetValue("speaker_" + (int.Parse(x.Groups[1].Value) - 1), out var n) && !string.IsNullOrWhiteSpace(n) ? n : x.Value);

    public string TranscriptText(bool named) =>
        string.Join("\n", Lines.Select(l => "[" + Clock(l.Start) + "] " + (named ? Name(l.Speaker) : Number(l.Speaker)) + ": " + l.Text));

    /// <summary>The notes as headed sections: the summary paragraph, then each list and topic as "- " lines. Empty ones are left out.</summary>
    public List<(string, List<string>)> Sections(bool named)
    {
        var all = new List<(string, List<string>)>();
        void Add(string heading, IEnumerable<string> lines, bool bullets)
        {
            var l = lines.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => (bullets ? "- " : "") + Named(s, named)).ToList();
            if (l.Count > 0) all.Add((heading, l));
        }
        Add("Summary", new[] { Summary }, false);
        Add("Decisions", Decisions, true);
        Add("Actions", Actions, true);
        Add("Numbers", Numbers, true);
        Add("Questions", Questions, true);
        Add("Highlights", Highlights, true);
        foreach (var t in Topics) Add(Named(t.Title, named), t.Points, true);
        return all;
    }

    public string NotesText(bool named) =>
        string.Join("\n\n", Sections(named).Select(s => s.Item1 + "\n" + string.Join("\n", s.Item2)));
}

internal sealed class MeetingLine
{
    public string Speaker, Text;
    public double Start;
}

internal sealed class MeetingTopic
{
    public string Title;
    public List<string> Points = new();
}

internal sealed class MeetingEmail
{
    public string To, About, Subject, Draft;
}

internal sealed class ChatTurn
{
    public string Question, Answer;
}

/// <summary>A date the meeting mentioned. Date is yyyy-MM-dd; Time is HH:mm, or "" for all day.</summary>
internal sealed class MeetingEvent
{
    static readonly CultureInfo GB = CultureInfo.GetCultureInfo("en-GB");
    public string Title, Date, Time = "", Note = "";
    public int Minutes = 60;

    /// <summary>The time of day, or null for all day.</summary>
    TimeSpan? At => DateTime.TryParseExact(Time ?? "", "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t.TimeOfDay : (TimeSpan?)null;

    DateTime? Start => DateTime.TryParseExact(Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d + (At ?? TimeSpan.Zero) : (DateTime?)null;

    bool AllDay => At == null;

    [ScriptIgnore]
    public string When => Start is DateTime s ? s.ToString(AllDay ? "ddd d MMM yyyy" : "ddd d MMM yyyy, HH:mm", GB) : Date;

    /// <summary>A Google Calendar link that opens a new event, not yet saved; null when the date does not parse.</summary>
    [ScriptIgnore]
    public string CalendarUrl
    {
        get
        {
            if (!(Start is DateTime s)) return null;
            var dates = AllDay
                ? s.ToString("yyyyMMdd") + "/" + s.AddDays(1).ToString("yyyyMMdd")
                : s.ToString("yyyyMMdd'T'HHmmss") + "/" + s.AddMinutes(Minutes).ToString("yyyyMMdd'T'HHmmss");
            return "https://calendar.google.com/calendar/render?action=TEMPLATE&text=" + Uri.EscapeDataString(Title ?? "")
                   + "&dates=" + dates + "&details=" + Uri.EscapeDataString(Note ?? "");
        }
    }
}
