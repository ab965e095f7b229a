using System.Text.Json;
using System.Text.Json.Nodes;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A quest with its ids factored out: `{param}` placeholders in the body, filled in at the
/// point of use. One template per pattern (the p2 wave, the mailed bow, the poked window),
/// so a board's four p2 waves are four <see cref="QuestDef"/> rows of four names and arcs
/// rather than four copies of a twelve-line body. Only quests use templates; a named actor
/// names its quests directly. The filled-in quest gets its id the same way its whole body
/// always got it (the file declares it; a name-book replaces the number, as the cooked
/// content does; a test's template fills the id in).
/// </summary>
public sealed record QuestTemplateDef : IDef
{
    public const string TypeName = "quest_template";
    public const string TemplateField = "template";
    public const string ArgsField = "args";

    public QuestTemplateDef(string Id, IReadOnlyList<KeyValuePair<string, string>> Params, string Body)
    {
        this.Id = Id;
        this.Params = Params;
        this.Body = Body;
        // Hash is computed once, from Id only. A with-expression that sets a new Id copies the old
        // Hash.
        Hash = ContentId.Hash(Id);
    }

    public string Id { get; init; }
    /// <summary>The parameter names, each with its default canonical, in name order.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Params { get; init; }
    /// <summary>The quest body as canonical JSON with {param} placeholders in string
    /// positions.</summary>
    public string Body { get; init; }
    public uint Hash { get; }

    /// <summary>
    /// The layout is: id, param count, each name then its default, then the body. Parse sorts the
    /// params and re-serializes the values, so two files that differ only in key order or spacing
    /// write the same bytes.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteInt32(Params.Count);
        foreach ((string n, string d) in Params) { w.WriteString(n); w.WriteString(d); }
        w.WriteString(Body);
    }

    /// <summary>
    /// {"id":"pack:x","params":{"band":4,...},"quest":{...the quest body, {name} where
    /// a value varies...}}. The body carries no id, base or template (the quest that
    /// uses it gives its id).
    /// </summary>
    public static QuestTemplateDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "params", "quest");
        string id = DefJson.Str(e, "id");
        if (!ContentId.IsValid(id)) { throw new SimFormatException($"quest template id '{id}' is not <pack>:<name>"); }
        var ps = new List<KeyValuePair<string, string>>();
        // Params are optional. Without them the template has an empty list.
        if (e.TryGetProperty("params", out JsonElement pv))
        {
            if (pv.ValueKind != JsonValueKind.Object)
            {
                throw new SimFormatException($"{id}: params must be an object of name to default");
            }
            foreach (JsonProperty p in pv.EnumerateObject())
            {
                if (!QuestTemplates.IsParamName(p.Name))
                {
                    throw new SimFormatException($"{id}: param '{p.Name}' must be lowercase letters, digits and _");
                }
                // Each default is kept as re-serialized JSON text of any kind. For example,
                // "band": 4 is stored as 4 and a string keeps its quotes. A JSON null becomes the
                // text null.
                ps.Add(new KeyValuePair<string, string>(p.Name, JsonNode.Parse(p.Value.GetRawText())?.ToJsonString() ?? "null"));
            }
            // Ordinal sorting by name makes the order independent of the file and of culture.
            ps.Sort(static (a, b) => string.CompareOrdinal(a.Key, b.Key));
        }
        if (!e.TryGetProperty("quest", out JsonElement qv) || qv.ValueKind != JsonValueKind.Object)
        {
            throw new SimFormatException($"{id}: quest must be an object (the quest body with {{param}} placeholders)");
        }
        if (qv.TryGetProperty("id", out _) || qv.TryGetProperty(TemplateField, out _) ||
            qv.TryGetProperty("base", out _))
        {
            throw new SimFormatException($"{id}: the quest body takes no id, template or base (the quest that uses it gives its id)");
        }
        // The body is re-serialized here so the file's formatting never reaches Body. It cannot be
        // null because qv is an object.
        string body = JsonNode.Parse(qv.GetRawText())!.ToJsonString();
        var t = new QuestTemplateDef(id, ps, body);
        // Placeholders are checked against the built template, after the params are sorted.
        QuestTemplates.CheckPlaceholders(t);
        return t;
    }
}
