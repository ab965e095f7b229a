namespace Calrivan.Client.Audio.Model;

/// <summary>The priority tier of a sound voice; a lower value is more important.</summary>
public enum SfxTier
{
    /// <summary>
    /// These numbers index VoiceBudget's three per-tier counters, so they must stay 0 to 2.
    /// </summary>
    Combat = 0,
    Others = 1,
    World = 2,
}
