using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Murmur;

/// <summary>Sign-in with the Murmur service, and the requests that carry its token.</summary>
internal static class Account
{
    /// <summary>One serializer for settings, meetings and the service; long transcripts need far more than its default limit.</summary>
    public static readonly JavaScriptSerializer Json = new() { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };

    public static bool IsSignedIn => Settings.Token.Length > 0;
    public static string Email => IsSignedIn && Settings.Email.Length > 0 ? Settings.Email : null;

    public static void SignOut()
    {
        Settings.Token = "";
        Log.Write("signed out");
    }

    /// <summary>A POST to {Server}/api/{name}, with the bearer token when signed in.</summary>
    public static Task<HttpRequestMessage> Request(string name)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Settings.Server.TrimEnd('/') + "/api/" + name);
        if (IsSignedIn) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Settings.Token);
        return Task.FromResult(req);
    }

    /// <summary>The service's refusals, as something a person can act on: signed out (401), no credit (402), not allowed (403) and too many requests (429). Null for anything else.</summary>
    public static FriendlyException Refusal(int status, string body)
    {
        if (status != 401 && status != 402 && status != 403 && status != 429) return null;
        var j = Api.ParseObject(body);
        var message = Api.Str(j, "message");
        if (string.IsNullOrWhiteSpace(message))
            message = status == 401 ? "Please sign in to Murmur again."
                : status == 402 ? "Your Murmur plan has run out."
                : status == 403 ? "Your account can't do that."
                : "Murmur is busy. Please wait a moment and try again.";
        return new FriendlyException(message, status, Api.Str(j, "error"));
    }

    /// <summary>Asks the service to email a sign-in code.</summary>
    public static async Task SendCode(string email) => await Post("sign-in/code", new Dictionary<string, object> { ["email"] = email });

    /// <summary>Trades the emailed code for a token, keeps it, and returns the person's name.</summary>
    public static async Task<string> Verify(string email, string code)
    {
        var j = await Post("sign-in/verify", new Dictionary<string, object> { ["email"] = email, ["code"] = code });
        var token = Api.Str(j, "token");
        if (string.IsNullOrEmpty(token)) throw new FriendlyException("Murmur could not sign you in. Please try again.");
        Settings.Email = Api.Str(j, "email") ?? email;
        Settings.Token = token;
        Log.Write("signed in");
        return Api.Str(j, "name") ?? "";
    }

    static async Task<Dictionary<string, object>> Post(string name, Dictionary<string, object> body)
    {
        var req = await Request(name);
        req.Content = new StringContent(Json.Serialize(body), Encoding.UTF8, "application/json");
        var (status, text) = await Api.Send(Api.Http, req, "sign-in");
        var j = Api.ParseObject(text);
        if (status == 200) return j;
        throw Refusal(status, text)
              ?? new FriendlyException(Api.Str(j, "message") ?? "That didn't work (error " + status + "). Please try again.", status, Api.Str(j, "error"));
    }
}
