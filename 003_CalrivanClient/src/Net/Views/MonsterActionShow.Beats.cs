using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

public sealed partial class MonsterActionShow
{
    /// <summary>The species' shipped def, or null for one the packs do not carry.</summary>
    private static MonsterSpeciesDef? SpeciesDef(string species)
    {
        foreach (var s in HgContent.Species(HgContent.Shipped))
            if (s.Id == species) return s;
        return null;
    }

    /// <summary>The action cell of the species' charge (its <c>charge</c> role's attack); 0 when it has none,
    /// which no wound-up action is.</summary>
    public static byte ChargeOf(string species)
    {
        if (SpeciesDef(species) is not { } s || !s.Roles.Contains(BossScript.Charge)) return 0;
        return MonsterAttackTable.Shipped.Of(s.AttackFor(BossScript.Charge)) is { } charge ? (byte)charge.Id : (byte)0;
    }

    /// <summary>The species' second beats: for every brain move with a follow-up, its action, the follow-up's,
    /// and the follow-up's delay in ticks, the shortest gap and the half of the longest.</summary>
    private static (byte, byte, int, int)[] BeatsOf(string species)
    {
        if (SpeciesDef(species) is not { Brain: { } brain } s) return [];
        var moves = MonsterAttackTable.Shipped.MovesOf(s.Hash);
        var beats = new List<(byte, byte, int, int)>();
        foreach (var m in brain.Moves)
            if (m.FollowUp is { } follow && m.Role < moves.Length && follow.Role < moves.Length)
                beats.Add(((byte)moves[m.Role].Id, (byte)moves[follow.Role].Id, follow.AfterTicks, follow.AfterTicks));
        return beats.ToArray();
    }
}
