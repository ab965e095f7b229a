namespace Calrivan.World.Ports;

public static partial class WorldUnits
{
    /// <summary>Switching weapons: 15 ticks = 300 ms, so the swap is the fastest thing the
    /// player does; an attack held through it buffers (G176, G177).</summary>
    public const int SwapTicks = 15;

    /// <summary>A full draw: 30 ticks (document 13 #B, G181).</summary>
    public const int FullDrawTicks = 30;

    /// <summary>The arrow's spawn distance from the shooter: 400 mm (G181).</summary>
    public const int ArrowSpawnMm = 400;

    /// <summary>Walk speed while DRAWING, percent (G181, document 13 #B): 30.</summary>
    public const int DrawWalkPercent = 30;

    /// <summary>An arrow's stamina cost (G178): 10.</summary>
    public const int ArrowStaminaCost = 10;

    /// <summary>Post-fire lockout: 10 ticks, 200 ms, the 6-12 band (G181, G165).</summary>
    public const int BowRecoverTicks = 10;

    /// <summary>The melee step distance: 400 mm, 0.4 m (G105).</summary>
    public const int SwingStepMm = 400;

    /// <summary>The melee step duration: 8 ticks, 0.16 s, the 0.15-0.20 s band (G105).</summary>
    public const int SwingStepTicks = 8;

    /// <summary>The melee step speed: 50 mm per tick: the 400 mm step over the
    /// 8-tick duration (400 / 8 = 50, G105).</summary>
    public const int SwingStepMmPerTick = 50;

    /// <summary>A guarding player's walk cap, percent (G185, docs §21, 0.35-0.45): 40.</summary>
    public const int GuardWalkPercent = 40;

    /// <summary>A great sword's spin recovery walk cap, percent (G190, docs §21): 40.</summary>
    public const int SwordRecoveryWalkPercent = 40;
}
