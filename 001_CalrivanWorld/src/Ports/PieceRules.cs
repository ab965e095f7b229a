namespace Calrivan.World.Ports;

public static class PieceRules
{
    /// <summary>Durability headroom a piece of grade 2 or higher carries over its base: 1.2×.</summary>
    public const int MasterworkDurabilityPerMille = 1200;

    public static bool CarriesProperty(in ItemStack s) => s.Grade >= 1 && s.Property != 0;

    public static int MaxDurability(int defMax, byte grade)
    {
        if (grade < 2 || defMax <= 0) return defMax;
        // Widened to long so the multiply cannot overflow int; e.g. 1000 at grade 2 gives 1200,
        // capped at 65535.
        long v = (long)defMax * MasterworkDurabilityPerMille / 1000;
        return v > ushort.MaxValue ? ushort.MaxValue : (int)v;
    }
}
