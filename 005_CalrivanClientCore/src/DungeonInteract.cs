using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// What the player would press E on right now, chosen by the same test the server uses to accept
/// it and in the same order (<c>dungeon_hud.cpp</c> §1.2).
/// </summary>
public readonly record struct InteractTarget(
    uint Id,
    DungeonPointKind Kind,
    bool On,
    bool Held = false);

public static class DungeonInteract
{
    /// <summary>The reach the server enforces (<c>dungeon_interact.cpp</c> — 1800 mm on the
    /// same plane); the prompt and the press must agree on it.</summary>
    public const int PromptReachMm = 1800;

    /// <summary>The nearest acceptable point within reach, or an invalid target when there is
    /// none — first strictly-closer wins, so ties keep the earlier point in the list.</summary>
    public static InteractTarget Pick(System.ReadOnlySpan<DungeonPoint> points,
                                       IDungeonStateSource state,
                                       bool brand, int x, int y, int reachMm = PromptReachMm)
    {
        // Distances are compared squared, with no square root: 1800 mm gives 3,240,000. The
        // products are taken in long so they cannot overflow int.
        long reach = (long)reachMm * reachMm;
        long best = long.MaxValue;
        InteractTarget target = default;
        for (int i = 0; i < points.Length; i++)
        {
            DungeonPoint p = points[i];
            long dx = p.X - x, dy = p.Y - y;
            long d2 = dx * dx + dy * dy;
            // A point exactly at reach is kept. Because ">= best" rejects equal distances, ties
            // keep the earlier point. The cheap distance test runs first, so the state scan only
            // runs for candidates.
            if (d2 > reach || d2 >= best)
                continue;

            // A point with no reported state reads as default: not on, not rotted, not held.
            DungeonPointState s = StateOf(state, p.Id);
            bool acceptable;
            switch (p.Kind)
            {
                case DungeonPointKind.BrandHearth:
                    acceptable = !brand;                  // `accepts_hand` covers the held brand too
                    break;
                case DungeonPointKind.Lantern:
                    acceptable = brand && !s.On && !s.Rotted;   // `accepts_brand`
                    break;
                case DungeonPointKind.Vent:
                    acceptable = true;
                    break;
                case DungeonPointKind.RestHearth:
                    acceptable = !s.On;                   // `accepts_bag` — a searched body holds nothing
                    break;
                // Any other kind is never offered.
                default:
                    acceptable = false;
                    break;
            }
            if (!acceptable) continue;

            // A stuck body whose state marks it crystallized is offered as that kind.
            DungeonPointKind kind = p.Kind == DungeonPointKind.Lantern && s.Kind == DungeonPointKind.Brazier
                ? DungeonPointKind.Brazier : p.Kind;
            // Best only moves on an accepted point, so a closer point that is refused does not
            // hide a farther one that is accepted.
            target = new InteractTarget(p.Id, kind, s.On, s.Held);
            best = d2;
        }
        // With no accepted point this is the default target.
        return target;
    }

    private static DungeonPointState StateOf(IDungeonStateSource state, uint id)
    {
        // A null source leaves every point in its default state.
        if (state is null) return default;
        ReadOnlySpan<DungeonPointState> all = state.Points;
        for (int i = 0; i < all.Length; i++)
            if (all[i].Id == id) return all[i];
        return default;
    }
}
