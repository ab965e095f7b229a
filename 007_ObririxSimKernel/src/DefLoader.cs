/*
 * Builds the frozen def database from packs in three rounds: base defs under defs/, then add, set
 * and remove ops under patches/ and fixes/. Within a round every pack is visited in dependency
 * order before the next round starts, so every pack's patches see all base defs and fixes see all
 * patches. Raw JSON objects accumulate in a map keyed by module, type and id joined with NUL, each
 * with the list of files that touched it. Only after all rounds does each object go through its
 * module's schema parser into DefDbBuilder, in ordinal key order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obririx.Sim.Kernel;

/// <summary>Loads content defs from pack content directories, applies patch/fix
/// ops, and freezes a schema-parsed <see cref="DefDb"/> (docs/sim-kernel.md §3).
/// Round order: defs → patches → fixes.</summary>
public static class DefLoader
{
    private static readonly string[] RoundDirs = ["defs", "patches", "fixes"];
    public const int BaseRound = 1, PatchRound = 2, FixRound = 3;

    /// <summary>The path the launcher and hosts two-step through: discover the
    /// closure's packs, then <see cref="Load"/> their content. One definition,
    /// so the server and the replayer can never disagree about it.</summary>
    public static DefDb LoadPacks(string packsRoot, IEnumerable<string> packIds, ModuleSet modules) =>
        Load(ModuleCatalog.PackSet(packsRoot, packIds.ToList()), Simulation.DefSchemas(modules));

    public static DefDb Load(IReadOnlyList<PackManifest> packs, IReadOnlyList<DefSchema> schemas)
    {
        // Keyed "module\0type". A later schema with the same key replaces an earlier one.
        var schemaByKey = new SortedDictionary<string, DefSchema>(StringComparer.Ordinal);
        foreach (var s in schemas)
            schemaByKey[s.Module + "\0" + s.TypeName] = s;

        // Pending merge state per (module,type,id).
        var defs = new SortedDictionary<string, Pending>(StringComparer.Ordinal);
        // Order throws on duplicate ids, missing dependencies or cycles before any file is read.
        var ordered = PackLoader.Order(packs);

        // round is 1-based to match BaseRound, PatchRound and FixRound, and it indexes RoundDirs
        // as round - 1.
        for (int round = 1; round <= 3; round++)
        {
            foreach (var pack in ordered)
            {
                var dir = Path.Combine(pack.Directory, RoundDirs[round - 1]);
                if (!Directory.Exists(dir)) continue;
                // Fixed order: module dirs lexicographically, files lexicographically (§3.4).
                foreach (var moduleDir in Directory.GetDirectories(dir)
                                                   .OrderBy(d => d, StringComparer.Ordinal))
                {
                    // A file's module is the name of its directory, not anything inside the file.
                    var module = Path.GetFileName(moduleDir);
                    foreach (var file in Directory.GetFiles(moduleDir, "*.json")
                                                  .OrderBy(f => f, StringComparer.Ordinal))
                    {
                        var rel = RoundDirs[round - 1] + "/" + module + "/" + Path.GetFileName(file);
                        JsonObject root;
                        try
                        {
                            root = JsonNode.Parse(File.ReadAllText(file)) as JsonObject
                                   ?? throw new SimFormatException("top level must be an object");
                        }
                        catch (JsonException ex)
                        {
                            throw new SimFormatException($"{pack.Id}/{rel}: {ex.Message}");
                        }
                        var where = new DefProvenance(pack.Id, rel, round);
                        try
                        {
                            // Round 1 files hold base defs; rounds 2 and 3 share one op format.
                            if (round == 1) LoadBase(module, root, where, schemaByKey, defs);
                            else ApplyOps(module, root, where, schemaByKey, defs);
                        }
                        catch (Exception e) when (e is InvalidOperationException
                                                       or KeyNotFoundException
                                                       or FormatException)
                        {
                            // Internal provider errors must not escape the sim's host.
                            throw new SimFormatException($"{pack.Id}/{rel}: {e.Message}");
                        }
                    }
                }
            }
        }

        var builder = new DefDbBuilder();
        foreach (var p in ordered) builder.AddPack(new PackRef(p.Id, p.Version));

        // The ordinal SortedDictionary yields defs in a fixed order, whichever pack or file loaded
        // them.
        foreach (var (key, pend) in defs)
        {
            var parts = key.Split('\0');
            var schema = schemaByKey[parts[0] + "\0" + parts[1]];
            // The merged node is reserialized because schema parsers take a JsonElement. The
            // document is disposed at the end of each iteration, so a parser must not keep
            // elements from it.
            using var doc = JsonDocument.Parse(pend.Json.ToJsonString());
            IDef def;
            try { def = schema.Parse(doc.RootElement); }
            catch (Exception e) when (e is InvalidOperationException
                                           or KeyNotFoundException
                                           or FormatException
                                           or SimFormatException)
            {
                // Provenance grows in load order, so the last entry is the latest add or set of
                // this def.
                var last = pend.Provenance[^1]; // last touch per §3.4
                throw new SimFormatException(
                    $"def {parts[0]}/{parts[1]}/'{parts[2]}' (last changed in {last.Pack}/{last.File}): {e.Message}");
            }
            // The key's id came from the JSON "id" field. A parser that reports a different Id is
            // rejected, so the lookup key and the def agree.
            if (def.Id != parts[2])
                throw new SimFormatException(
                    $"def {parts[0]}/{parts[1]}: parser returned id '{def.Id}' for '{parts[2]}'");
            builder.SetUntyped(parts[0], schema.ClrType, def, pend.Provenance);
        }
        return builder.Freeze();
    }

    private static DefSchema SchemaFor(string module, string type,
        SortedDictionary<string, DefSchema> schemas) =>
        schemas.TryGetValue(module + "\0" + type, out var s) ? s
        : throw new InvalidOperationException($"module '{module}' declares no def type '{type}'");

    /// <summary>
    /// Requires a non-empty JSON string; a number, null or "" all fail the same way and surface
    /// through the catch in Load.
    /// </summary>
    private static string Str(JsonObject o, string name) =>
        (o[name] as JsonValue)?.TryGetValue<string>(out var s) == true && s.Length > 0
            ? s : throw new InvalidOperationException($"missing string field '{name}'");

    // ---- round 1: base defs ------------------------------------------------

    private static void LoadBase(string module, JsonObject root, DefProvenance where,
        SortedDictionary<string, DefSchema> schemas,
        SortedDictionary<string, Pending> defs)
    {
        var type = Str(root, "type");
        // Checks that this module declares the type before reading any entry. The returned schema
        // is not needed here.
        _ = SchemaFor(module, type, schemas);
        if (root["defs"] is not JsonArray arr)
            throw new InvalidOperationException("missing array 'defs'");
        foreach (var entry in arr)
        {
            if (entry is not JsonObject obj)
                throw new InvalidOperationException("every entry of 'defs' must be an object");
            // DeepClone gives the pending def its own tree, detached from the parsed file. Later
            // set ops mutate that tree in place.
            Add(module, type, (JsonObject)obj.DeepClone(), where, defs);
        }
    }

    private static void Add(string module, string type, JsonObject json, DefProvenance where,
        SortedDictionary<string, Pending> defs)
    {
        var id = Str(json, "id");
        var key = module + "\0" + type + "\0" + id;
        // A duplicate fails in whichever round it comes from. A def that a remove op has already
        // dropped may be added again.
        if (defs.ContainsKey(key))
            throw new InvalidOperationException(
                $"def {module}/{type}/'{id}' already exists; change it with a 'set' op in patches/");
        defs[key] = new Pending { Json = json, Provenance = [where] };
    }

    // ---- rounds 2–3: ops ---------------------------------------------------

    private static void ApplyOps(string module, JsonObject root, DefProvenance where,
        SortedDictionary<string, DefSchema> schemas,
        SortedDictionary<string, Pending> defs)
    {
        if (root["ops"] is not JsonArray ops)
            throw new InvalidOperationException("missing array 'ops'");
        foreach (var node in ops)
        {
            if (node is not JsonObject op)
                throw new InvalidOperationException("every op must be an object");
            var kind = Str(op, "op");
            var type = Str(op, "type");
            _ = SchemaFor(module, type, schemas);

            // Ops apply in file order, so a set after a remove of the same def fails in Find.
            switch (kind)
            {
                case "add":
                    if (op["def"] is not JsonObject def)
                        throw new InvalidOperationException("'add' needs an object 'def'");
                    Add(module, type, (JsonObject)def.DeepClone(), where, defs);
                    break;
                case "set":
                {
                    var id = Str(op, "id");
                    var field = Str(op, "field");
                    if (field == "id") throw new InvalidOperationException("'set' may not change a def id");
                    var pend = Find(module, type, id, defs);
                    // op["value"] already has op as its parent, and a JsonNode can have only one
                    // parent, hence the clone. A JSON null value reads as a null node and is
                    // rejected. A set replaces only one top-level field.
                    pend.Json[field] = op["value"]?.DeepClone()
                        ?? throw new InvalidOperationException("'set' needs a 'value'");
                    // The provenance entry records which field this file changed.
                    pend.Provenance.Add(where with { Field = field });
                    break;
                }
                case "remove":
                {
                    var id = Str(op, "id");
                    // Find runs first so that removing an absent def fails. The def's provenance
                    // is dropped along with it.
                    _ = Find(module, type, id, defs);
                    defs.Remove(module + "\0" + type + "\0" + id);
                    break;
                }
                default:
                    throw new InvalidOperationException($"unknown op '{kind}' (add, set, remove)");
            }
        }
    }

    private static Pending Find(string module, string type, string id,
        SortedDictionary<string, Pending> defs) =>
        defs.TryGetValue(module + "\0" + type + "\0" + id, out var p) ? p
        : throw new InvalidOperationException($"no def {module}/{type}/'{id}' to patch");

    /// <summary>
    /// Mutable merge state: set ops edit Json, and each add or set appends to Provenance.
    /// </summary>
    private sealed class Pending
    {
        public required JsonObject Json;
        public required List<DefProvenance> Provenance;
    }
}
