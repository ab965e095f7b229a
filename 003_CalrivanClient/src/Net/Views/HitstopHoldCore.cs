using System;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Whether the freeze reaches this body.
/// </summary>
public static class HitstopHold
{
    /// <summary>
    /// Scope All freezes every body. Otherwise your own body always freezes, a monster only when it
    /// is the target or the hit has no target (uint.MaxValue), and anything else never.
    /// </summary>
    public static bool Holds(HitstopScope scope, uint target, HeldBody body, uint id) =>
        scope == HitstopScope.All
        || body switch
        {
            HeldBody.Own => true,
            HeldBody.Monster => target == uint.MaxValue || id == target,
            _ => false,
        };
}

/// <summary>
/// Spaces hold-time out per monster, so a group of you freezing on one kill reads as one punctuation
/// and not a stutter.
/// </summary>
public sealed class HitstopCooldown
{
    /// <summary>A hit with no target, which is never cooled down.</summary>
    public const uint NoTarget = uint.MaxValue;

    /// <summary>
    /// Only eight targets are remembered. A ninth new one overwrites the slot in turn, and that
    /// slot's target loses its cooldown and holds again.
    /// </summary>
    private const int Slots = 8;

    /// <summary>
    /// The next slot to overwrite when a new target comes in, round robin.
    /// </summary>
    private int _next;
    private readonly uint[] _targets = new uint[Slots];
    private readonly float[] _heldAtS = new float[Slots];

    public HitstopCooldown()
    {
        // Empty slots hold NoTarget, never a real id, so they can't match target 0 by chance.
        // NoTarget returns before the lookup.
        Array.Fill(_targets, NoTarget);
        Array.Fill(_heldAtS, float.NegativeInfinity);
    }

    /// <summary>True unless this target was held within the cooldown, in which case the freeze
    /// downgrades to none. A cooldown off, or no target, always holds.</summary>
    public bool TryHold(uint target, float nowS, float cooldownS)
    {
        if (target == NoTarget || cooldownS <= 0f) return true;
        var slot = Array.IndexOf(_targets, target);
        // A refused hold keeps the old time, so the cooldown runs from the last hold that went
        // through. With 0.3 s: held at 1.0, refused at 1.2, held at 1.3.
        if (slot >= 0 && nowS - _heldAtS[slot] < cooldownS) return false;
        if (slot < 0)
        {
            // Only a new target moves the round robin; refreshing a known one doesn't.
            slot = _next;
            _next = (_next + 1) % Slots;
        }
        _targets[slot] = target;
        _heldAtS[slot] = nowS;
        return true;
    }
}
