/*
 * Holds the world's fishing defs and one run row per caster. SetDefs copies the fish, rod,
 * treasure and board defs into arrays sorted by ordinal id, so a def's index does not depend on
 * the order the def store returns; FishLogTable addresses its entries by these indices. Ensure
 * creates a row and EndCast resets it, clearing the cast but keeping streak and tired-spot state.
 * Write and Read save every row field in one fixed order.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>One caster's run.</summary>
internal struct FishRow
{
    public FishPhase Phase;
    public int Spot;
    public uint Fish;
    public FishSetup Setup;
    public int Attempt;
    public long AttemptMs;
    public bool PerfectHook;
    public ReelState Reel;
    public long FloorMs;
    public int X, Y;
    public long UntilTick;
    /// <summary>The current streak of landings at one spot.</summary>
    public int StreakSpot, StreakCount;
    public long StreakStartTick;
    /// <summary>The spot that last thinned out, and the tick it recovers at.</summary>
    public int TiredSpot;
    public long TiredUntilTick;
    public int TreasureDef, TreasureEntry;
    /// <summary>
    /// Spot, streak, tired and treasure indices start at −1 for none. FloorMs starts at a quarter
    /// of long.MinValue, far in the past while leaving headroom against overflow.
    /// </summary>
    public static readonly FishRow Fresh = new() { Spot = -1, FloorMs = long.MinValue / 4, StreakSpot = -1, TiredSpot = -1, TreasureDef = -1, TreasureEntry = -1 };
}

/// <summary>The data behind fishing: defs by hash, spots by node, the rows. One per world.</summary>
internal sealed class FishTable : IFishingView
{
    public readonly EntityTable<FishRow> Rows = new("skills");
    public FishDef[] Defs = [];
    public FishRodDef[] Rods = [];
    public FishTreasureDef[] Treasures = [];
    public FishBoardDef[] Boards = [];
    private readonly SkillsTable _skills;

    public FishTable(SkillsTable skills) => _skills = skills;

    public void SetDefs(DefDb defs)
    {
        var fish = defs.All<FishDef>("skills");
        Defs = new FishDef[fish.Count];
        for (var i = 0; i < Defs.Length; i++) Defs[i] = fish[i];
        // Ordinal comparison is culture-independent, so def indices come out the same on every
        // machine.
        System.Array.Sort(Defs, static (a, b) => string.CompareOrdinal(a.Id, b.Id));
        Rods = Sorted(defs.All<FishRodDef>("skills"), static d => d.Id);
        Treasures = Sorted(defs.All<FishTreasureDef>("skills"), static d => d.Id);
        Boards = Sorted(defs.All<FishBoardDef>("skills"), static d => d.Id);
    }

    private static T[] Sorted<T>(IReadOnlyList<T> list, System.Func<T, string> id)
    {
        var a = new T[list.Count];
        for (var i = 0; i < a.Length; i++) a[i] = list[i];
        System.Array.Sort(a, (x, y) => string.CompareOrdinal(id(x), id(y)));
        return a;
    }

    public FishDef? DefOf(uint hash) { var i = IndexOf(hash); return i >= 0 ? Defs[i] : null; }

    /// <summary>
    /// Linear scan by hash; −1 when no def matches, which FishLogTable.Import treats as an unknown
    /// fish and skips.
    /// </summary>
    public int IndexOf(uint hash)
    {
        for (var i = 0; i < Defs.Length; i++) if (Defs[i].Hash == hash) return i;
        return -1;
    }

    /// <summary>The first treasure def that covers this water, else −1.</summary>
    public int TreasureOf(string water)
    {
        for (var i = 0; i < Treasures.Length; i++) if (Treasures[i].In(water)) return i;
        return -1;
    }

    public NodeKindDef? SpotKind(int node)
        => (uint)node < (uint)_skills.NodeKind.Length ? _skills.KindOf(_skills.NodeKind[node]) : null;

    public ref FishRow Row(int i) => ref Rows.RowAt(i);

    public int Ensure(EntityId e)
    {
        // Only absent rows get Fresh, so calling Ensure on a casting entity keeps its run. The
        // entity index doubles as the row index for Row.
        if (!Rows.Has(e)) Rows.Set(e, in FishRow.Fresh);
        return (int)e.Index;
    }

    public bool Casting(EntityId e) => Rows.TryGet(e, out var r) && r.Phase != FishPhase.None;

    public void EndCast(int i)
    {
        ref var r = ref Row(i);
        r.Phase = FishPhase.None;
        r.Spot = -1;
        r.Fish = 0;
        r.Setup = default;
        r.Attempt = 0;
        r.AttemptMs = 0;
        r.PerfectHook = false;
        r.Reel = default;
        r.FloorMs = long.MinValue / 4;
        r.X = r.Y = 0;
        r.UntilTick = 0;
        // Streak and tired-spot fields are left untouched, so they carry over from one cast to the
        // next.
        r.TreasureDef = r.TreasureEntry = -1;
    }

    public FishingState Fishing(EntityId entity)
    {
        // Missing rows and idle rows both report phase None with spot −1.
        if (!Rows.TryGet(entity, out var r) || r.Phase == FishPhase.None) return new FishingState(FishPhase.None, -1, 0, default, 0, 0, default);
        return new FishingState(r.Phase, r.Spot, r.Fish, r.Setup, r.Attempt, r.AttemptMs, r.Reel) { Treasure = FindOf(in r) };
    }

    public FishFind FindOf(in FishRow r)
    {
        // Unsigned compares reject the −1 sentinels and any index past the current treasure lists
        // in one test each; for example, TreasureDef −1 gives FishFind.None.
        if ((uint)r.TreasureDef >= (uint)Treasures.Length || (uint)r.TreasureEntry >= (uint)Treasures[r.TreasureDef].Entries.Count) return FishFind.None;
        var t = Treasures[r.TreasureDef].Entries[r.TreasureEntry];
        // An entry with no item hash reports a count of 0 while keeping its coins.
        return new FishFind(t.ItemHash, t.ItemHash != 0 ? t.Count : 0, t.Coins);
    }

    public int SpotOpen(int node) => SpotKind(node) is { IsSpot: true } ? 1 : 0;

    /// <summary>
    /// True only while the given spot is the one that thinned out and tick is still before its
    /// recovery tick.
    /// </summary>
    public bool Tired(EntityId entity, int spot, long tick) => Rows.TryGet(entity, out var r) && r.TiredSpot == spot && tick < r.TiredUntilTick;

    IReadOnlyList<FishDef> IFishingView.Fish => Defs;
    IReadOnlyList<FishBoardDef> IFishingView.Boards => Boards;

    /// <summary>
    /// Field order here is the save format; Read must consume the same fields in the same order.
    /// </summary>
    public void Write(SimWriter w) => Rows.Write(w, static (w, in r) =>
    {
        w.WriteByte((byte)r.Phase);
        w.WriteInt32(r.Spot);
        w.WriteUInt32(r.Fish);
        w.WriteUInt32(r.Setup.Seed);
        w.WriteInt64(r.Setup.CastMs);
        w.WriteByte((byte)r.Setup.Behaviours);
        w.WriteInt32(r.Setup.Need);
        w.WriteInt32(r.Setup.EaseMs);
        w.WriteInt32(r.Setup.TensionMax);
        w.WriteInt32(r.Attempt);
        w.WriteInt64(r.AttemptMs);
        w.WriteBool(r.PerfectHook);
        w.WriteInt64(r.Reel.AnchorMs);
        w.WriteInt64(r.Reel.AnchorCycle);
        w.WriteInt32(r.Reel.CycleMs);
        w.WriteInt32(r.Reel.Hits);
        w.WriteInt32(r.Reel.Progress);
        w.WriteInt32(r.Reel.Tension);
        w.WriteBool(r.Reel.Clean);
        w.WriteInt64(r.FloorMs);
        w.WriteInt32(r.X);
        w.WriteInt32(r.Y);
        w.WriteInt64(r.UntilTick);
        w.WriteInt32(r.StreakSpot);
        w.WriteInt32(r.StreakCount);
        w.WriteInt64(r.StreakStartTick);
        w.WriteInt32(r.TiredSpot);
        w.WriteInt64(r.TiredUntilTick);
        w.WriteInt32(r.TreasureDef);
        w.WriteInt32(r.TreasureEntry);
    });

    public void Read(ref SimReader r, int version) => Rows.Read(ref r, version, version, version, static (ref SimReader r, int _) =>
    {
        // Casting a byte to FishPhase accepts any value, which is why the phase is checked once
        // the whole row is read.
        var row = new FishRow { Phase = (FishPhase)r.ReadByte(), Spot = r.ReadInt32(), Fish = r.ReadUInt32() };
        row.Setup = new FishSetup(r.ReadUInt32(), r.ReadInt64(), (FishBehaviour)r.ReadByte(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        row.Attempt = r.ReadInt32();
        row.AttemptMs = r.ReadInt64();
        row.PerfectHook = r.ReadBool();
        row.Reel = new ReelState { AnchorMs = r.ReadInt64(), AnchorCycle = r.ReadInt64(), CycleMs = r.ReadInt32(), Hits = r.ReadInt32(), Progress = r.ReadInt32(), Tension = r.ReadInt32(), Clean = r.ReadBool() };
        row.FloorMs = r.ReadInt64();
        row.X = r.ReadInt32();
        row.Y = r.ReadInt32();
        row.UntilTick = r.ReadInt64();
        row.StreakSpot = r.ReadInt32();
        row.StreakCount = r.ReadInt32();
        row.StreakStartTick = r.ReadInt64();
        row.TiredSpot = r.ReadInt32();
        row.TiredUntilTick = r.ReadInt64();
        row.TreasureDef = r.ReadInt32();
        row.TreasureEntry = r.ReadInt32();
        // Rejects phases past Reel, and a reel whose cycle length is not positive.
        if (row.Phase > FishPhase.Reel || (row.Phase == FishPhase.Reel && row.Reel.CycleMs <= 0)) throw new SimFormatException("skills save: a fishing row in an unknown phase");
        return row;
    });
}
