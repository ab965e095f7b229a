namespace Calrivan.World.Ports;

public static partial class WorldUnits
{
    /// <summary>The monster's chase speed: 110 mm per tick (5.5 m/s, document 11 #6):
    /// below the player's 120 cap, so kiting is the fight.</summary>
    public const int MonsterChaseSpeedMmPerTick = 110;

    /// <summary>The alert moment from the first tick the player is seen: 25 ticks = 500 ms
    /// (documentation §24.2, G278).</summary>
    public const int MonsterAlertTicks = 25;

    /// <summary>The give-up: 400 ticks = 8 s (document 11 #6).</summary>
    public const int MonsterGiveUpTicks = 400;

    /// <summary>The test kill's reach: 30 000 mm (document 11 #B, G155).</summary>
    public const int TestKillReachMm = 30000;

    /// <summary>The monster's wander speed: 30 mm per tick (1.5 m/s, G278).</summary>
    public const int MonsterWanderSpeedMmPerTick = 30;

    /// <summary>The monster's return speed: 100 mm per tick (5 m/s): kept under the
    /// player's 120 cap (G278).</summary>
    public const int MonsterReturnSpeedMmPerTick = 100;

    /// <summary>The aggro trigger's radius: 8 000 mm (8 m, document 11 #6's band; G150).</summary>
    public const int MonsterAggroRadiusMm = 8000;

    /// <summary>The leash radius: 20 000 mm (20 m, document 11 #6's band): distance from
    /// home past which aggro fades and the monster walks home (document 11 #8).</summary>
    public const int MonsterLeashRadiusMm = 20000;

    /// <summary>The wander radius from home: 6 000 mm (6 m), inside the aggro trigger's
    /// radius (G217, G305).</summary>
    public const int MonsterWanderRadiusMm = 6000;

    /// <summary>The monster's strike wind-up: 25 ticks = 500 ms
    /// (`definitions/monster.json`).</summary>
    public const int MonsterWindUpTicks = 25;

    /// <summary>The monster's strike recovery: 40 ticks = 0.8 s (`definitions/monster.json`).</summary>
    public const int MonsterRecoverTicks = 40;

    /// <summary>The monster's strike damage: 20 (document 11 #6).</summary>
    public const int MonsterStrikeDamage = 20;

    /// <summary>The monster's respawn delay: 500 ticks = 10 s (document 11 #6).</summary>
    public const int MonsterRespawnTicks = 500;

    /// <summary>An encounter camp's respawn delay: 6 000 ticks = 120 s (G278, G281).</summary>
    public const int CampRespawnTicks = 6000;

    /// <summary>An encounter camp's respawn clearance from the player: 12 000 mm (G269, G278).</summary>
    public const int CampRespawnClearMm = 12000;

    /// <summary>An encounter camp's respawn delay ceiling: 3 000 ticks = 60 s (G278).</summary>
    public const int CampRespawnMaxDelayTicks = 3000;

    /// <summary>The return home's give-up: 500 ticks = 10 s: a jammed walk reads as a
    /// reset rather than a lock (document 11 #8).</summary>
    public const int MonsterReturnGiveUpTicks = 500;

    /// <summary>Aggro's poll period: 5 ticks.</summary>
    public const int MonsterAggroScanEveryTicks = 5;

    /// <summary>A cell's sleep delay: 250 ticks (5 s).</summary>
    public const int CellSleepDelayTicks = 250;
}
