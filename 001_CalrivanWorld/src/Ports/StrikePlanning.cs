namespace Calrivan.World.Ports;

/// <summary>
/// The shapes a strike can take.
/// </summary>
public enum StrikeShape : byte { Lane = 0, Cone = 1, Pool = 2, WideCone = 3 }

/// <summary>A geometry is still; a motion puts the same shape on the move.</summary>
public enum StrikeMotion : byte { Still = 0, Sweep = 1, Grow = 2, Thrust = 3, Carried = 4 }

/// <summary>The verdict lane's names — what the combat log says happened.</summary>
public enum StrikeOutcome : byte
{
    /// <summary>
    /// Values start at 1, so a zeroed StrikeOutcome is no named verdict and cannot pass for a Hit.
    /// </summary>
    Hit = 1,
    Dodged = 2,
    Parried = 3,
    Guarded = 4,
    Evaded = 5,
    GuardBroken = 6,
    Warded = 7,
    Countered = 8,
    Bulwarked = 9,
}
