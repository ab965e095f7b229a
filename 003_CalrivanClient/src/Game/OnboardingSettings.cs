namespace Calrivan.Client.Game;

/// <summary>
/// Settings for the first-time player onboarding. On by default; the player can turn onboarding off
/// entirely or dismiss one hint class at a time (all.md Tier 4 #33). <see cref="Seen"/> records which
/// one-time hints have already shown, so a returning player is not re-taught what they know.
/// </summary>
public sealed record OnboardingSettings
{
    public static OnboardingSettings Default { get; } = new(Hints: true, Seen: System.Array.Empty<string>());

    public OnboardingSettings(bool Hints, System.Collections.Generic.IReadOnlyList<string> Seen)
    {
        this.Hints = Hints;
        this.Seen = Seen;
    }

    /// <summary>Master switch for the onboarding hints.</summary>
    public bool Hints { get; init; }

    /// <summary>
    /// Ids of the one-time hints the player has already seen. Dismissing a hint records its id here;
    /// clearing it "resets first-time tips".
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<string> Seen { get; init; }

    /// <summary>True when the one-time hint with the given id has already been shown (or dismissed).</summary>
    public bool HasSeen(string id)
    {
        // An ordinal linear scan, so a duplicate id in Seen does no harm.
        foreach (var seen in Seen)
        {
            if (seen == id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Equal when the switch matches and the seen ids match in order (ordinal comparison).</summary>
    public bool Equals(OnboardingSettings? other)
    {
        // Overridden because a record's generated equality would compare the Seen list by
        // reference. SequenceEqual is order-sensitive, so ["a","b"] and ["b","a"] count as
        // different settings.
        return other is not null
            && Hints == other.Hints
            && System.Linq.Enumerable.SequenceEqual(Seen, other.Seen, System.StringComparer.Ordinal);
    }

    public override int GetHashCode()
    {
        // Hashes only the count, so equal settings always hash alike. Lists of the same length
        // with different ids simply collide.
        return System.HashCode.Combine(Hints, Seen.Count);
    }

    public void Deconstruct(out bool Hints, out System.Collections.Generic.IReadOnlyList<string> Seen)
    {
        Hints = this.Hints;
        Seen = this.Seen;
    }
}
