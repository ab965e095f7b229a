namespace Calrivan.World.Ports;

public static partial class WorldUnits
{
    /// <summary>The Forest 0 slice's one map: a 32x32-cell square, 2 048 000 mm a side.</summary>
    public const int MapSizeMm = 2048000;

    /// <summary>The slice's town: the map's centre, a 120 000 mm safe zone around it (G153,
    /// document 11 #6).</summary>
    public const int TownX = MapSizeMm / 2;
    /// <summary>The town's centre, y.</summary>
    public const int TownY = MapSizeMm / 2;
    /// <summary>The town's safe radius: 120 000 mm from the centre is town; past it is not
    /// (document 11 #6).</summary>
    public const int TownSafeRadiusMm = 120000;

    /// <summary><c>player.json</c>'s move speed: 100 mm per tick, 5 m a second.</summary>
    public const int WalkSpeedMmPerTick = 100;

    /// <summary>The player's movement cap: 120 mm (0.12 m) a tick, 6 m a second
    /// (documentation §18).</summary>
    public const int MaxMoveSpeedMmPerTick = 120;

    /// <summary>The sprint's speed, 160 mm (0.16 m) a tick: 8 m/s, 1.6 walk-speeds (G271, G274).</summary>
    public const int SprintSpeedMmPerTick = 160;

    /// <summary>The sprint's stamina draw, 10 stamina a second, spent through
    /// <see cref="SprintStaminaCost"/> every fifth tick (G274 (a), G278).</summary>
    public const int SprintStaminaPerSecond = 10;
    /// <summary>The stamina one spend takes: 1 (G278).</summary>
    public const int SprintStaminaCost = 1;
    /// <summary>The ticks between spends: 5, so <see cref="SprintStaminaPerSecond"/> holds at 50
    /// ticks a second (G278).</summary>
    public const int SprintSpendEveryTicks = 5;
    /// <summary>The pool a lapsed sprint must reach before the draw pays again (G274 (a)).</summary>
    public const int SprintRestartStamina = 10;

    /// <summary>The dodge's speed: 250 mm (0.25 m) a tick, 12.5 m/s (11 §8).</summary>
    public const int DodgeSpeedMmPerTick = 250;

    /// <summary>The dodge's duration: 12 ticks, 240 ms.</summary>
    public const int DodgeTicks = 12;

    /// <summary>The dodge's cooldown: 40 ticks from input, 0.8 s (docs §18, 0.75-0.85 band).</summary>
    public const int DodgeCooldownTicks = 40;

    /// <summary>The player's max hp (document 11 #6).</summary>
    public const int PlayerMaxHp = 100;

    /// <summary>The monster's max hp (document 11 #6).</summary>
    public const int MonsterMaxHp = 100;

    /// <summary>The player's attack reach, point to point: 2.5 m (document 11 #6).</summary>
    public const int AttackReachMm = 2500;

    /// <summary>The attack's hit cooldown: 20 ticks, 0.4 s (document 11 #6).</summary>
    public const int AttackCooldownTicks = 20;

    /// <summary>The hit that ends a combo: the third (docs §19; G177 (1)).</summary>
    public const int ComboHits = 3;

    /// <summary>The finisher's recovery: 30 ticks, 0.6 s (docs §19, the 25-35 band).</summary>
    public const int ComboFinisherRecoveryTicks = 30;

    /// <summary>The window for the next swing inside a combo: 25 ticks, 0.5 s
    /// (docs §19, 22-28; G177).</summary>
    public const int ComboWindowTicks = 25;
}
