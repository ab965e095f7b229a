using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// Lets a <i>gesture</i> sound once per kind, however many changes it spoke through.
///
/// Outside a gesture nothing is throttled: every change sounds as it is seen.
/// </summary>
public sealed class GestureCueGate
{
    /// <summary>
    /// Ordinal comparison, so kinds that differ only in case count as separate kinds.
    /// </summary>
    private readonly HashSet<string> _given = new(StringComparer.Ordinal);

    public bool InGesture { get; private set; }

    /// <summary>A gesture has begun. Changes may sound once per kind.</summary>
    public void Begin()
    {
        InGesture = true;
        // Clearing on Begin as well as End means a Begin without a matching End still starts with
        // no kinds given.
        _given.Clear();
    }

    /// <summary>The gesture is over.</summary>
    public void End()
    {
        InGesture = false;
        _given.Clear();
    }

    /// <summary>
    /// May a change of this kind sound? Outside a gesture, always. Inside one, the
    /// first of each kind does; later repeats of the same kind stay silent.
    /// </summary>
    public bool Offer(string kind)
    {
        if (!InGesture)
        {
            return true;
        }
        // Add returns false for a kind already given, and that is what silences the repeat.
        return _given.Add(kind);
    }
}
