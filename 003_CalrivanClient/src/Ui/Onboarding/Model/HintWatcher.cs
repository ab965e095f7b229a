using System.Collections.Generic;

namespace Calrivan.Client.Ui.Onboarding.Model;

/// <summary>What the client can see right now, for onboarding decisions.</summary>
public readonly record struct OnboardingSignals(
    bool InWorld,
    bool Down,
    // rises when loot is granted
    int LootGrants,
    bool VendorOpen,
    // rises when an unguardable attack is seen
    int Unguardables = 0,
    // arrows shot while next to fire
    int FireNearBow = 0);

/// <summary>
/// Decides when a contextual tip is due, purely. The first step in the world
/// records the current state as the baseline and fires nothing, so a tip never
/// fires for what happened before joining.
/// </summary>
public sealed class HintWatcher
{
    private bool _started;
    private bool _down;
    private int _loot;
    private bool _vendor;
    private int _unguardables;
    private int _fireNear;

    /// <summary>Every kind whose signal rose since the last step, in a fixed order;
    /// empty when nothing did or the character is not in the world.</summary>
    public IReadOnlyList<HintKind> Step(OnboardingSignals s)
    {
        // Out of the world nothing is recorded. A signal that rose while away fires on the first
        // step back, measured against the last state seen in the world.
        if (!s.InWorld)
        {
            return System.Array.Empty<HintKind>();
        }

        // The first in-world step only sets the baseline, so a character who joins already down or
        // already holding loot gets no tip for it.
        if (!_started)
        {
            _started = true;
            _down = s.Down;
            _loot = s.LootGrants;
            _vendor = s.VendorOpen;
            _unguardables = s.Unguardables;
            _fireNear = s.FireNearBow;
            return System.Array.Empty<HintKind>();
        }

        // Allocated only when something fires; a quiet step returns the shared empty array.
        List<HintKind>? fired = null;
        // Edge-triggered: fires on the step Down turns true, not for every step spent down.
        if (s.Down && !_down)
        {
            (fired ??= new()).Add(HintKind.Death);
        }

        if (s.LootGrants > _loot)
        {
            (fired ??= new()).Add(HintKind.Loot);
        }

        if (s.VendorOpen && !_vendor)
        {
            (fired ??= new()).Add(HintKind.Vendor);
        }

        if (s.Unguardables > _unguardables)
        {
            (fired ??= new()).Add(HintKind.Unguardable);
        }

        if (s.FireNearBow > _fireNear)
        {
            (fired ??= new()).Add(HintKind.FireArrow);
        }

        _down = s.Down;
        // Counters keep their high-water mark. A count that falls and rises again fires only once
        // it passes the old peak.
        _loot = System.Math.Max(_loot, s.LootGrants);
        _vendor = s.VendorOpen;
        _unguardables = System.Math.Max(_unguardables, s.Unguardables);
        _fireNear = System.Math.Max(_fireNear, s.FireNearBow);
        return (IReadOnlyList<HintKind>?)fired ?? System.Array.Empty<HintKind>();
    }
}
