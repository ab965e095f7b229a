using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Calrivan.Client.World;
using FA = Godot.FileAccess;
using Dirs = System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlySet<string>>;

namespace Calrivan.Client.Net.Views;

/// <summary>Sidecar the gear rig bakes beside every <c>gear_*.glb</c> (gear_meta.json): the slot axis,
/// the region lists, the pieces, the spring chains and the item specs. A pack without the file reads
/// as an empty manifest.</summary>
public sealed class GearMeta
{
    /// <summary>The baked manifest.</summary>
    public const string Path = "res://models/gear_meta.json";
    /// <summary>Hand-made item specs, in the same grammar as the baked manifest. A missing file is
    /// no specs.</summary>
    public const string ItemsPath = "res://models/gear_items.json";
    /// <summary>Clothing sockets the collider may flatten, per name. A missing file reads as
    /// none.</summary>
    public const string ClearPath = "res://models/soft/gear_clear.json";
    /// <summary>Root property of the clear file.</summary>
    public const string ClearKey = "clear";

    /// <summary>The rig's own name for a build: <c>gear_{piece}_{build}</c>.</summary>
    public static string File(string piece, string build) => $"gear_{piece}_{build}";

    /// <summary>The manifest, empty of everything when the file isn't there yet.</summary>
    public static GearMeta Read(string path, string itemsPath = ItemsPath,
        string npcPath = "res://models/npc_looks.json")
    {
        // Without the main manifest the item specs and NPC looks are not read either, so every
        // list and map stays empty.
        var file = CozyKit.ModelFile(path);
        if (!FA.FileExists(file)) return new GearMeta();
        // The document is disposed only when Read returns, so root is still readable in the
        // initializer below.
        using var doc = JsonDocument.Parse(FA.GetFileAsString(file));
        var root = doc.RootElement;
        // Ordinal keys mean piece, spring and item names match exactly and case-sensitively. These
        // dictionaries become the manifest's own maps.
        var name = new Decode
        {
            pieces = new Dictionary<string, Piece>(System.StringComparer.Ordinal),
            springs = new Dictionary<string, Chain>(System.StringComparer.Ordinal),
            items = new Dictionary<string, string>(System.StringComparer.Ordinal),
        };
        // Order matters because each later file overwrites same-named entries. NPC looks win over
        // item specs, which win over the baked manifest.
        Into(root, ref name);
        // The hand-made specs and the NPC looks share the manifest's grammar; a missing file is no
        // entries.
        foreach (var extra in new[] { itemsPath, npcPath })
        {
            var specs = CozyKit.ModelFile(extra);
            if (!FA.FileExists(specs)) continue;
            using var doc2 = JsonDocument.Parse(FA.GetFileAsString(specs));
            // Every extra file must still hold a pieces object, even an empty one, or Into throws.
            Into(doc2.RootElement, ref name);
        }
        // Slots, regions and default come only from the main manifest, and a missing property
        // throws KeyNotFoundException.
        return new GearMeta
        {
            Slots = Strings(root.GetProperty("slots")),
            Regions = Strings(root.GetProperty("regions")),
            Default = Strings(root.GetProperty("default")),
            Pieces = name.pieces,
            Springs = name.springs,
            Items = name.items,
            Clear = ReadClear(),
        };
    }

    /// <summary>Clothing sockets per name in ClearPath. A missing file reads as an empty map.</summary>
    private static Dirs ReadClear()
    {
        var clear = new Dictionary<string, IReadOnlySet<string>>(System.StringComparer.Ordinal);
        var file = CozyKit.ModelFile(ClearPath);
        if (!FA.FileExists(file)) return clear;
        using var doc = JsonDocument.Parse(FA.GetFileAsString(file));
        // The root must carry the clear property. A name listed twice keeps its last list.
        foreach (var key in doc.RootElement.GetProperty(ClearKey).EnumerateObject())
        {
            var socket = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            // A null entry becomes an empty string, and repeated bones collapse in the set.
            foreach (var bone in key.Value.EnumerateArray()) socket.Add(bone.GetString() ?? "");
            clear[key.Name] = socket;
        }
        return clear;
    }

    /// <summary>
    /// Empty defaults keep a manifest built without a file free of nulls.
    /// </summary>
    public IReadOnlyList<string> Slots { get; private init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Regions { get; private init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> Default { get; private init; } = System.Array.Empty<string>();
    public IReadOnlyDictionary<string, Piece> Pieces { get; private init; } = new Dictionary<string, Piece>();
    /// <summary>Spring chains by name: each chain's root and end bone.</summary>
    public IReadOnlyDictionary<string, Chain> Springs { get; private init; } = new Dictionary<string, Chain>();
    /// <summary>Item specs by name, as raw scene paths.</summary>
    public IReadOnlyDictionary<string, string> Items { get; private init; } = new Dictionary<string, string>();

    /// <summary>Sockets the collider may flatten, per name: <c>{"body": ["ClothingSpine1",
    /// …]}</c>. Empty when <see cref="ClearPath"/> is missing.</summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>> Clear { get; private init; } =
        new Dictionary<string, IReadOnlySet<string>>();

    /// <param name="Slot">What the piece swaps under; the client keys its hide/show by it.</param>
    /// <param name="Covers">Bones the piece carries the skin of.</param>
    public readonly record struct Piece(string Slot, IReadOnlyList<string> Covers);

    /// <param name="Root">First bone of the chain.</param>
    /// <param name="End">Last bone of the chain.</param>
    public readonly record struct Chain(string Root, string End);

    // ── Decoding ──

    /// <summary>The accumulators <see cref="Read"/> fills from the manifest and the spec files.</summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct Decode
    {
        public Dictionary<string, Piece> pieces;
        public Dictionary<string, Chain> springs;
        public Dictionary<string, string> items;
    }

    /// <summary>
    /// Keeps array order, and a null entry becomes an empty string. Throws if e is not an array.
    /// </summary>
    internal static List<string> Strings(JsonElement e)
    {
        var list = new List<string>();
        foreach (var s in e.EnumerateArray()) list.Add(s.GetString() ?? "");

        return list;
    }

    /// <summary>Adds one file's pieces, springs and items to the accumulators.</summary>
    private static void Into(JsonElement r, ref Decode a)
    {
        // Pieces is required, and each piece needs slot and covers. Spring and items are optional.
        foreach (var key in r.GetProperty("pieces").EnumerateObject())
            a.pieces[key.Name] = new Piece(
                key.Value.GetProperty("slot").GetString() ?? "",
                Strings(key.Value.GetProperty("covers")));
        if (r.TryGetProperty("spring", out var spring))
            foreach (var key in spring.EnumerateObject())
                a.springs[key.Name] = new Chain(key.Value.GetProperty("root").GetString() ?? "",
                    key.Value.GetProperty("end").GetString() ?? "");
        // Each item value must be a JSON string or null, or GetString throws. Null reads as empty.
        if (r.TryGetProperty("items", out var items))
            foreach (var key in items.EnumerateObject())
                a.items[key.Name] = key.Value.GetString() ?? "";
    }
}
