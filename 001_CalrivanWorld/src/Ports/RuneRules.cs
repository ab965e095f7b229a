namespace Calrivan.World.Ports;

/// <summary>Where a rune's cast moves its caster.</summary>
public enum RuneDash : byte
{
    None = 0,
    Along = 1,
    Back = 2,
    ToAim = 3,
}

/// <summary>A rune's cast shape.</summary>
public enum RuneEffect : byte
{
    /// <summary>
    /// Values start at 1, so a zeroed RuneEffect, or RuneEventKind, is no named member and reads as
    /// unset.
    /// </summary>
    Mend = 1,
    Strike = 2,
    Bolt = 3,
    Chain = 4,
    HealAlly = 5,
    HealCircle = 6,
    Ward = 7,
    LastLight = 8,
    Lifeline = 9,
    Taunt = 10,
    Bulwark = 11,
    Unbroken = 12,
    Imbue = 13,
}

/// <summary>
/// A cast's event kind.
/// </summary>
public enum RuneEventKind : byte
{
    Cast = 1,
    MendBroken = 2,
    MendDone = 3,
}
