/*
 * Keeps one fighter's combat bookkeeping as plain mutable fields: stamina with its regen time,
 * combo step, weapon, bow, guard, bash, eat and stagger timers stored as long timestamps, and dash
 * velocity and gale strength. A few read-only properties derive values from those fields, and
 * ToString prints a compact line that shows only the parts that are currently set.
 */
#nullable enable

namespace Calrivan.World.Ports;

/// <summary>A fighter's action state: stamina, combo, weapon timers, guard, dash and gale.</summary>
public struct ActionState
{
    public int Stamina;
    public long RegenAt;
    public byte ComboStep;
    public long AttackReadyAt;
    public bool Down;
    public Weapon Weapon;
    public MovesetDef Moveset;
    public AttackSteps Steps;
    public long SwapReadyAt;
    public bool Drawing;
    public long DrawStart;
    public long BowReadyAt;
    public byte Rhythm;
    public long GuardStart;
    public long GuardUntil;
    public long GuardReadyAt;
    public long StaggerUntil;
    public int StaminaMax;
    public int StaminaPerSecond;
    public long EatUntil;
    public long BashReadyAt;
    public CastAim SwingAim;
    public long DashUntil;
    public short DashVx;
    public short DashVy;
    public long GaleUntil;
    public short GalePerMille;

    /// <summary>
    /// A StaminaMax of zero or below falls back to 100, so StaminaMax 0 gives Cap 100 and
    /// StaminaMax 250 gives 250.
    /// </summary>
    public readonly int Cap => StaminaMax > 0 ? StaminaMax : 100;
    /// <summary>
    /// Stamina is allowed to go below zero, and InDebt reports exactly that.
    /// </summary>
    public readonly bool InDebt => Stamina < 0;
    /// <summary>
    /// A null Moveset reads as code 0, so TwoHanded and Staff are both false when no moveset is
    /// set.
    /// </summary>
    public readonly int MovesetCode => Moveset?.Code ?? 0;
    public readonly bool TwoHanded => MovesetCode == 1;
    public readonly bool Staff => MovesetCode == 2;

    /// <summary>
    /// Optional parts such as the draw, rhythm, eat, aim, dash, stagger, gale and down markers
    /// appear only when their field is non-zero or set, which keeps idle fighters short in logs.
    /// </summary>
    public override readonly string ToString() =>
        $"st{Stamina} regen@{RegenAt} combo{ComboStep} ready@{AttackReadyAt} {Weapon}" +
        $"{(Moveset != null ? $"/m{Moveset.Code}" : "")} swap@{SwapReadyAt} " +
        $"{(Drawing ? $"draw@{DrawStart}" : "")} bow@{BowReadyAt}" +
        $"{(Rhythm > 0 ? $" rh{Rhythm}" : "")} guard@{GuardStart}<{GuardUntil} ready@{GuardReadyAt}" +
        $"{(EatUntil > 0L ? $" eat<{EatUntil}" : "")} bash@{BashReadyAt}" +
        $"{(SwingAim.IsSet ? $" aim({SwingAim.X},{SwingAim.Y})" : "")}" +
        $"{(DashUntil > 0L ? $" dash<{DashUntil} dv({DashVx},{DashVy})" : "")}" +
        $"{(StaggerUntil > 0L ? $" stagger<{StaggerUntil}" : "")}" +
        $"{(GaleUntil > 0L ? $" gale<{GaleUntil}+{GalePerMille}" : "")}" +
        $"{(Down ? " down" : "")}";
}
