using System.Collections.Generic;
using System.Text.Json;

namespace Calrivan.Protocol;

internal sealed record DescentScaling(
    int PackExtraFrom,
    int HealthPerPlayerPerMille,
    int BossHealthPerPlayerPerMille)
{
    // a party this size adds a pattern to a boss's attack
    public int BossExtraPatternFrom { get; init; } = 5;
    /// <summary>
    /// This adds at most one pattern, however big the party.
    /// </summary>
    public int BossExtraPatterns(int party) => party >= BossExtraPatternFrom ? 1 : 0;
    // a solo runner meets a smaller pack
    public int SoloPackLess { get; init; }
    /// <summary>
    /// 1000 per mille is the table's own health, so by default a solo runner meets unscaled
    /// monsters.
    /// </summary>
    public int SoloHealthPerMille { get; init; } = 1000;
    public int SoloBossHealthPerMille { get; init; } = 1000;

    // a pack this size or bigger gets one more monster for every runner past the first
    public int ExtraMonsters(int packSize, int party) =>
        packSize >= PackExtraFrom ? party - 1 : 0;

    /// <summary>
    /// Counts of 0 or 1 stay as they are. Larger ones shrink but never below 1: with SoloPackLess
    /// 2, a count of 5 gives 3 and a count of 3 gives 1.
    /// </summary>
    public int SoloCount(int count) =>
        count <= 1 ? count : System.Math.Max(1, count - SoloPackLess);

    // a solo runner has health of his own; every runner past the first adds
    // his share on top of the full table
    public int HealthPerMille(Calrivan.World.Ports.MonsterRank rank, int party) =>
        party <= 1
            ? (rank >= Calrivan.World.Ports.MonsterRank.Boss ? SoloBossHealthPerMille : SoloHealthPerMille)
            : 1000 + (party - 1)
                * (rank >= Calrivan.World.Ports.MonsterRank.Boss ? BossHealthPerPlayerPerMille : HealthPerPlayerPerMille);
}

// one act of a descent: the dungeon holding it, its level, the gear tier it's
// played at, the kits the runners pick from, and the roster of the monsters it
// packs, each at its level in the act. a monster the roster doesn't mention
// is rejected, and none may stand more than ten levels over its species's own
internal sealed record DescentAct(
    int Act,
    string Dungeon,
    int Level,
    int GearTier,
    int Sparks,
    int SecondWinds,
    int BleedOutMs,
    IReadOnlyList<DescentKit> Families,
    IReadOnlyList<DescentKit> Weights,
    IReadOnlyDictionary<string, int> Roster,
    DescentScaling Scaling
)
{
    public int Levels { get; init; } = 1;
    public string LevelTier { get; init; } = "";
    public DescentRunRecipe Run { get; init; } = new("", 1, [], "", "", null);
    public DescentObjectives Objectives { get; init; }
    public DescentArenas Arenas { get; init; }
    public DescentRoute Route { get; init; }
    public string Economy { get; init; } = "";
    public DescentCards Cards { get; init; }
    // a share out of a hundred, read by Downs
    public int StandPercent { get; init; } = 100;
    /// <summary>
    /// This is rebuilt on every read.
    /// </summary>
    public Calrivan.World.Ports.RunDownRules Downs =>
        Calrivan.World.Ports.RunDownRules.Of(BleedOutMs, StandPercent);

    // a pick holds a family and a weight: one out of range falls back to the first
    public IReadOnlyList<string> Kit(byte pick) => Kit(
        Families[KitPick.Family(pick) is var f && f < Families.Count ? f : 0].Id,
        Weights[KitPick.Weight(pick) is var w && w < Weights.Count ? w : 0].Id);

    /// <summary>
    /// Family items come first, then weight items, in a new list.
    /// </summary>
    public IReadOnlyList<string> Kit(string family, string weight)
    {
        var ids = new List<string>(Find(Families, family, "family").Items);
        ids.AddRange(Find(Weights, weight, "weight").Items);
        return ids;
    }

    static DescentKit Find(IReadOnlyList<DescentKit> kits, string id, string what)
    {
        foreach (var kit in kits)
        {
            // The first kit with an ordinally equal id wins.
            if (kit.Id == id) return kit;
        }
        throw new System.ArgumentException($"descent act: no {what} '{id}'");
    }

    // an encounter's spawn commands: one per group, scaled to the party, then
    // every slot the groups use set to spawned, each slot once
    public IReadOnlyList<Obririx.Sim.Kernel.Command> Spawns(
        IReadOnlyList<EncounterFile.Group> groups,
        int party,
        IReadOnlyDictionary<string, Calrivan.World.Ports.MonsterSpeciesDef> species
    )
    {
        // Only parties of one to four are accepted, and the check runs before any command is
        // built, so a bad size never yields a partial list.
        if (party < 1 || party > 4)
            throw new System.ArgumentOutOfRangeException(nameof(party));
        // Capacity covers one spawn per group plus at most one slot command per group.
        var commands = new List<Obririx.Sim.Kernel.Command>(groups.Count * 2);
        var slots = new List<string>();
        foreach (var g in groups)
        {
            // An unknown species throws partway through the loop, and nothing is returned.
            if (!species.TryGetValue(g.Species, out var def))
                throw new System.ArgumentException("descent act: unknown species '" + g.Species + "'");
            commands.Add(new Calrivan.World.Ports.SpawnEncounterCommand(
                Calrivan.World.Ports.ContentId.Hash(g.Slot),
                def.Hash,
                EncounterPacks.Spawned(groups, g, party, Scaling,
                    def.Rank >= Calrivan.World.Ports.MonsterRank.Boss),
                g.LeashMm)
            {
                LevelOffset = LevelOffset(def),
                HealthPerMille = Scaling.HealthPerMille(def.Rank, party),
                ExtraPatterns = def.Rank >= Calrivan.World.Ports.MonsterRank.Boss
                    ? Scaling.BossExtraPatterns(party) : 0
            });
            // Slots keep their first-use order, and a slot shared by several groups gets one slot
            // command.
            if (!slots.Contains(g.Slot)) slots.Add(g.Slot);
        }
        // Slot commands come only after every spawn command.
        foreach (var slot in slots)
            commands.Add(new Calrivan.World.Ports.SetEncounterSlotCommand(
                Calrivan.World.Ports.ContentId.Hash(slot),
                Calrivan.World.Ports.EncounterSlotState.Live));
        return commands;
    }

    // how many levels a packed monster stands over its species's own: the
    // roster gives its level in the act, which has to be 0 to 10 levels above
    // the species's
    public int LevelOffset(Calrivan.World.Ports.MonsterSpeciesDef species)
    {
        // A species known to the game but missing from this act's roster still throws.
        if (!Roster.TryGetValue(species.Id, out var level))
            throw new System.ArgumentException(
                $"descent act {Act}: '{species.Id}' is not on the roster");
        // For example, roster level 14 over species level 9 gives 5, while roster level 8 gives -1
        // and is rejected.
        var offset = level - species.Level;
        if (offset < 0 || offset > 10)
            throw new System.ArgumentException(
                $"descent act {Act}: '{species.Id}' at level {level} is " +
                $"0 to 10 levels over its own {species.Level}");
        return offset;
    }
}
