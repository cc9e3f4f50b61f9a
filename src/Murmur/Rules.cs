namespace Murmur;

/// <summary>Small text rules applied to what the services send back.</summary>
internal static class Rules
{
    /// <summary>Models like to put a whole reply in quotes. "Hello there" becomes Hello there; a quote that only opens or closes the text stays.</summary>
    public static string WithoutWrappingQuotes(string text)
    {
        var t = (text ?? "").Trim();
        foreach (var (open, close) in new[] { ('"', '"'), ('“', '”'), ('\'', '\''), ('‘', '’') })
            if (t.Length >= 2 && t[0] == open && t[t.Length - 1] == close) return t.Substring(1, t.Length - 2).Trim();
        return t;
    }
}
