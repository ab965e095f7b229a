namespace Calrivan.Client.Ui.Entry;

/// <summary>One entry option for a level range. "First floor
/// only" is offered as an option of its own.
/// <see cref="LevelOffset"/> is the tier's level offset.</summary>
public sealed record EntryTierView(
    byte Tier,
    int LevelLow,
    int LevelHigh,
    int LevelOffset)
{
    /// <summary>The option's loc key: tiers 0 and 1 by name,
    /// tier 2 the first-floor run.</summary>
    public string NameKey => Tier switch
    {
        0 => "ui.entry.tier_normal",
        1 => "ui.entry.tier_hard",
        2 => "ui.entry.tier_first_floor",
        _ => "ui.entry.tier_other",
    };

    /// <summary>
    /// Tier 2 is the tier NameKey names as the first-floor run; tiers above 2 are neither.
    /// </summary>
    public bool FirstFloorOnly => Tier == 2;
}
