using System;
using System.Collections.Generic;
using System.Linq;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

public sealed partial class MonsterActionShow
{
    /// <summary>Reads every shipped species' charge cell and second beats into their tables, once.</summary>
    private static void ReadBeats()
    {
        var charges = new Dictionary<string, byte>(StringComparer.Ordinal);
        var beatTable = new Dictionary<string, (byte, byte, int, int)[]>(StringComparer.Ordinal);
        var table = MonsterAttackTable.Shipped;
        foreach (var s in HgContent.Species(HgContent.Shipped))
        {
            if (s.Roles.Contains(BossScript.Charge) && table.Of(s.AttackFor(BossScript.Charge)) is { } charge)
                charges[s.Id] = (byte)charge.Id;
            if (s.Brain is not { } brain) continue;
            var moves = table.MovesOf(s.Hash);
            var beats = new List<(byte, byte, int, int)>();
            foreach (var m in brain.Moves)
                if (m.FollowUp is { } follow && m.Role < moves.Length && follow.Role < moves.Length)
                    beats.Add(((byte)moves[m.Role].Id, (byte)moves[follow.Role].Id, follow.AfterTicks, follow.AfterTicks));
            beatTable[s.Id] = beats.ToArray();
        }
        _charges = charges;
        _beatTable = beatTable;
    }

    /// <summary>The action cell of the species' charge (its <c>charge</c> role's attack); 0 when it has none,
    /// which no wound-up action is.</summary>
    public static byte ChargeOf(string species)
    {
        if (_charges is null) ReadBeats();
        return _charges!.GetValueOrDefault(species);
    }

    /// <summary>The species' second beats: for every brain move with a follow-up, its action, the follow-up's,
    /// and the follow-up's delay in ticks, the shortest gap and the half of the longest.</summary>
    private static (byte, byte, int, int)[] BeatsOf(string species)
    {
        if (_beatTable is null) ReadBeats();
        return _beatTable!.GetValueOrDefault(species) ?? [];
    }
}
