using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.Protocol;

/// <summary>
/// One finished level's win condition: the kind, the order for the level, and the monster groups the
/// objective adds to its plan.
/// </summary>
internal sealed record ObjectivePlan(ObjectiveKind Kind, SetObjectiveCommand Set,
    IReadOnlyList<EncounterFile.Group> Packs)
{
    private const ulong Salt = 0x4F42_4A45_4354_4956UL; // its own stream, off the seed

    /// <summary>Which kind a level draws.</summary>
    public static ObjectiveKind KindOf(DescentAct act, DescentLevel level, ulong seed, int depth,
        ObjectiveKind stairKind = ObjectiveKind.None)
    {
        var def = act.Objectives ?? throw new InvalidOperationException($"descent act {act.Act}: no objectives");
        // Boss comes only on the act's last depth, and only when the level has a required boss
        // slot in a boss room. A stair kind overrides the seeded draw but can never force Boss.
        return depth == act.Levels && BossSlots(level).Length > 0 ? ObjectiveKind.Boss
            : stairKind is ObjectiveKind.None or ObjectiveKind.Boss ? KindAt(def.Kinds, seed, depth)
            : stairKind;
    }

    public static ObjectivePlan For(DescentAct act, DescentLevel level, ulong seed, int depth,
        IReadOnlyList<string>? cards = null, ObjectiveKind stairKind = ObjectiveKind.None)
    {
        var def = act.Objectives ?? throw new InvalidOperationException($"descent act {act.Act}: no objectives");
        var boss = BossSlots(level);
        var kind = KindOf(act, level, seed, depth, stairKind);
        // This is a per-depth stream, and every draw below comes from it in a fixed order
        // (shuffle, then pack picks). Adding or moving a draw changes this level's plan for the
        // same seed.
        var rng = new GenRng((seed ^ Salt), depth);
        var creepSlots = CreepSlots(level, ObjectiveKind.None, -1);
        var set = new SetObjectiveCommand(kind, def.ParTicks(kind))
        {
            CreepAfterTicks = def.Creep.AfterTicks,
            CreepEveryTicks = def.Creep.EveryTicks,
            CreepSlots = creepSlots,
        };
        var packs = new List<EncounterFile.Group>();
        switch (kind)
        {
            case ObjectiveKind.Boss: set = set with { Targets = boss }; break;
            case ObjectiveKind.Clear:
                var targets = new List<uint>();
                foreach (var card in cards ?? [])
                    if (targets.Count < 8) targets.Add(ContentId.Hash(card));
                targets.AddRange(Marked(level, rng, def.Clear.Targets - targets.Count, def.Clear.Packs,
                    def.LeashMm, packs, out _));
                set = set with { Targets = [.. targets] };
                break;
            case ObjectiveKind.Light:
                var lit = Marked(level, rng, def.Light.Lanterns, def.Light.Guards, def.LeashMm, packs, out var spots);
                set = set with { Targets = lit, Lanterns = spots, ChannelTicks = def.Light.ChannelTicks };
                break;
            case ObjectiveKind.Hold: set = Hold(set, level, rng, def.Hold); break;
            case ObjectiveKind.Hunt:
                set = set with { Targets = [Quarry(level, rng, def.Hunt, def.LeashMm, packs)] };
                break;
        }
        return new ObjectivePlan(kind, set, packs);
    }

    /// <summary>The commands that spawn the objective's own packs for a party of the given size.</summary>
    public IReadOnlyList<Command> Spawns(DescentAct act, int party,
        IReadOnlyDictionary<string, MonsterSpeciesDef> species) => act.Spawns(Packs, party, species);

    /// <summary>
    /// The kind a non-boss level draws: the kinds shuffled round after round, a round never opening
    /// with the kind the round before closed on. A pure function of the seed, so the same seed draws
    /// the same descent.
    /// </summary>
    public static ObjectiveKind KindAt(IReadOnlyList<ObjectiveKind> kinds, ulong seed, int depth)
    {
        // The stream is rebuilt from 0 on each call, so every round up to this depth is replayed.
        // Kinds must be non-empty, which Parse ensures.
        var rng = new GenRng(seed ^ Salt, 0);
        var order = new List<ObjectiveKind>(kinds);
        ObjectiveKind prev = ObjectiveKind.None;
        for (int pos = 1; ; pos += order.Count)
        {
            rng.Shuffle(order);
            // The swap happens only when there is another kind to swap in, so a single kind
            // repeats every level.
            if (order.Count > 1 && order[0] == prev) (order[0], order[1]) = (order[1], order[0]);
            // pos is the depth that opens this round, starting at 1. With 3 kinds, depth 5 falls
            // in the second round at order[1].
            if (depth < pos + order.Count) return order[depth - pos];
            prev = order[^1];
        }
    }

    private static uint[] BossSlots(DescentLevel level)
    {
        var slots = new List<uint>();
        foreach (var s in level.File.Dungeon.Slots)
            if (s.Kind == EncounterSlotKind.Boss && !s.Optional && level.Pieces[s.Room].Role == ArenaRole.Boss)
                slots.Add(s.Id);
        return [.. slots];
    }

    /// <summary>
    /// Up to <paramref name="count"/> of the level's mark slots, shuffled from the level's stream, each
    /// given one pack drawn from the pool. Returns the slots' hashes, and their spots.
    /// </summary>
    private static uint[] Marked(DescentLevel level, GenRng rng, int count,
        IReadOnlyList<ObjectivePack> pool, int leashMm, List<EncounterFile.Group> packs,
        out ObjectivePoint[] spots)
    {
        var slots = new List<ObjectiveSlot>(level.MarkSlots);
        rng.Shuffle(slots);
        // A negative count yields no slots, and a count above the slots available yields all of
        // them.
        int n = Math.Clamp(count, 0, slots.Count);
        var hashes = new uint[n];
        spots = new ObjectivePoint[n];
        for (int i = 0; i < n; i++)
        {
            hashes[i] = ContentId.Hash(slots[i].Name);
            spots[i] = new ObjectivePoint(slots[i].X, slots[i].Y);
            foreach (var (id, size) in pool[rng.Below(pool.Count)].Groups)
                packs.Add(new EncounterFile.Group(slots[i].Name, id, size, leashMm));
        }
        return hashes;
    }

    /// <summary>
    /// A quarry: one pack from the hunt's pool, placed at a mark slot of the level's farthest piece.
    /// Returns that slot's hash.
    /// </summary>
    private static uint Quarry(DescentLevel level, GenRng rng, HuntDef def, int leashMm,
        List<EncounterFile.Group> packs)
    {
        int far = -1;
        foreach (var m in level.MarkSlots) far = Math.Max(far, m.Piece);
        // The highest piece index counts as farthest, and ties are broken by the stream. With no
        // mark slots, far stays -1 and nothing matches.
        var candidates = level.MarkSlots.Where(m => m.Piece == far).ToList();
        if (candidates.Count == 0)
            throw new InvalidOperationException("descent hunt: the level has no mark slot");
        var slot = candidates[rng.Below(candidates.Count)];
        foreach (var (id, count) in def.Quarry[rng.Below(def.Quarry.Count)].Groups)
            packs.Add(new EncounterFile.Group(slot.Name, id, count, leashMm));
        return ContentId.Hash(slot.Name);
    }

    /// <summary>
    /// A hold: one of the level's hold marks as the ground to keep, the door slots of its piece as the
    /// targets, and for each wave as many parts as it has groups, capped at the doors there are.
    /// </summary>
    private static SetObjectiveCommand Hold(SetObjectiveCommand set, DescentLevel level, GenRng rng,
        HoldDef def)
    {
        var marks = new List<LevelMark>();
        foreach (var m in level.Marks) if (m.Kind == LevelMarkKind.Hold) marks.Add(m);
        var hold = marks[rng.Below(marks.Count)];
        var targets = new List<uint>();
        foreach (var d in level.DoorSlots)
            if (d.Piece == hold.Piece) targets.Add(ContentId.Hash(d.Name));
        var waves = new byte[def.Waves.Count];
        // A wave with 3 groups and 2 doors gets 2 parts, and a piece with no doors gives every
        // wave 0.
        for (int i = 0; i < waves.Length; i++) waves[i] = (byte)Math.Min(def.Waves[i].Groups.Count, targets.Count);
        return set with
        {
            Targets = [.. targets],
            Hold = new ObjectivePoint(hold.X, hold.Y),
            HoldRadiusMm = def.RadiusMm,
            WaveParts = waves,
            StallTicks = def.StallTicks,
            GapTicks = def.GapTicks,
            CreepSlots = CreepSlots(level, ObjectiveKind.Hold, hold.Piece),
        };
    }

    /// <summary>
    /// The level's door slots, at most 16, with the held piece's doors left out on a hold.
    /// </summary>
    private static uint[] CreepSlots(DescentLevel level, ObjectiveKind kind, int holdPiece)
    {
        var slots = new List<uint>();
        foreach (var m in level.DoorSlots)
            if ((kind != ObjectiveKind.Hold || m.Piece != holdPiece) && slots.Count < 16)
                slots.Add(ContentId.Hash(m.Name));
        return [.. slots];
    }
}
