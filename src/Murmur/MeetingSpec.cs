using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Murmur;

/// <summary>The wording of every request about a meeting, and the note styles, read from meeting-spec.json beside the program so they can change without changing the program.</summary>
internal static class MeetingSpec
{
    static readonly Dictionary<string, object> Spec = Api.ParseObject(
        File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "meeting-spec.json")));

    /// <summary>Each style's label and the extra text it adds to the summary request, "auto" first.</summary>
    public static readonly Dictionary<string, (string Label, string Extra)> Styles =
        ((Spec.TryGetValue("styles", out var s) ? s as IList : null)?.OfType<Dictionary<string, object>>() ?? Enumerable.Empty<Dictionary<string, object>>())
        .ToDictionary(x => Api.Str(x, "id"), x => (Api.Str(x, "label"), Api.Str(x, "extra") ?? ""));

    public static string Text(string name) => Api.Str(Spec, name) ?? "";

    public static string StyleLabel(string id) => Styles.TryGetValue(id, out var s) ? s.Label : id;

    public static string StyleExtra(string id) => Styles.TryGetValue(id, out var s) ? s.Extra : "";

    /// <summary>Puts each value where its {{name}} stands.</summary>
    public static string Fill(string template, Dictionary<string, string> values) =>
        values.Aggregate(template ?? "", (t, v) => t.Replace("{{" + v.Key + "}}", v.Value ?? ""));
}
