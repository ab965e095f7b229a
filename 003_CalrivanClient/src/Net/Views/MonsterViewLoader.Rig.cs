using System;
using System.Collections.Generic;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

public static partial class MonsterViewLoader
{
    /// <summary>A species' rig: its clips, and for every wire action cell it shows the clip that plays
    /// it - an attack cell its attack's clip with the window the rig authors under the attack's role,
    /// a status cell the rig's clip for that status, else the stock reaction clip.</summary>
    private static MonsterRig Rig(MonsterSpeciesDef s, MonsterRigDef r, MonsterAttackTable table)
    {
        var actions = new Dictionary<byte, MonsterAction>();
        foreach (byte cell in table.ActionsOf(s.Hash))
        {
            var extra = Array.FindIndex(MonsterViewDef.Extras, x => x.Category == cell);
            if (extra >= 0)
            {
                var key = MonsterViewDef.Extras[extra].Clip;
                var authored = Find(r, key);
                var stock = Array.FindIndex(MonsterViewDef.ReactionClips, x => x.Category == cell);
                actions[cell] = Action(authored?.Clip ?? (stock >= 0 ? MonsterViewDef.ReactionClips[stock].Clip : key), authored);
                continue;
            }
            if (table.ClipOf(cell) is not { } clip) continue;
            actions[cell] = Action(clip, RoleOf(s, table, cell) is { } role ? Find(r, role) : null);
        }
        return new MonsterRig(r.Idle, r.Move, r.MoveClipMmPerS / 1000f, r.HeightMm / 1000f, actions,
            r.Boss, r.PhaseIdles is { } idles ? [.. idles] : null, r.Dormant, r.Wake, r.WakeSound, r.Run,
            r.RunClipMmPerS / 1000f);
    }

    /// <summary>The role whose attack owns an attack cell: the one whose first cell is the highest not past it.</summary>
    private static string? RoleOf(MonsterSpeciesDef s, MonsterAttackTable table, byte cell)
    {
        string? best = null;
        int bestFirst = -1;
        foreach (var role in s.Roles)
        {
            if (table.Of(s.AttackFor(role)) is not { } move) continue;
            int first = (int)move.Id;
            if (first <= cell && first > bestFirst) { bestFirst = first; best = role; }
        }
        return best;
    }
}
