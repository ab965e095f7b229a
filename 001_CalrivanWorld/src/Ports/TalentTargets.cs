using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>An ability's aim — the player points, the self is the fallback. A dead heart is never aimed.</summary>
public static class TalentTargets
{
    /// <summary>The living player within reach whose health share is lowest — ties for whoever is nearer;
    /// the caster when no one in reach may be touched.</summary>
    public static int MostHurt(IBodyView bodies, IHealthView health, int c, int reach, long tick)
    {
        int best = c;
        // The caster's share is the bar to beat; with bestDist at zero, an equal share never
        // displaces the caster.
        long bestShare = Share(health, c);
        long bestDist = 0;
        // Squared in long so a large reach cannot overflow int.
        long r2 = (long)reach * reach;
        var kind = bodies.Kind;
        for (int i = 0; i < bodies.SlotCount; i++)
        {
            if (i == c || kind[i] != BodyKind.Player || i >= health.MaxHp.Length || health.MaxHp[i] <= 0 || health.IsDown(i, tick)) continue;
            long d2 = Distance2(bodies, i, c);
            if (d2 > r2) continue;
            long share = Share(health, i);
            if (share < bestShare || (share == bestShare && d2 < bestDist))
            { best = i; bestShare = share; bestDist = d2; }
        }
        return best;
    }

    /// <summary>The nearest down player within reach, or -1 — a revive that finds no one reaches nothing.</summary>
    public static int NearestDowned(IBodyView bodies, IHealthView health, int c, int reach, long tick)
    {
        int best = -1;
        // One past reach squared, so a body exactly at reach still counts; the strict test makes
        // the lowest slot win ties.
        long bestDist = (long)reach * reach + 1;
        var kind = bodies.Kind;
        for (int i = 0; i < bodies.SlotCount; i++)
        {
            if (i == c || kind[i] != BodyKind.Player || i >= health.MaxHp.Length || health.MaxHp[i] <= 0 || !health.IsDown(i, tick)) continue;
            long d2 = Distance2(bodies, i, c);
            if (d2 >= bestDist) continue;
            best = i; bestDist = d2;
        }
        return best;
    }

    private static long Distance2(IBodyView bodies, int i, int c)
    {
        long dx = bodies.X[i] - bodies.X[c], dy = bodies.Y[i] - bodies.Y[c];
        return dx * dx + dy * dy;
    }
    /// <summary>
    /// Health share in millionths, e.g. 30 of 120 hp gives 250000; a zero max divides by one.
    /// </summary>
    private static long Share(IHealthView health, int i) => health.Hp[i] * 1_000_000L / (health.MaxHp[i] > 0 ? health.MaxHp[i] : 1);
}
