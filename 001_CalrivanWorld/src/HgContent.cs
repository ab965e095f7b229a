/*
 * Finds the content packs folder, loads every pack's defs into a DefDb through the module schemas,
 * and then checks the result for cross-def consistency. Loading runs in two passes. The first
 * parses each def with its schema and records its raw JSON document, putting a VariantStub in
 * place of any def that names a base or a quest template. ResolveTemplates and then
 * ResolveVariants build expanded documents keyed by module, type and id; if any were produced, a
 * second DefLoader pass parses those documents in place of the sources. The typed accessors read
 * tables out of a finished DefDb by module id, and Shipped holds a lazily loaded DefDb for the
 * packs DefaultRoot finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obririx.Sim.Kernel;
using Calrivan.World.Modules;
using Calrivan.World.Ports;

namespace Calrivan.World;

/// <summary>
/// The shipped content: loads the DATA packs into a <see cref="DefDb"/>, and serves the
/// typed tables each module asked for in its schema.
/// </summary>
public static class HgContent
{
    public const string PacksFolder = "packs";
    public const string BaseField = "base";
    public const string ClientField = "client";
    /// <summary>
    /// Loaded on the first read of Shipped; a Lazy&lt;T&gt; built from a factory is thread-safe by
    /// default, so concurrent first reads share one load, and an exception from Load is cached and
    /// rethrown on later reads.
    /// </summary>
    static readonly Lazy<DefDb> s_shipped = new(() => Load(DefaultRoot()));
    /// <summary>
    /// Module id that UsesTemplate and Instance compare against; defs in any other module never use
    /// templates.
    /// </summary>
    static readonly string QuestsModuleId = "quests";

    public static DefDb Shipped => s_shipped.Value;

    /// <summary>Walks up from the app's base directory until it finds a <c>packs</c> dir
    /// that holds <c>base/pack.json</c>.</summary>
    public static string DefaultRoot()
    {
        string start = AppContext.BaseDirectory;
        // Starts at the base directory itself and climbs one parent at a time up to the filesystem
        // root: from a/b/c it tries a/b/c/packs, then a/b/packs, then a/packs, and returns the
        // packs folder itself, not its parent.
        for (DirectoryInfo? d = new(start); d != null; d = d.Parent)
        {
            string root = Path.Combine(d.FullName, PacksFolder);
            if (File.Exists(Path.Combine(root, "base", "pack.json"))) return root;
        }
        // Reached only when no directory on the way up holds packs/base/pack.json.
        throw new DirectoryNotFoundException("content packs: no packs/base/pack.json at or above " + start);
    }

    /// <summary>Loads a packs root into a <see cref="DefDb"/>: discover the packs, parse
    /// every def into its module's table, then check content consistency.</summary>
    public static DefDb Load(string packsRoot)
    {
        IReadOnlyList<PackManifest> packs = PackLoader.Discover(packsRoot);
        // Variants and templates are fully resolved here, before Check runs, so Check sees only
        // expanded defs.
        DefDb defs = LoadResolvingVariants(packs,
                                           Simulation.DefSchemas(HgWorld.Modules()));
        Check(defs);
        return defs;
    }

    // ---- the typed tables modules and tools actually read ------------------------
    public static IReadOnlyList<ItemDef> Items(DefDb defs) => defs.All<ItemDef>("loadout");

    public static IReadOnlyList<QuestDef> Quests(DefDb defs) => defs.All<QuestDef>("quests");
    
    public static IReadOnlyList<RecipeDef> Recipes(DefDb defs) => defs.All<RecipeDef>("crafting");

    public static IReadOnlyList<PlaceDef> Places(DefDb defs) => defs.All<PlaceDef>("discovery");

    public static IReadOnlyList<MonsterSpeciesDef> Species(DefDb defs) => defs.All<MonsterSpeciesDef>("monsters");

    public static ReactionBook Reactions(DefDb defs) => new(defs.All<ReactionDef>("combat"));

    public static IReadOnlyList<VendorDef> Vendors(DefDb defs) => defs.All<VendorDef>("vendors");

    public static IReadOnlyList<NpcDef> Npcs(DefDb defs) => defs.All<NpcDef>("npcs");

    public static RunModifierBook RunModifiers(DefDb defs) =>
        new(defs.All<RunModifierDef>("descent"));
    
    /// <summary>
    /// Linear scan of the descent module's economy defs; returns the first whose id is exactly
    /// equal, or null when none matches.
    /// </summary>
    public static RunEconomyDef? RunEconomy(DefDb defs, string id)
    {
        foreach (RunEconomyDef d in defs.All<RunEconomyDef>("descent")) if (d.Id == id) return d;
        return null;
    }

    /// <summary>Cross-def consistency, run right after the parsers: id hashes unique per
    /// type, every id in the namespace of the pack that first defines it, attack tables
    /// buildable, moveset codes unique, weapon families known, and each module's own
    /// consistency check.</summary>
    public static void Check(DefDb defs)
    {
        CheckType<MonsterSpeciesDef>(defs, "monsters", "species", d => d.Hash);
        CheckType<AttackDef>(defs, "monsters", "attack", d => d.Hash);
        // Building these three tables is the validation of attack content; results are discarded,
        // and any InvalidOperationException is rethrown as a SimFormatException prefixed "content:
        // ", the type every other check here throws.
        try
        {
            _ = AttackCodes.For(defs);
            _ = MonsterAttackTable.For(defs);
            _ = AttackSteps.For(defs);
        }
        catch (InvalidOperationException exception)
        {
            throw new SimFormatException("content: " + exception.Message);
        }

        CheckType<StatRulesDef>(defs, "stats", "stat rules", d => d.Hash);
        CheckType<WeaponFamilyDef>(defs, "stats", "weapon family", d => d.Hash);
        CheckType<AttackStepDef>(defs, "stats", "attack step", d => d.Hash);
        // Ordinal set of weapon family ids, used below to check the family each item names.
        var families = new SortedSet<string>(defs.All<WeaponFamilyDef>("stats").Select(d => d.Id),
                                             System.StringComparer.Ordinal);
        // Each moveset code may belong to at most one weapon family; families with no moveset are
        // skipped. If two families both carry code 3, the second one reached throws.
        var movesetCodes = new SortedSet<int>();
        foreach (WeaponFamilyDef family in defs.All<WeaponFamilyDef>("stats"))
        {
            MovesetDef? moveset = family.Moveset;
            if (moveset != null && !movesetCodes.Add(moveset.Code))
                throw new SimFormatException($"content: weapon family '{family.Id}' reuses moveset code {moveset.Code}");
        }

        // Items with no family pass; a named family must match a stats weapon family id exactly.
        foreach (var item in defs.All<ItemDef>("loadout"))
            if (item.Family is { } fam && !families.Contains(fam))
                throw new SimFormatException($"content: item '{item.Id}' names unknown weapon family '{fam}'");
        // Each module's own CheckDefs then runs in this order, and the first to throw stops the
        // rest.
        Calrivan.World.Modules.LootModule.CheckDefs(defs);
        NpcsModule.CheckDefs(defs);
        VendorsModule.CheckDefs(defs);
        MarketModule.CheckDefs(defs);
        BankModule.CheckDefs(defs);
        QuestsModule.CheckDefs(defs);
        DiscoveryModule.CheckDefs(defs);
        SkillsModule.CheckDefs(defs);
        DungeonModule.CheckDefs(defs);
        DescentModule.CheckDefs(defs);
    }

    /// <summary>A dungeon's tiers in ascending order.</summary>
    public static IReadOnlyList<DungeonTierDef> DungeonTiers(DefDb defs, uint dungeon)
    {
        // An unknown dungeon hash yields an empty list rather than an error.
        var list = new List<DungeonTierDef>();
        foreach (DungeonTierDef d in defs.All<DungeonTierDef>("dungeon"))
            if (d.DungeonHash == dungeon) list.Add(d);
        list.Sort((a, b) => a.Tier.CompareTo(b.Tier));
        return list;
    }

    public static IReadOnlyList<MarketDef> Markets(DefDb defs) => defs.All<MarketDef>("market");

    // ---- cross-def consistency ---------------------------------------------------
    internal static void CheckType<T>(DefDb defs, string module, string what, Func<T, uint> hash)
        where T : class, IDef
    {
        // Maps each id hash to the first id that produced it, so a collision message can name both
        // ids.
        var codes = new SortedDictionary<uint, string>();
        foreach (T d in defs.All<T>(module))
        {
            // The namespace check runs before the hash check, so a misplaced id is reported even
            // if its hash is unique.
            CheckNamespace(defs.ProvenanceOf<T>(module, d.Id), d.Id);
            if (!codes.TryAdd(hash(d), d.Id))
                throw new SimFormatException($"content: {what} '{d.Id}' and '{codes[hash(d)]}' have the same id hash");
        }

        codes.Clear();
        foreach (ItemDef item in defs.All<ItemDef>("loadout"))
        {
            CheckNamespace(defs.ProvenanceOf<ItemDef>("loadout", item.Id), item.Id);
            if (!codes.TryAdd(item.Hash, item.Id))
                throw new SimFormatException($"content: item '{item.Id}' and '{codes[item.Hash]}' have the same id hash");
        }
    }

    // An id must be first defined by the pack its namespace names.
    internal static void CheckNamespace(IReadOnlyList<DefProvenance> provenance, string id)
    {
        // ContentId.IsValid decides the <pack>:<name> shape; provenance[0] is taken as the first
        // pack to define the id, and an empty provenance list gives "?" as the definer in the
        // message.
        if (!ContentId.IsValid(id))
            throw new SimFormatException("content: id '" + id + "' is not <pack>:<name>");
        string definer = provenance.Count > 0 ? provenance[0].Pack : "?";
        if (definer != ContentId.Namespace(id))
            throw new SimFormatException($"content: '{id}' is first defined by pack '{definer}', not by '{ContentId.Namespace(id)}'");
    }

    /// <summary>
    /// A quest uses a template when it has a "template" key at all, whatever its value; a notice
    /// board does when any object in its "requests" array has one. A board whose "requests" is
    /// missing or not an array never does.
    /// </summary>
    static bool UsesTemplate(string module, string type, JsonElement e)
    {
        if (module != QuestsModuleId) return false;
        if (type == "quest") return e.TryGetProperty("template", out _);
        if (type == "notice_board"
            && e.TryGetProperty("requests", out JsonElement r) && r.ValueKind == JsonValueKind.Array)
            foreach (JsonElement cue in r.EnumerateArray())
                if (cue.ValueKind == JsonValueKind.Object && cue.TryGetProperty("template", out _))
                    return true;
        return false;
    }

    /// <summary>
    /// Expands every quest, and every notice-board request, that names a "template" into
    /// its full def document. The expanded documents are written back into
    /// <paramref name="json"/> and returned, keyed "module\0type\0id".
    /// </summary>
    static SortedDictionary<string, JsonElement> ResolveTemplates(
        SortedDictionary<string, JsonElement> json, IReadOnlyList<PackManifest> packs)
    {
        var resolved = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        // Caches each parsed QuestTemplateDef by its ref id, so a template is parsed once however
        // many quests and requests use it.
        var templates = new SortedDictionary<string, QuestTemplateDef>(StringComparer.Ordinal);
        foreach (KeyValuePair<string, JsonElement> kv in json)
        {
            // Keys come from Key, so splitting on NUL gives module, type and id in that order.
            string[] parts = kv.Key.Split('\0');
            string module = parts[0], type = parts[1];
            JsonElement def = kv.Value;
            if (!UsesTemplate(module, type, def)) continue;
            string name = parts[2];
            if (type == "quest")
            {
                // A quest may expand a template or inherit a base, not both.
                if (def.TryGetProperty(BaseField, out _))
                    throw new SimFormatException(
                        $"content: quest '{name}' has both a template and a base; use one");
                // For a plain quest the owner and the instance id are both its own id, and its own
                // fields serve as the instance's fields because ownFields is left null.
                resolved[kv.Key] = Instance(name, name, def, json, packs, templates);
            }
            else
            {
                // The board is rebuilt as a mutable copy; requests without a template are copied
                // through unchanged and keep their place in the array.
                JsonObject board = JsonObject.Create(def.Clone())!;
                var requests = new JsonArray();
                foreach (JsonElement cue in def.GetProperty("requests").EnumerateArray())
                {
                    if (cue.ValueKind != JsonValueKind.Object || !cue.TryGetProperty("template", out _))
                    {
                        requests.Add(JsonNode.Parse(cue.GetRawText()));
                        continue;
                    }
                    string cueId;
                    try
                    {
                        // A templated request may hold only these four keys and must have a string
                        // id; any such error is rethrown naming the board.
                        DefJson.Only(cue, "id", "minutes", "template", "args");
                        cueId = DefJson.Str(cue, "id");
                    }
                    catch (SimFormatException e)
                    {
                        throw new SimFormatException(
                            $"content: notice board '{name}': a request: {e.Message}");
                    }
                    // The request's own keys are not the instance's fields: an empty object
                    // stands in for them.
                    using JsonDocument none = JsonDocument.Parse("{}");
                    // The request's id names the instance, but the board is the owner, so the
                    // namespace and dependency checks in Instance use the board's pack.
                    JsonElement instance = Instance(cueId, name, cue, json, packs, templates, none.RootElement);
                    // Each templated request becomes an object with "quest" holding the expanded
                    // def, plus "minutes" only when the request had one.
                    var cued = new JsonObject();
                    if (cue.TryGetProperty("minutes", out JsonElement m))
                        cued["minutes"] = JsonNode.Parse(m.GetRawText());
                    cued["quest"] = JsonNode.Parse(instance.GetRawText())!;
                    requests.Add(cued);
                }
                board["requests"] = requests;
                using JsonDocument doc = JsonDocument.Parse(board.ToJsonString());
                // Clone detaches the element from the document, which is disposed at the end of
                // this block.
                resolved[kv.Key] = doc.RootElement.Clone();
            }
        }
        // Written back only after the loop, because changing a SortedDictionary while enumerating
        // it throws; ResolveVariants then reads the expanded documents from json.
        foreach (KeyValuePair<string, JsonElement> kv in resolved)
            json[kv.Key] = kv.Value;
        return resolved;
    }

    /// <summary>Expands one template reference into a def document. The template must
    /// come from the owner's own pack or a pack the owner's pack depends on.</summary>
    static JsonElement Instance(string id, string owner, JsonElement def,
        SortedDictionary<string, JsonElement> json, IReadOnlyList<PackManifest> packs,
        SortedDictionary<string, QuestTemplateDef> templates,
        JsonElement? ownFields = null)
    {
        JsonElement refElement = def.GetProperty("template");
        // The "template" value must be a string in <pack>:<name> form.
        if (refElement.ValueKind != JsonValueKind.String || !ContentId.IsValid(refElement.GetString()!))
            throw new SimFormatException($"content: quest '{id}': 'template' must be a <pack>:<name> id");
        string refId = refElement.GetString()!;
        if (!ContentId.IsValid(owner))
            throw new SimFormatException("content: id '" + owner + "' is not <pack>:<name>");
        // home is the owner's pack and due the template's pack: owner a:board using b:tpl needs
        // pack b loaded and pack a depending on b directly or through other packs, while a:tpl
        // always passes the dependency check.
        string home = ContentId.Namespace(owner), due = ContentId.Namespace(refId);
        if (!PackLoaded(packs, due))
            throw new SimFormatException($"content: quest '{id}' uses template '{refId}' in pack '{due}', which is not loaded");
        if (due != home && !DependsOn(packs, home, due))
            throw new SimFormatException($"content: quest '{id}' uses template '{refId}' in pack '{due}', which pack '{home}' does not depend on");
        // On a cache miss the template is looked up in the raw documents under quests,
        // quest_template and the ref id.
        if (!templates.TryGetValue(refId, out QuestTemplateDef? template))
        {
            if (!json.TryGetValue(Key(QuestsModuleId, "quest_template", refId), out JsonElement target))
                throw new SimFormatException($"content: quest '{id}' uses template '{refId}', which is no quests/{"quest_template"} def");
            template = templates[refId] = QuestTemplateDef.Parse(target);
        }
        // Without "args", default(JsonElement) is passed, whose ValueKind is Undefined.
        JsonElement args = def.TryGetProperty("args", out JsonElement a) ? a : default;
        return QuestTemplates.Expand(id, template, args, ownFields ?? def);
    }

    /// <summary>
    /// Parses every def once, with variants and templated defs stubbed out, keeping each
    /// def's document. Templates and variants are then resolved; when none exist the first
    /// <see cref="DefDb"/> is handed back untouched, otherwise every def is parsed again
    /// with its resolved document in place of the source.
    /// </summary>
    static DefDb LoadResolvingVariants(IReadOnlyList<PackManifest> packs,
                                                    IReadOnlyList<DefSchema> schemas)
    {
        // Filled as a side effect of the first pass: one entry per parsed def, keyed by module,
        // type and id; a def with no string id is stored under the empty id.
        var json = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        var pure = new List<DefSchema>(schemas.Count);
        foreach (DefSchema schema_ in schemas)
        {
            DefSchema schema = schema_;
            // The with expression copies the schema record and replaces only its Parse delegate.
            pure.Add(schema with
            {
                Parse = e =>
                {
                    string id = e.TryGetProperty("id", out JsonElement i) && i.ValueKind == JsonValueKind.String
                        ? i.GetString()! : "";
                    // Clone makes the stored element independent of the document the loader parsed
                    // it from.
                    json[Key(schema.Module, schema.TypeName, id)] = e.Clone();
                    // A def that names its base, or uses a template, cannot be parsed on its
                    // own: it waits for resolution.
                    return e.TryGetProperty(BaseField, out _) || UsesTemplate(schema.Module, schema.TypeName, e)
                        ? new VariantStub(id)
                        : schema.Parse(e);
                }
            });
        }
        // First pass: defs with neither base nor template are fully parsed, the rest carry only
        // their id.
        DefDb pureDb = DefLoader.Load(packs, pure);
        // Templates resolve first and write their expansions back into json, so a variant whose
        // base is a templated quest inherits the expanded document; a variant result then
        // overrides a template result under the same key.
        SortedDictionary<string, JsonElement> resolved = ResolveTemplates(json, packs);
        foreach (KeyValuePair<string, JsonElement> kv in ResolveVariants(json, packs))
        {
            resolved[kv.Key] = kv.Value;
        }

        // With no templates or variants anywhere, the first-pass DefDb is final and no second load
        // happens.
        if (resolved.Count == 0) return pureDb;

        // Second pass: a def with a resolved document under its key is parsed from that document;
        // every other def is parsed from its source again.
        var overlaid = new List<DefSchema>(schemas.Count);
        foreach (DefSchema schema_ in schemas)
        {
            DefSchema schema = schema_;
            overlaid.Add(schema with
            {
                Parse = e =>
                {
                    return e.TryGetProperty("id", out JsonElement i) && i.ValueKind == JsonValueKind.String
                        && resolved.TryGetValue(Key(schema.Module, schema.TypeName, i.GetString()!), out JsonElement overlaidDoc)
                        ? schema.Parse(overlaidDoc)
                        : schema.Parse(e);
                }
            });
        }

        DefDb db = DefLoader.Load(packs, overlaid);
        return db;
    }

    /// <summary>Resolves every def that names a base: the overlay inherits its base
    /// document (same module and type) and drops the "base" field.</summary>
    static SortedDictionary<string, JsonElement> ResolveVariants(
        SortedDictionary<string, JsonElement> json, IReadOnlyList<PackManifest> packs)
    {
        var resolved = new SortedDictionary<string, JsonElement>(StringComparer.Ordinal);
        // The chain of keys currently being resolved, outermost first, used to detect cycles.
        var visiting = new List<string>();
        foreach (KeyValuePair<string, JsonElement> kv in json)
        {
            JsonElement def = kv.Value;
            if (def.TryGetProperty(BaseField, out _)) Resolve(kv.Key, json, packs, resolved, visiting);
        }
        return resolved;
    }

    static JsonElement Resolve(string key,
        SortedDictionary<string, JsonElement> json, IReadOnlyList<PackManifest> packs,
        SortedDictionary<string, JsonElement> resolved, List<string> visiting)
    {
        // Memoized results come back directly, so a base shared by several variants is merged only
        // once.
        if (resolved.TryGetValue(key, out JsonElement done)) return done;
        JsonElement overlay = json[key];
        // A def with no base ends the chain and is returned as its own source document.
        if (!overlay.TryGetProperty(BaseField, out JsonElement baseElement)) return overlay;
        string[] parts = key.Split('\0');
        string module = parts[0], type = parts[1], id = parts[2];
        // With a:x based on a:y and a:y based on a:x, resolving x pushes x, resolving y pushes y,
        // then x is found in the chain and the message reads "a:x -> a:y -> a:x".
        if (visiting.Contains(key))
        {
            var path = new List<string>();
            for (int i = visiting.IndexOf(key); i < visiting.Count; i++) path.Add(visiting[i].Split('\0')[2]);
            path.Add(id);
            throw new SimFormatException($"content: variant cycle in {module}/{type}: {string.Join(" -> ", path)}");
        }
        if (baseElement.ValueKind != JsonValueKind.String || !ContentId.IsValid(baseElement.GetString()!))
            throw new SimFormatException($"content: variant '{id}' ({module}/{type}): '{BaseField}' must be a <pack>:<name> id");
        string baseId = baseElement.GetString()!;
        if (!ContentId.IsValid(id))
            throw new SimFormatException("content: id '" + id + "' is not <pack>:<name>");
        string home = ContentId.Namespace(id), due = ContentId.Namespace(baseId);
        if (!PackLoaded(packs, due))
            throw new SimFormatException($"content: variant '{id}' has base '{baseId}' in pack '{due}', which is not loaded");
        if (due != home && !DependsOn(packs, home, due))
            throw new SimFormatException($"content: variant '{id}' has base '{baseId}' in pack '{due}', which pack '{home}' does not depend on");
        // The base must be a def of the same module and type as the variant.
        string baseKey = Key(module, type, baseId);
        if (!json.ContainsKey(baseKey))
            throw new SimFormatException($"content: variant '{id}' has base '{baseId}', which is no {module}/{type} def");

        visiting.Add(key);
        // The base is resolved first, so a chain merges from its root outward; the key is popped
        // again once the base is done.
        JsonObject merged = JsonObject.Create(Resolve(baseKey, json, packs, resolved, visiting).Clone())!;
        visiting.RemoveAt(visiting.Count - 1);
        foreach (JsonProperty field in overlay.EnumerateObject())
        {
            if (field.Name == BaseField) continue;
            // A "client" layer merges one level down, key by key, when the base has one too:
            // a variant overrides a client key without restating the whole object. Every
            // other field is replaced wholesale.
            if (field.Name == ClientField && field.Value.ValueKind == JsonValueKind.Object
                && merged[ClientField] is JsonObject clientBase)
                foreach (JsonProperty kv in field.Value.EnumerateObject())
                    clientBase[kv.Name] = JsonNode.Parse(kv.Value.GetRawText())!;
            else
                merged[field.Name] = JsonNode.Parse(field.Value.GetRawText())!;
        }
        using JsonDocument doc = JsonDocument.Parse(merged.ToJsonString());
        JsonElement element = doc.RootElement.Clone();
        // Stored before returning, so later variants of this def and the second load both see the
        // merged document.
        resolved[key] = element;
        return element;
    }

    /// <summary>Whether a pack with this id is loaded.</summary>
    static bool PackLoaded(IReadOnlyList<PackManifest> packs, string id)
    {
        // Exact string comparison of pack ids.
        foreach (PackManifest pack in packs) if (pack.Id == id) return true;
        return false;
    }

    /// <summary>
    /// Depth-first walk over Depends starting from pack; returns true as soon as any reached
    /// dependency equals on, directly or transitively. seen stops revisits on shared or cyclic
    /// dependencies, and a pack id with no manifest contributes no dependencies.
    /// </summary>
    static bool DependsOn(IReadOnlyList<PackManifest> packs, string pack, string on)
    {
        var seen = new SortedSet<string>(StringComparer.Ordinal);
        var queue = new Stack<string>();
        queue.Push(pack);
        while (queue.Count > 0)
        {
            string name = queue.Pop();
            if (!seen.Add(name)) continue;
            foreach (PackManifest m in packs)
                if (m.Id == name)
                    foreach (string dependency in m.Depends)
                    {
                        if (dependency == on) return true;
                        queue.Push(dependency);
                    }
        }
        return false;
    }

    /// <summary>
    /// NUL separators let the key split back into exactly three parts, as long as no part contains
    /// NUL.
    /// </summary>
    static string Key(string module, string type, string id) => module + "\0" + type + "\0" + id;

    /// <summary>
    /// Returned by the first pass for defs that wait on resolution; it carries only the id, which
    /// is all it writes in canonical form.
    /// </summary>
    private sealed record VariantStub(string Id) : IDef
    {
        public void WriteCanonical(SimWriter w) => w.WriteString(Id);
    }
}
