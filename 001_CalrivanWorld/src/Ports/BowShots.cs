using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// One place for a bow shot's rules: the shot's kind by its draw, the Snap's and the Strong
/// Bow's True Shot timings, and the arrow's speed, range and damage by its draw. Integer
/// arithmetic only, the same for dealer and victim; no floating point.
/// </summary>
public static class BowShots
{
    /// <summary>The Snap: drawn for fewer than this many ticks before the release.</summary>
    public const int SnapDrawTicks = 8;
    /// <summary>The Snap's stamina cost.</summary>
    public const int SnapStaminaCost = 6;
    /// <summary>The Snap: the recovery after the release.</summary>
    public const int SnapRecoverTicks = 16;
    /// <summary>The Strong Bow's True Shot window, from the start of the draw.</summary>
    public const int TrueShotWindowTicks = 9;
    /// <summary>The Strong Bow's True Shot seals in this many rhythm steps...</summary>
    public const int RhythmSteps = 2;
    /// <summary>...of this many ticks each.</summary>
    public const int RhythmStepTicks = 5;
    /// <summary>The Strong Bow's True Shot damage, in percent of the drawn shot's.</summary>
    public const int TrueShotDamagePercent = 160;
    public const int TrueShotFocus = 8;
    /// <summary>The Strong Bow's True Shot pierces one enemy.</summary>
    public const int TrueShotPierce = 1;
    /// <summary>Spoiled: the percent a spoiled shot applies, and how long it is held.</summary>
    public const int SpoilPoisePercent = 200;
    public const int SpoilHoldTicks = 40;

    /// <summary>
    /// trueShot wins whatever the draw. Otherwise draw 30 or more is Full, under 8 is Snap, and 8
    /// to 29 is Drawn. 30 is where Flight's 22-tick ramp after SnapDrawTicks reaches max.
    /// </summary>
    public static ShotKind Kind(int draw, bool trueShot)
        => trueShot ? ShotKind.True : draw >= 30 ? ShotKind.Full
        : draw < SnapDrawTicks ? ShotKind.Snap : ShotKind.Drawn;

    /// <summary>Whether a shot of this kind can spoil: only the True Shot and the Full shot.</summary>
    public static bool Spoils(ShotKind kind) => kind is ShotKind.True or ShotKind.Full;

    public static int Speed(CombatTuning t, int draw)
        => Flight(t.ArrowSpeedMin, t.ArrowSpeedMax, draw);

    public static int Range(CombatTuning t, int draw)
        => Flight(t.ArrowRangeMinMm, t.ArrowRangeMaxMm, draw);

    /// <summary>
    /// Linear from min at draw 8 or less to max at draw 30 or more. It multiplies before dividing
    /// so integer truncation costs at most one unit. For example, min 100, max 210, draw 19: ramp
    /// 11, so 100 + 110*11/22 = 155.
    /// </summary>
    public static int Flight(int min, int max, int draw)
    {
        var ramp = draw - SnapDrawTicks;
        return ramp <= 0 ? min
            : min + ((max - min) * IntMath.Min(ramp, 22)) / 22;
    }

    public static int Damage(CombatTuning t, int draw, bool trueShot)
    {
        // A Snap deals the bow's minimum damage, however far it was drawn.
        var damage = draw < SnapDrawTicks ? t.ArrowDamageMin : CombatTuning.ByDraw(t.ArrowDamageMin, t.ArrowDamageMax, draw);
        // Truncates: 25 gives 40, and 7 gives 1120/100 = 11. A True Shot drawn under 8 still takes
        // 160% of the minimum.
        return trueShot ? (damage * TrueShotDamagePercent) / 100 : damage;
    }
}
