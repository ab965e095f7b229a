using System.Collections.Generic;

namespace Calrivan.Client.Audio.Model;

/// <summary>
/// A repeat guard for SFX voices: a play inside the minimum gap of the last
/// admitted play of the same (event, tier) key is merged into it. One key per
/// (event, tier) so one tier's hits cannot gate another that shares the event.
/// </summary>
public sealed class RepeatGate
{
    readonly Dictionary<(string EventId, SfxTier Tier), long> _lastStartMs = new();

    /// <summary>How many plays the gate merged into an earlier one.</summary>
    public int Merged { get; private set; }

    /// <summary>Whether this play may start now.</summary>
    public bool Admit(string eventId, SfxTier tier, int minGapMs, long nowMs)
    {
        // A gap of 0 turns the guard off, and every play records its time.
        if (minGapMs > 0
            && _lastStartMs.TryGetValue((eventId, tier), out var last)
            && nowMs - last < minGapMs)
        {
            // A merged play keeps the old start time, so the window runs from the last admitted
            // play. With a 100 ms gap and plays every 50 ms, the plays at 0, 100 and 200 are
            // admitted.
            Merged++;
            return false;
        }
        _lastStartMs[(eventId, tier)] = nowMs;
        return true;
    }
}
