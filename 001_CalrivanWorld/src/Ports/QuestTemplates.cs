using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Parameterised quest shapes. Many NPCs want the same thing, so a template holds the shape once and
/// each quest fills in its own values.
/// </summary>
public static class QuestTemplates
{
    /// <summary>A placeholder name — a lower-case letter, then letters, digits and underscores. "{required}"; not "{x" left open or "{}" left empty.</summary>
    public static bool IsParamName(string s)
    {
        // Only one trailing '\n' is dropped, so "\r\n" still leaves a '\r' that fails the name
        // check.
        var n = s.Length > 0 && s[^1] == '\n' ? s.Length - 1 : s.Length;    // a key that arrived off a file of keys
        // The name must run to the very end, so "a b", "1a" and "Ab" fail; an empty string gives n
        // = 0 and fails too.
        return n > 0 && NameEnd(s, 0) == n;
    }

    private static int NameEnd(string s, int i)
    {
        // Returns i itself when no name starts here, so callers spot "no name" as end == start.
        if (i >= s.Length || s[i] is < 'a' or > 'z') return i;
        var j = i + 1;
        while (j < s.Length && s[j] is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_') j++;
        return j;
    }

    /// <summary>Every {name} in a string — where it opens, how far it runs, the name.</summary>
    internal static List<(int Start, int Len, string Name)> Placeholders(string s)
    {
        var found = new List<(int Start, int Len, string Name)>();
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] != '{') continue;
            var end = NameEnd(s, i + 1);
            // Skips "{}", a brace left open at the end, and a name not closed by '}', such as
            // "{a-b}"; none of these counts as a placeholder.
            if (end == i + 1 || end >= s.Length || s[end] != '}') continue;
            // Len counts both braces: "x{hp}" yields (1, 4, "hp").
            found.Add((i, end - i + 1, s[(i + 1)..end]));
            // Resumes after the '}', because the loop's i++ steps past it.
            i = end;
        }
        return found;
    }

    /// <summary>Every body key's {placeholder}s are exactly the body's declared params — one never spelt and one never named are both a typo that would ship as silence.</summary>
    internal static void CheckPlaceholders(QuestTemplateDef d)
    {
        var used = new SortedSet<string>(StringComparer.Ordinal);
        // Only string values are searched; object keys are never read here, and Fill never fills
        // them.
        Walk(JsonNode.Parse(d.Body)!, used);

        var declared = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (name, _) in d.Params) declared.Add(name);

        // Names go through sorted sets, so the first error reported and the listed params are the
        // same on every run.
        foreach (var u in used)
            if (!declared.Contains(u))
                throw new SimFormatException($"{d.Id}: placeholder {{{u}}} is not a param ({string.Join(", ", declared)})");
        foreach (var p in declared)
            if (!used.Contains(p))
                throw new SimFormatException($"{d.Id}: param '{p}' is never used in the quest body");
    }

    private static void Walk(JsonNode n, SortedSet<string> used)
    {
        switch (n)
        {
            case JsonObject o:
                foreach (var (_, child) in o)
                    if (child is not null) Walk(child, used);
                break;
            case JsonArray a:
                foreach (var child in a)
                    if (child is not null) Walk(child, used);
                break;
            case JsonValue v:
                if (!v.TryGetValue<string>(out var s)) return;
                foreach (var (_, _, name) in Placeholders(s)) used.Add(name);
                break;
        }
    }

    /// <summary>
    /// `{template, args}` becomes body with args in it, plus whatever else the document set at its top
    /// level (an `id`, say, if authored rather than minted).
    /// </summary>
    public static JsonElement Expand(string id, QuestTemplateDef template, JsonElement args, JsonElement own)
    {
        // Defaults first — an author writes what differs, and a param is optional exactly when it has one.
        var values = new SortedDictionary<string, JsonNode?>(StringComparer.Ordinal);
        // A default written as JSON null parses to null, which marks the param as required.
        foreach (var (name, json) in template.Params) values[name] = JsonNode.Parse(json);

        var given = new SortedSet<string>(StringComparer.Ordinal);
        // Undefined means the document had no args at all, so every default stands.
        if (args.ValueKind is not JsonValueKind.Undefined)
        {
            if (args.ValueKind is not JsonValueKind.Object)
                throw new SimFormatException($"content: '{id}': args must be an object");
            foreach (var arg in args.EnumerateObject())
            {
                if (!values.ContainsKey(arg.Name))
                    throw new SimFormatException($"content: '{id}': template '{template.Id}' has no param '{arg.Name}' ({string.Join(", ", values.Keys)})");
                values[arg.Name] = JsonNode.Parse(arg.Value.GetRawText());   // an arg replaces a default whole — two lists would not blend
                given.Add(arg.Name);
            }
        }

        // An arg given explicitly as null counts as supplied; only an absent arg with a null
        // default is missing.
        foreach (var (name, value) in values)
            if (value is null && !given.Contains(name))
                throw new SimFormatException($"content: '{id}': template '{template.Id}' needs arg '{name}'");

        var body = JsonNode.Parse(template.Body)!;
        var filled = Fill(body, values, id, template.Id)!.AsObject();

        // The instance's own keys win — the escape hatch over the template.
        var merged = new JsonObject { ["id"] = id };
        // A node can belong to only one parent, and these already belong to filled, so each is
        // cloned.
        foreach (var (k, v) in filled) merged[k] = v?.DeepClone();
        if (own.ValueKind is JsonValueKind.Object)
            foreach (var p in own.EnumerateObject())
                if (p.Name is not ("template" or "args")) merged[p.Name] = JsonNode.Parse(p.Value.GetRawText());

        // Clone lets the element outlive the document that the using statement disposes.
        using var doc = JsonDocument.Parse(merged.ToJsonString());
        return doc.RootElement.Clone();
    }

    private static JsonNode? Fill(JsonNode n, SortedDictionary<string, JsonNode?> values, string id, string template) => n switch
    {
        JsonObject o => new JsonObject(o.Select(kv => new KeyValuePair<string, JsonNode?>(kv.Key, Fill(kv.Value!, values, id, template)))),
        JsonArray a => new JsonArray(a.Select(e => Fill(e!, values, id, template)).ToArray()),

        // A whole string being one placeholder is how a param becomes anything that is not text — a
        // number, a list, an object all arrive with their shape.
        JsonValue v when v.TryGetValue<string>(out var s) && Placeholders(s) is [var whole] && whole.Start == 0 && whole.Len == s.Length
            => values[whole.Name]?.DeepClone(),

        // A placeholder in the middle is text around it.
        JsonValue v when v.TryGetValue<string>(out var s) => Interpolate(s, values, id, template),

        _ => n?.DeepClone(),
    };

    private static JsonNode Interpolate(string s, SortedDictionary<string, JsonNode?> values, string id, string template)
    {
        var spans = Placeholders(s);
        // The string is returned as a fresh value even with no placeholders, because the caller
        // builds a new tree.
        if (spans.Count is 0) return JsonValue.Create(s)!;

        var sb = new StringBuilder();
        var at = 0;
        foreach (var (start, len, name) in spans)
        {
            sb.Append(s, at, start - at);
            var v = values[name];
            // "Slay {n} wolves" with n = 3 gives "Slay 3 wolves"; 2.5, true, a list or null all
            // throw.
            if (v is JsonValue jv && (jv.TryGetValue<string>(out var text)
                                      || jv.TryGetValue<long>(out var n) && (text = n.ToString(CultureInfo.InvariantCulture)) is not null))
                sb.Append(text);
            else
                throw new SimFormatException($"content: '{id}': {{{name}}} sits inside a string in template '{template}', so its arg must be a string or an integer");
            at = start + len;
        }
        sb.Append(s, at, s.Length - at);
        return JsonValue.Create(sb.ToString())!;
    }
}
