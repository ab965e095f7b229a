using System;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

public static partial class ClipPlan
{
    /// <summary>A timed clip's wall time on the server in ms: the recovery of the sword hit or shipped
    /// move it plays, the swap, or a rune's cast span. 0 for a clip the server does not time, or
    /// whose content is not shipped, so it plays at its authored speed.</summary>
    private static int ServerMs(String clip)
    {
        const int TickMs = 20;
        switch (clip)
        {
            case Clips.Sword1: return PlayerActions.RecoveryTicks(0) * TickMs;
            case Clips.Sword2: return PlayerActions.RecoveryTicks(1) * TickMs;
            case Clips.Sword3: return PlayerActions.RecoveryTicks(2) * TickMs;
            case Clips.SwordHeavy: return PlayerActions.RecoveryTicks(3) * TickMs;
            case Clips.ShoulderBash: return PlayerActions.RecoveryTicks(4) * TickMs;
            case Clips.WeaponSwap: return WorldUnits.SwapTicks * TickMs;
            case Clips.Greataxe1: return Move(MovesetDef.CodeTwoHanded, 0) * TickMs;
            case Clips.Greataxe2: return Move(MovesetDef.CodeTwoHanded, 1) * TickMs;
            case Clips.Greataxe3: return Move(MovesetDef.CodeTwoHanded, 2) * TickMs;
            case Clips.GreataxeHeavy: return Move(MovesetDef.CodeTwoHanded, 3) * TickMs;
            case Clips.StaffBolt1: return Move(MovesetDef.CodeStaff, 0) * TickMs;
            case Clips.StaffBolt2: return Move(MovesetDef.CodeStaff, 1) * TickMs;
            case Clips.StaffFlare: return Move(MovesetDef.CodeStaff, 2) * TickMs;
            case Clips.StaffRelease1: return Move(MovesetDef.CodeStaff, 3) * TickMs;
            case Clips.StaffRelease2: return Move(MovesetDef.CodeStaff, 4) * TickMs;
            case Clips.StaffRelease3: return Move(MovesetDef.CodeStaff, 5) * TickMs;
        }
        foreach (var (rune, runeClip) in RuneClips)
            if (runeClip == clip)
                return HgContent.Shipped.TryGet<RuneDef>("runes", rune, out var def) ? RuneMs(def) : 0;
        return 0;
    }

    /// <summary>A shipped move's recovery ticks: a single move's index, or 3 + a charged move's.</summary>
    private static int Move(int code, int row)
    {
        if (MovesetDef.Shipped(code) is not { } set) return 0;
        var moves = row < 3 ? set.Moves : set.Charged;
        var i = row < 3 ? row : row - 3;
        return i < moves.Length ? moves[i].RecoveryTicks : 0;
    }
}
