namespace Calrivan.Client.Settings.Contracts;

/// <summary>First-time HUD hints (the tutorial-lite safety net).</summary>
/// <param name="Hints">Master switch for the current first-time hint; false
/// silences them.</param>
/// <param name="Seen">
/// Ids of the one-time beats the player has already seen, in the
/// order they were added.</param>
public sealed record OnboardingSettings(bool Hints, IReadOnlyList<string> Seen)
{
    public bool HasSeen(string id)
    {
        foreach (var s in Seen)
        {
            if (s == id) return true;
        }

        return false;
    }

    /// <summary>
    /// Record equality would compare Seen by reference; this compares contents ordinally, so the
    /// same ids in a different order are unequal.
    /// </summary>
    public bool Equals(OnboardingSettings? other) =>
        other is not null
        && Hints == other.Hints
        && Seen.SequenceEqual(other.Seen, StringComparer.Ordinal);

    /// <summary>
    /// Only the count is hashed, so equal lists hash equal.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Hints, Seen.Count);

    public static OnboardingSettings Default { get; } =
        new(Hints: true, Seen: Array.Empty<string>());
}
