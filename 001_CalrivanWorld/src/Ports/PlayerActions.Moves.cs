namespace Calrivan.World.Ports;

public static partial class PlayerActions
{
    /// <summary>
    /// The bound moveset's move for a zero-based hit: hits 0 to 2 are its combo chain and
    /// hit 3 and on its charged moves, one per charge level. False with no moveset, or for a
    /// hit the moveset does not author.
    /// </summary>
    public static bool MoveOf(in ActionState a, int hit, out MovesetMove move) => MoveOf(a.Moveset, hit, out move);

    /// <summary>A moveset's move for a zero-based hit, as <see cref="MoveOf(in ActionState, int, out MovesetMove)"/>.</summary>
    public static bool MoveOf(MovesetDef? set, int hit, out MovesetMove move)
    {
        move = default;
        if (set is null || hit < 0) return false;
        var moves = hit < MovesetDef.ChargedHit ? set.Moves : set.Charged;
        int k = hit < MovesetDef.ChargedHit ? hit : hit - MovesetDef.ChargedHit;
        if (k >= moves.Length) return false;
        move = moves[k];
        return true;
    }

    /// <summary>The recovery of a hit: the moveset's own move when it authors one, else the
    /// builtin recovery by hit.</summary>
    public static int RecoveryTicks(in ActionState a, int hit) =>
        MoveOf(in a, hit, out var move) ? move.RecoveryTicks : RecoveryTicks(hit);

    /// <summary>The stamina a hit costs: the moveset's own move when it authors one, else the
    /// builtin cost by hit.</summary>
    public static int AttackCost(in ActionState a, int hit) =>
        MoveOf(in a, hit, out var move) ? move.StaminaCost : AttackCost(hit);

    /// <summary>A charge let go at <paramref name="level"/> (1 and up): the moveset's charged move
    /// for it latched as the swing, its recovery and its stamina spent.</summary>
    public static void LatchCharged(ref ActionState a, long tick, int level, CastAim aim)
    {
        AimRelease(ref a, aim);
        int hit = MovesetDef.ChargedHit + level - 1;
        a.ComboStep = (byte)(hit + 1);
        a.AttackReadyAt = tick + RecoveryTicks(in a, hit);
        Spend(ref a, AttackCost(in a, hit), tick);
    }

    /// <summary>The cancel row of the swing under way: its move's own row, else the default row
    /// over the hit's recovery.</summary>
    public static CancelRow CancelRowOf(in ActionState a)
    {
        int hit = a.ComboStep - 1;
        return MoveOf(in a, hit, out var move) ? move.Cancel : CancelRow.Default(RecoveryTicks(in a, hit));
    }
}
