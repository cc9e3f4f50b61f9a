using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Murmur;

/// <summary>The Murmur service's speech-to-text and AI text.</summary>
internal static class Api
{
    /// <summary>For short calls; each call sets its own time limit.</summary>
    internal static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>For uploads that can take many minutes, such as a long meeting.</summary>
    public static readonly HttpClient LongHttp = new() { Timeout = TimeSpan.FromMinutes(60) };

    public static Dictionary<string, object> ParseObject(string json)
    {
        try { return Account.Json.DeserializeObject(json ?? "") as Dictionary<string, object> ?? new Dictionary<string, object>(); }
        catch { return new Dictionary<string, object>(); }
    }

    public static string Str(Dictionary<string, object> obj, string key) =>
        obj != null && obj.TryGetValue(key, out var v) ? v as string : null;

    /// <summary>Opens the connection to the service before it is needed, so the real request finds it ready.</summary>
    public static void Prewarm()
    {
        _ = Task.Run(async () =>
        {
            try { using (await Http.GetAsync(Settings.Server.TrimEnd('/') + "/api/version")) { } }
            catch (Exception e) { Log.Write("prewarm: " + e.Message); }
        });
    }

    /// <summary>AI text from the instructions and the input, waiting at most the seconds given.</summary>
    public static async Task<string> Generate(string instructions, string input, double seconds)
    {
        var req = await Account.Request("murmur-ai");
        req.Content = new StringContent(Account.Json.Serialize(new Dictionary<string, object> { ["instructions"] = instructions, ["input"] = input }),
            Encoding.UTF8, "application/json");
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(seconds)))
        {
            try { return Reply(await Send(Http, req, "ai", cts.Token), "ai", "The AI"); }
            catch (OperationCanceledException)
            {
                Log.Write("ai: no answer in " + seconds + " s");
                throw new FriendlyException("The AI took too long to answer. Please try again.");
            }
        }
    }

    /// <summary>The status and text of the reply; a failed connection is a message to check the internet.</summary>
    internal static async Task<(int, string)> Send(HttpClient http, HttpRequestMessage req, string what, CancellationToken token = default)
    {
        try
        {
            var resp = await http.SendAsync(req, token);
            return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync());
        }
        catch (Exception e) when (!(e is OperationCanceledException && token.IsCancellationRequested))
        {
            Log.Write(what + ": " + e.Message);
            throw new FriendlyException("Murmur could not reach its service. Please check your internet and try again.");
        }
    }

    /// <summary>The reply's text; the service's refusal, or a message with the error's number, for any other status.</summary>
    static string Reply((int Code, string Text) reply, string what, string who)
    {
        var refusal = Account.Refusal(reply.Code, reply.Text);
        if (refusal != null) throw refusal;
        if (reply.Code == 200) return Str(ParseObject(reply.Text), "text") ?? "";
        Log.Write(what + " " + reply.Code + ": " + reply.Text.Substring(0, Math.Min(300, reply.Text.Length)));
        throw new FriendlyException(who + " had a problem (error " + reply.Code + "). Please try again.");
    }

    /// <summary>The words of one dictation: raw 16 kHz mono 16-bit PCM, in the same form as a meeting's upload.</summary>
    public static async Task<string> Transcribe(byte[] pcm, bool tidy)
    {
        var boundary = "Boundary-" + Guid.NewGuid().ToString("N");
        var body = new MemoryStream();
        void Put(string s) { var b = Encoding.UTF8.GetBytes(s); body.Write(b, 0, b.Length); }
        void Field(string name, string value) =>
            Put("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + name + "\"\r\n\r\n" + value + "\r\n");
        Field("model_id", "scribe_v2");
        Field("diarize", "false");
        Field("tag_audio_events", "false");
        Field("file_format", "pcm_s16le_16");
        Field("no_verbatim", tidy ? "true" : "false");
        Put("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"dictation.pcm\"\r\nContent-Type: application/octet-stream\r\n\r\n");
        body.Write(pcm, 0, pcm.Length);
        Put("\r\n--" + boundary + "--\r\n");

        var req = await Account.Request("murmur-stt");
        req.Content = new ByteArrayContent(body.ToArray());
        req.Content.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + boundary);
        return Reply(await Send(LongHttp, req, "stt"), "stt", "The speech service");
    }

    /// <summary>The AI tidy: punctuation and clear sentences, with what was said left as it was.</summary>
    public static async Task<string> CleanUp(string text)
    {
        var tidied = await Generate(
            "The text is dictated speech. Add punctuation and capitals, remove filler words and false starts, and fix obvious mistakes of the speech recogniser. " +
            "Do not change the meaning, add anything, answer it or comment on it. Reply with the tidied text only.",
            text, Math.Min(30, 5 + text.Length / 80.0));
        return Rules.WithoutWrappingQuotes(tidied);
    }
}
