using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// Decides whether a weekly thought check is news.
///
/// A thought warns only the first time it is checked in a park week, only when it
/// is not within its quiet window, and only when enough guests carry it. Once it
/// warns, it stays quiet for a number of park weeks.
/// </summary>
public sealed class ThoughtWarningGate
{
    private readonly FeedbackTunables _tunables;

    /// <summary>
    /// The park week a thought's quiet window expires. Present and not past it
    /// means the player has already heard this thought recently.
    /// </summary>
    private readonly Dictionary<string, long> _quietUntilWeek = new(StringComparer.Ordinal);

    /// <summary>The park week a thought was last evaluated.</summary>
    private readonly Dictionary<string, long> _checkedWeek = new(StringComparer.Ordinal);

    public ThoughtWarningGate(FeedbackTunables tunables) =>
        _tunables = tunables ?? throw new ArgumentNullException(nameof(tunables));

    /// <summary>
    /// Evaluates one weekly check: the thoughts that cross both thresholds and have
    /// not already been heard this window, in thought-key order.
    /// </summary>
    /// <param name="guestsInPark">The number of guests the share is measured against.</param>
    public IReadOnlyList<string> WeeklyCheck(
        long parkWeek,
        int guestsInPark,
        IReadOnlyDictionary<string, int> guestsPerThought)
    {
        // Fired thoughts come out in ordinal key order, because that is the order the loop visits
        // them.
        var fired = new List<string>();
        // Ordinal order so an unsorted input produces the same notice set.
        foreach (var (thought, guestsWithThought) in guestsPerThought.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // This runs before the quiet and threshold tests and always marks the thought as
            // checked. A second call in the same week fires nothing for it, even if its count has
            // risen since.
            var freshThisWeek = FirstCheckThisWeek(thought, parkWeek);
            if (freshThisWeek && !IsQuiet(thought, parkWeek) && PassesBothThresholds(guestsWithThought, guestsInPark))
            {
                // IsQuiet uses a strict less-than. With 4 quiet weeks, a warning in week 10 stays
                // quiet through week 13 and may warn again in week 14.
                _quietUntilWeek[thought] = parkWeek + _tunables.ThoughtWarningQuietWeeks;
                fired.Add(thought);
            }
        }
        return fired;
    }

    /// <summary>
    /// The absolute floor and the relative bar together: at least the minimum number
    /// of guests, and at least one in <see cref="FeedbackTunables.ThoughtWarningParkShareDivisor"/>
    /// of the park.
    /// </summary>
    public bool PassesBothThresholds(int guestsWithThought, int guestsInPark)
    {
        if (guestsWithThought < _tunables.ThoughtWarningMinimumGuests)
        {
            return false;
        }
        // The product is widened to long so it cannot overflow int. With a divisor of 16, 25
        // guests pass in a 400-guest park (400 ≥ 400) but fail in a 401-guest park.
        return (long)guestsWithThought * _tunables.ThoughtWarningParkShareDivisor >= guestsInPark;
    }

    private bool IsQuiet(string thought, long parkWeek) =>
        _quietUntilWeek.TryGetValue(thought, out var until) && parkWeek < until;

    private bool FirstCheckThisWeek(string thought, long parkWeek)
    {
        // Only an equal week counts as already checked, so an earlier week is treated as a fresh
        // check.
        if (_checkedWeek.TryGetValue(thought, out var last) && last == parkWeek)
        {
            return false;
        }
        _checkedWeek[thought] = parkWeek;
        return true;
    }
}
