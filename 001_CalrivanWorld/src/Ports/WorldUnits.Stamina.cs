namespace Calrivan.World.Ports;

public static partial class WorldUnits
{
    /// <summary>The pool's ceiling: 100 (G178).</summary>
    public const int StaminaMax = 100;
    /// <summary>The floor, -100 (G178).</summary>
    public const int StaminaFloor = -100;
    /// <summary>The regen rate, 25 per second (G178).</summary>
    public const int StaminaRegenPerSecond = 25;
    /// <summary>The delay after a spend before regen returns, 25 ticks (0.5 s, G178).</summary>
    public const int StaminaRegenDelayTicks = 25;
    /// <summary>The delay after a spend that dips the pool under zero, 75 ticks = 25 plus 50 into
    /// debt (G178).</summary>
    public const int StaminaDebtRegenDelayTicks = StaminaRegenDelayTicks + 50;
    /// <summary>A swing's spend, 15 (G178).</summary>
    public const int AttackStaminaCost = 15;
    /// <summary>A finisher's spend, 20 (G178).</summary>
    public const int FinisherStaminaCost = 20;
    /// <summary>A dodge's spend, 25 (G178, G185 (4)).</summary>
    public const int DodgeStaminaCost = 25;
}
