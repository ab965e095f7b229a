namespace Calrivan.World.Ports;

/// <summary>Pure helper choosing the nearest unfound secret's index for
/// dowsing. Deliberately separated from stock world discovery: the dowser's
/// interest is exactly secrets, which stock no longer treats specially.</summary>
public static class SecretPick
{
    /// <summary>Index in <paramref name="places"/> of the nearest unfound
    /// secret (<paramref name="found"/> rejects already-discovered bits),
    /// restricted to <paramref name="zone"/> (0 = anywhere) and, when it is
    /// night, night-only secrets. Equal distances go to the lowest bit, which
    /// keeps it deterministic whatever the load order. -1 when nothing matches.</summary>
    public static int Nearest(IReadOnlyList<PlaceDef> places, uint zone, Func<int, bool> found,
        int x, int y, bool night, out long distSq)
    {
        int best = -1;
        // Stays at MaxValue when -1 is returned.
        distSq = long.MaxValue;
        for (int i = 0; i < places.Count; i++)
        {
            PlaceDef d = places[i];
            if (d.Kind != PlaceKind.Secret) { continue; }
            if (zone != 0 && d.ZoneHash != zone) { continue; }
            if (d.Reward.Night && !night) { continue; }
            if (found(d.Bit)) { continue; }
            long dx = x - d.X, dy = y - d.Y;
            long dd = dx * dx + dy * dy;
            // Widen before multiplying so a large radius squares in long, not int.
            long reach = (long)d.RadiusMm * d.RadiusMm;
            // Each secret is reachable only within its own radius; an equal distance falls through
            // to the tie-break.
            if (dd > reach || dd > distSq) { continue; }
            // On equal distance, keep the current pick unless this one has a lower bit, so the
            // result doesn't depend on list order.
            if (dd == distSq && best >= 0 && places[best].Bit < d.Bit) { continue; }
            best = i; distSq = dd;
        }
        return best;
    }
}
