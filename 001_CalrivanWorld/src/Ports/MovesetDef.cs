using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A weapon family's moveset: its code, the combo chain of moves, the
/// charged moves and the guard and block tuning. It is read from the
/// family's JSON record and written into the family's canonical form.
/// </summary>
public sealed record MovesetDef(
    string Family,
    int Code,
    MovesetMove[] Moves,
    int GuardChipPercent,
    int BlockStaminaPercent)
{
    /// <summary>
    /// The moveset codes 0..3: sword, two-handed, staff, and the charged hit.
    /// </summary>
    public const int MaxCode = 3;
    public const int CodeSword = 0;
    public const int CodeTwoHanded = 1;
    public const int CodeStaff = 2;
    public const int ChargedHit = 3;

    /// <summary>
    /// The charged attacks, one per charge level. Empty unless the record
    /// lists "charged".
    /// </summary>
    public MovesetMove[] Charged { get; init; } = System.Array.Empty<MovesetMove>();

    /// <summary>
    /// The charged attack's attune time in ticks (0..3000); 0 when the
    /// record omits "attune_ticks".
    /// </summary>
    public int AttuneTicks { get; init; }

    /// <summary>
    /// The strike's lingering sweep, read from the record's "sweep_ticks".
    /// </summary>
    public MeleeSweep Sweep { get; init; }

    /// <summary>
    /// The walking speed during recovery, in per cent (0..100); an
    /// omitted key is <c>0</c>.
    /// </summary>
    public int RecoveryWalkPercent { get; init; }

    private const int CentreOnlyMm = 0;

    /// <summary>Writes the moveset into the canonical form.</summary>
    public void WriteCanonical(SimWriter w)
    {
        // This write order is the canonical form, and moving or dropping any field changes every
        // digest written.
        w.WriteByte(194);
        w.WriteInt32(Code);
        w.WriteInt32(GuardChipPercent);
        w.WriteInt32(BlockStaminaPercent);
        // Each list's count goes before its items so the lists stay delimited. An empty Charged
        // still writes a count of 0.
        w.WriteInt32(Moves.Length);
        foreach (var m in Moves) m.WriteCanonical(w);
        w.WriteInt32(Charged.Length);
        foreach (var c in Charged) c.WriteCanonical(w);
        w.WriteInt32(AttuneTicks);
        Sweep.WriteCanonical(w);
        w.WriteInt32(RecoveryWalkPercent);
    }

    /// <summary>
    /// Reads one moveset record: only the known keys are allowed, "moves"
    /// is the combo chain, "charged" one move per charge level, and the
    /// optional keys default to none. The result is validated.
    /// </summary>
    public static MovesetDef Parse(string family, JsonElement e)
    {
        DefJson.Only(e, "code", "guard_chip_percent", "block_stamina_percent", "moves", "charged", "attune_ticks", "sweep_ticks", "recovery_walk_percent");
        var moveset = new MovesetDef(family, DefJson.Int(e, "code"), ParseMoves(family, e, "moves"),
                DefJson.Int(e, "guard_chip_percent"), DefJson.Int(e, "block_stamina_percent"))
            { Charged = e.TryGetProperty("charged", out _) ? ParseMoves(family, e, "charged") : System.Array.Empty<MovesetMove>(), AttuneTicks = DefJson.Int(e, "attune_ticks", 0), Sweep = MeleeSweep.Parse(family, e, "sweep_ticks"), RecoveryWalkPercent = DefJson.Int(e, "recovery_walk_percent", 0) };
        // Validation runs before the return, so Parse never hands back a moveset outside its
        // limits.
        moveset.Validate();
        return moveset;
    }

    /// <summary>Checks the moveset's limits, so a record out of range stops the read.</summary>
    public void Validate()
    {
        if (Code is < 1 or > ChargedHit) throw new System.FormatException($"{Family}: moveset code must be 1 to {ChargedHit}");
        if (Moves.Length != 3) throw new System.FormatException($"{Family}: a moveset has 3 moves (the combo chain)");
        if (Charged.Length > 3) throw new System.FormatException($"{Family}: charged has at most one move per charge level (3)");
        if (GuardChipPercent is < 0 or > 100) throw new System.FormatException($"{Family}: guard_chip_percent must be 0 to 100");
        if (BlockStaminaPercent is < 0 or > 1000) throw new System.FormatException($"{Family}: block_stamina_percent must be 0 to 1000");
        if (AttuneTicks is < 0 or > 3000) throw new System.FormatException($"{Family}: attune_ticks must be 0 to 3000");
        if (RecoveryWalkPercent is < 0 or > 100) throw new System.FormatException($"{Family}: recovery_walk_percent must be 0 to {100}");
        foreach (var m in Moves) m.Validate(Family);
        foreach (var c in Charged) c.Validate(Family);
    }

    private static MovesetMove[] ParseMoves(string family, JsonElement e, string name)
    {
        var list = new System.Collections.Generic.List<MovesetMove>();
        // Items keep the record's order, and a value that is not an array makes EnumerateArray
        // throw.
        foreach (var m in e.GetProperty(name).EnumerateArray()) list.Add(MovesetMove.Parse(family, m));
        return list.ToArray();
    }

    /// <summary>
    /// The lingering sweep a strike carries: none for a move with a bolt,
    /// else the moveset's own <c>Sweep</c>.
    /// </summary>
    public MeleeSweep SweepOf(in MovesetMove move) => move.BoltMm > 0 ? MeleeSweep.None : Sweep;

    /// <summary>
    /// A move's hit measure, in integer milli-metres: a lane move reaches a
    /// point ahead of the body within its reach and half-width; any other
    /// move reaches a point within its reach that lies ahead of the body or,
    /// behind it, within the move's back arc.
    /// </summary>
    public static bool InReach(in MovesetMove move, int x, int y, int ax, int ay, int fx, int fy, int bodyRadiusMm)
    {
        long dx = x - ax, dy = y - ay;
        // Dividing by 1000 gives forward in millimetres when (fx, fy) has length 1000. Integer
        // division truncates toward zero, so a point less than 1 mm behind still counts as ahead.
        long forward = (dx * fx + dy * fy) / 1000;
        if (move.IsLane)
        {
            // The cross product gives the signed sideways offset, and the lane test below accepts
            // either side up to the half-width.
            long across = (dx * fy - dy * fx) / 1000;
            long half = move.HalfWidthMm(bodyRadiusMm);
            return forward >= 0 && forward <= move.ReachMm && across >= -half && across <= half;
        }
        long distSq = dx * dx + dy * dy;
        long reach = move.ReachMm;
        // Comparing squared distance with squared reach avoids a square root. Reach is widened to
        // long first, so its square cannot wrap.
        if (distSq > reach * reach) return false;                        // past the move's reach
        if (forward >= 0) return true;                                   // ahead of the body
        // Squaring both sides keeps the back-arc test in integers. For a point straight behind at
        // 500 mm, forward is -500 and distSq is 250000, so the left side is 2.5e11. An
        // ArcBackPerMille of 1000 gives 2.5e11 and passes, while 500 gives 6.25e10 and fails.
        return forward * forward * 1000000
            <= (long)move.ArcBackPerMille * move.ArcBackPerMille * distSq;  // within the back arc
    }

    /// <summary>The reach with no body radius.</summary>
    public static bool InMeleeReach(in MovesetMove move, int x, int y, int ax, int ay, int fx, int fy)
        => InReach(in move, x, y, ax, ay, fx, fy, 0);

    /// <summary>
    /// A move's splash measure: a point counts only when the move has a
    /// splash radius (<c>SplashMm</c>) and the point lies within it of the
    /// first struck point, by the same integer squared distance as the reach.
    /// </summary>
    public static bool InSplash(in MovesetMove move, int firstX, int firstY, int x, int y)
    {
        // With no splash radius nothing counts, not even the first struck point itself.
        if (move.SplashMm <= 0) return false;
        long dx = x - firstX, dy = y - firstY;
        long splash = move.SplashMm;
        return dx * dx + dy * dy <= splash * splash;
    }

    // The shipped weapon families' movesets by code, read once through
    // HgContent; a failed content read leaves the table empty.
    private static System.Collections.Generic.Dictionary<int, MovesetDef>? _shipped;

    public static MovesetDef? Shipped(int code)
    {
        if (_shipped == null)
        {
            var all = new System.Collections.Generic.Dictionary<int, MovesetDef>();
            try
            {
                // When two families share a code, the later one replaces the earlier.
                foreach (var family in HgContent.Shipped.All<WeaponFamilyDef>("stats"))
                    if (family.Moveset != null) all[family.Moveset.Code] = family.Moveset;
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.FormatException or System.InvalidOperationException)
            {
            }
            // The table is cached even when it is empty, so a failed read is not retried.
            _shipped = all;
        }
        // A code with no shipped moveset gives null.
        return _shipped.TryGetValue(code, out var m) ? m : null;
    }
}

/// <summary>
/// One named start entry: a quest and the setup moment, in whole minutes,
/// at which it comes due.
/// </summary>
public sealed record NoticeRequest(QuestDef Quest, int Minutes)
{
    /// <summary>
    /// The setup moment in sim ticks (50 ticks a second).
    /// </summary>
    public long Ticks => Minutes * 60L * 50L;
}
