using System.Text.Json;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// A dungeon's authored encounters. One file per dungeon, beside the zone it belongs to
/// (<c>data/encounters/&lt;zone stem&gt;.json</c>), BECAUSE the file is keyed by SLOT: slots are unique per dungeon
/// and the dungeon file is the one document that enumerates them.
///
/// Slots not named here spawn nothing. A placement whose slot has no entry in the encounter table is not an
/// error, so the absence is the point and the file never has to be exhaustive.
/// </summary>
public static partial class EncounterFile
{
    /// <summary>Where the rootcellar's encounters live, relative to the content root.</summary>
    public const string RootcellarPath = "data/encounters/rootcellar.json";

    /// <summary>The encounter file that belongs beside a zone, or null if there isn't one. A zone borrows its
    /// dungeon's file by convention: <c>encounters/&lt;same file name&gt;.json</c> next door.
    /// Returns null rather than throwing when absent, so a dungeon without authored encounters stays inert.</summary>
    public static string? Beside(string zonePath)
    {
        // GetFullPath first, so a bare relative zone path still has a parent directory to climb
        // from.
        var dir = Path.GetDirectoryName(Path.GetFullPath(zonePath));
        if (dir == null) return null;
        var up = Path.GetDirectoryName(dir);
        if (up == null) return null;
        // The encounters directory is a sibling of the zone's directory, and the file name is kept
        // with its extension. Example: data/zones/rootcellar.json maps to
        // data/encounters/rootcellar.json.
        var beside = Path.Combine(up, "encounters", Path.GetFileName(zonePath));
        return File.Exists(beside) ? beside : null;
    }

    /// <summary>One wave's group, shape-checked: which slot, which species, how many, how loose a leash. Exactly
    /// what <see cref="SpawnEncounterCommand"/> takes, so no further translation lives at the call site.</summary>
    public readonly record struct Group(string Slot, string Species, int Count, int LeashMm);

    public static IReadOnlyList<Group> Load(string path, DungeonFile dungeon)
        => Parse(File.ReadAllBytes(path), dungeon);

    /// <summary>
    /// Shape errors throw FormatException. A missing property throws from GetProperty, and a
    /// wrongly typed value throws from the Get call.
    /// </summary>
    public static IReadOnlyList<Group> Parse(ReadOnlySpan<byte> utf8, DungeonFile dungeon)
    {
        // JsonDocument.Parse takes memory, not a span, and the document holds onto its input, so
        // the span is copied.
        using var doc = JsonDocument.Parse(utf8.ToArray());
        var root = doc.RootElement;

        if (root.GetProperty("version").GetInt32() != 1)
            throw new FormatException("encounters: version must be 1");
        // The file names its dungeon by content name, and the name is compared only through its
        // hash.
        if (ContentId.Hash(root.GetProperty("dungeon").GetString() ?? "") != dungeon.Dungeon.Id)
            throw new FormatException("encounters: the file is for another dungeon");

        var seen = new SortedSet<string>(StringComparer.Ordinal);
        var groups = new List<Group>();

        foreach (var e in root.GetProperty("encounters").EnumerateArray())
        {
            var slot = e.GetProperty("slot").GetString() ?? "";
            if (!dungeon.SlotNames.Contains(slot))
                // Fail box: a slot no placement carries would be a group that quietly never appears.
                throw new FormatException($"encounters: unknown slot '{slot}'");
            // One entry per slot, so a slot's groups can't be split across two entries.
            if (!seen.Add(slot))
                throw new FormatException($"encounters: slot '{slot}' is named twice");

            var leash = ZoneFile.Mm(e.GetProperty("leash_m"));
            // The bounds apply to the value stored as LeashMm: 1..40000.
            if (leash < 1 || leash > 40000) throw new FormatException($"encounters: slot '{slot}': leash out of range");

            // Remembered so the check below can tell whether this entry added any group.
            var before = groups.Count;
            foreach (var g in e.GetProperty("groups").EnumerateArray())
            {
                var species = g.GetProperty("species").GetString() ?? "";
                // The same <pack>:<name> rule ContentId enforces.
                if (!ContentId.IsValid(species))
                    throw new FormatException($"encounters: slot '{slot}': species '{species}' is not <pack>:<name>");

                var count = g.GetProperty("count").GetInt32();
                // 16 is the same cap Commands applies after size bonuses.
                if (count < 1 || count > 16) throw new FormatException($"encounters: slot '{slot}': count out of range");

                // Every group of one entry shares that entry's leash.
                groups.Add(new Group(slot, species, count, leash));
            }
            // An encounter with no groups is refused, so it can't mount an empty wave.
            if (groups.Count == before) throw new FormatException($"encounters: slot '{slot}' has no groups");
        }
        // File order is kept, and Commands emits in this order.
        return groups;
    }

    /// <summary>
    /// The wire commands to mount a dungeon's authored encounters: per group a <see cref="SpawnEncounterCommand"/>,
    /// then one <see cref="SetEncounterSlotCommand"/> opening each slot that has any. Absent from
    /// <paramref name="groups"/> means absent here, so callers needn't bother.
    /// <paramref name="layout"/> assigns the trash/elite group size bonuses; null or unknown slots add none.
    /// </summary>
    public static IReadOnlyList<Command> Commands(
        IReadOnlyList<Group> groups,
        DungeonData? layout = null,
        int levelOffset = 0,
        int eliteExtra = 0,
        PartyScale? party = null)
    {
        // With no party given, PartyScale.None applies.
        var scale = party ?? PartyScale.None;
        // Each group needs one spawn, and each slot needs at most one opening, so twice the group
        // count is an upper bound.
        var commands = new List<Command>(groups.Count * 2);
        var open = new List<string>();
        foreach (var g in groups)
        {
            var slot = ContentId.Hash(g.Slot);
            // Elite slots take the caller's extra, trash slots take the party's extra, and every
            // other kind takes nothing.
            var i = KindOf(layout, slot) switch
            {
                EncounterSlotKind.Elite => eliteExtra,
                EncounterSlotKind.Trash => scale.TrashExtra,
                _ => 0,
            };
            // The cap applies after the bonus. For example, a group of 14 with +3 spawns 16, not
            // 17.
            commands.Add(new SpawnEncounterCommand(
                slot,
                ContentId.Hash(g.Species), Math.Min(g.Count + i, 16), g.LeashMm)
            {
                LevelOffset = levelOffset,
                HealthPerMille = scale.HealthPerMille,
                DamagePerMille = scale.DamagePerMille,
            });
            // A list rather than a set keeps the first-seen slot order, so the openings come out
            // in a deterministic order. A slot with several groups still opens once.
            if (!open.Contains(g.Slot)) open.Add(g.Slot);
        }
        // Openings follow every spawn, so no slot is opened before all of its groups are queued.
        foreach (var name in open)
            commands.Add(new SetEncounterSlotCommand(ContentId.Hash(name), EncounterSlotState.Live));
        return commands;
    }

    /// <summary>The kind of the layout's slot with this id; null with no layout or no such slot.</summary>
    static EncounterSlotKind? KindOf(DungeonData? layout, uint slot)
        => layout?.SlotIndex(slot) is >= 0 and var i ? layout.Slots[i].Kind : null;
}
