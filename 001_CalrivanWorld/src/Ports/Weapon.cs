namespace Calrivan.World.Ports;

/// <summary>The two weapon families. Value stamped on wire state records.</summary>
public enum Weapon : byte
{
    /// <summary>
    /// These values are stamped on wire records, so existing numbers must keep their meaning.
    /// </summary>
    SwordAndShield = 0,
    Bow = 1,
}
