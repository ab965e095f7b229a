namespace Calrivan.World.Ports;

/// Which cow a click means: the index of the nearest cow in reach, or -1.
public static class CowReach
{
    public static int Pick(HerdPlan plan, System.ReadOnlySpan<CowPet> pets, long clockMs,
                           int x, int y, int marginMm = 0)
    {
        int best = -1;
        long bestSq = long.MaxValue;
        for (int i = 0; i < plan.Count; i++)
        {
            // Cows past the end of pets count as never petted.
            CowPet pet = i < pets.Length ? pets[i] : CowPet.None;
            // A cow being petted right now cannot be picked.
            if (pet.PettedAt(clockMs)) continue;
            HCow c = plan.Cow(i);
            // The margin shrinks the cow's own reach.
            long reach = c.Def.PetReachMm - marginMm;
            // Adding the body radius lets a far cow fail on its fixed centre before its plan is
            // sampled.
            long gate = reach + c.RadiusMm;            // coarse check against the cow's centre
            if (IntGeometry.DistSq(x, y, c.Centre.X, c.Centre.Z) > gate * gate) continue;
            // Sample at the held clock, where the eye sees the cow.
            HPose pose = plan.Sample(i, pet.PlanClockMs(clockMs));
            long distSq = IntGeometry.DistSq(x, y, pose.Pos.X, pose.Pos.Z);
            // A cow walking or turning is somewhere the eye does not put it, and
            // reaching to pat a thing mid-step looks like a miss.
            if (pose.Moving || pose.Clip == "turn" || distSq > reach * reach) continue;
            // Strict less-than keeps the lower index when two cows are equally near.
            if (distSq < bestSq) { best = i; bestSq = distSq; }
        }
        return best;
    }
}
