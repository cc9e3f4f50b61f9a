using System;
using System.Linq;

namespace Murmur;

/// <summary>The languages Murmur reads aloud and types in.</summary>
internal static class Languages
{
    public static readonly (string, string)[] All =
    {
        ("en", "English"), ("es", "Spanish"), ("fr", "French"), ("de", "German"),
        ("nl", "Dutch"), ("it", "Italian"), ("pt", "Portuguese"), ("ru", "Russian"),
    };

    // Short words that are common in one language and rare in the others, in the order of All.
    static readonly string[][] Common =
    {
        new[] { "the", "and", "is", "are", "you", "that", "of", "to", "it", "with", "this", "what", "have" },
        new[] { "el", "los", "las", "es", "y", "que", "por", "para", "con", "una", "pero", "muy", "está" },
        new[] { "le", "les", "est", "et", "je", "vous", "nous", "une", "avec", "pour", "pas", "c'est", "dans" },
        new[] { "der", "die", "das", "und", "ist", "ich", "nicht", "mit", "ein", "eine", "sie", "wir", "auch" },
        new[] { "de", "het", "een", "en", "is", "ik", "niet", "met", "van", "dat", "wij", "ook", "zijn" },
        new[] { "il", "di", "che", "è", "e", "non", "per", "una", "sono", "gli", "della", "anche", "con" },
        new[] { "o", "os", "que", "não", "é", "uma", "com", "para", "em", "você", "está", "mas", "muito" },
        new[] { "и", "в", "не", "что", "на", "я", "с", "это", "он", "как", "мы", "вы", "но" },
    };

    public static string Name(string code) => All.FirstOrDefault(l => l.Item1 == code).Item2 ?? code;

    /// <summary>The listed language whose common words the text uses most; "en" when none is used.</summary>
    public static string Guess(string text)
    {
        var words = (text ?? "").ToLowerInvariant()
            .Split(new[] { ' ', '\n', '\r', '\t', ',', '.', '!', '?', ';', ':', '"', '(', ')' }, StringSplitOptions.RemoveEmptyEntries);
        string best = "en";
        int bestCount = 0;
        for (int i = 0; i < All.Length; i++)
        {
            int count = words.Count(w => Common[i].Contains(w));
            // Strictly more, so a tie keeps the language listed first.
            if (count > bestCount) { best = All[i].Item1; bestCount = count; }
        }
        return best;
    }

    /// <summary>Instructions for a translation that is then read aloud.</summary>
    public static string TranslateInto(string name) =>
        "Translate the text into " + name + ". It will be read aloud, so write it as natural spoken " + name +
        ". Reply with the translation only: no notes, no quotes, no introduction.";

    /// <summary>Instructions for dictated words that are typed in another language.</summary>
    public static string DictateInto(string name) =>
        "The text is dictated speech. Write what was said in " + name + ", with correct punctuation, as the person would have typed it. " +
        "Keep names, numbers and meaning exactly. Reply with the " + name + " text only: no notes, no quotes, no introduction.";
}
