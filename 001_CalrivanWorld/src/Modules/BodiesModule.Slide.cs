using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class BodiesModule
{
    /// <summary>A monster's step slides round the standing players near it, the way a player's
    /// slides round the monsters: each player is a blocker at the monster's own contact.</summary>
    static void SlideRoundPlayers(BodyTable t, ICellView cells, IHealthView health, IBrainView brains, int i,
        ref int dx, ref int dy, long tick)
    {
        int x = t.XCol[i], y = t.YCol[i];
        int contact = BodyBlock.Contact(BodyBlock.RadiusOf(brains, i));
        Span<int> near = stackalloc int[MaxBlockers * BodyBlock.Stride];
        int n = 0;
        foreach (int p in CellGrid.Around(cells, x, y, CellReachMm, true))
        {
            if (p >= t.Slots || t.Gen[p] == 0 || t.KindCol[p] != BodyKind.Player || health.IsDown(p, tick)) continue;
            long px = t.XCol[p] - x, py = t.YCol[p] - y;
            if (px * px + py * py > BlockReachMm * BlockReachMm) continue;
            if (n + BodyBlock.Stride > near.Length) break;
            near[n++] = t.XCol[p];
            near[n++] = t.YCol[p];
            near[n++] = contact;
        }
        if (n > 0) BodyBlock.SlideStep(x, y, ref dx, ref dy, near[..n]);
    }
}
