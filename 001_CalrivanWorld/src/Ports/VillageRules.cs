namespace Calrivan.World.Ports;

/// <summary>The stone: a hundred and twenty minutes from lit to cold.</summary>
public static class VillageRules
{
    public const int MaxKilns = 16;
    /// <summary>
    /// This counts minutes, while BrandTicks and KindleTicks count ticks.
    /// </summary>
    public const int DefaultLitMinutes = 120;

    public const int ReachMm = 3000;

    public const int BrandTicks = 4500;
    public const int KindleTicks = 100;

    public const int MaxVillages = 8;
}

/// <summary>The two states a kiln can be in.</summary>
public enum VillageState : byte { Cold, Lit }
