using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Durability's rules: what a death and a kill wear, what one repair
/// costs, and how a broken slot's gear reads.
/// </summary>
public static class DurabilityRules
{
  /// <summary>Clicks every worn slot pays on a death.</summary>
  public const int DeathWear = 10;

  /// <summary>Clicks every worn slot pays on a revive.</summary>
  public const int ReviveWear = 25;

  /// <summary>Clicks restored per kit use.</summary>
  public const int KitRepair = 40;

  /// <summary>Kits an industry run carries.</summary>
  public const int KitsPerRun = 2;

  /// <summary>One in this many decay rolls charges the striking hand.</summary>
  public const int StrikesPerWear = 10;

  /// <summary>One in this many decay rolls charges a landed hit.</summary>
  public const int HitsPerWear = 5;

  /// <summary>One in this many decay rolls charges the guard hand.</summary>
  public const int GuardsPerWear = 5;

  /// <summary>The percentage a worn slot's stats fall to at nil durability.</summary>
  public const int BrokenStatPercent = 50;

  /// <summary>The repair kit's item ID.</summary>
  public const string KitId = "base:repair_kit";

  /// <summary>The fixed-point denominator the repair fraction is pinned in.</summary>
  public const int Bp = 10000;

  /// <summary>The cap a command's repair fraction may not exceed: the whole durability.</summary>
  public const int MaxRepairBp = 10000;

  /// <summary>
  /// The price of restoring <paramref name="missing"/> clicks at
  /// <paramref name="repairBp"/>: rounded up, and at least one whenever
  /// anything is missing.
  /// </summary>
  public static long RepairCost(int baseValue, int maxDurability, int missing, int repairBp)
  {
    // Nothing missing costs nothing. A non-positive max durability also returns here, before it
    // could become a zero divisor.
    if (missing <= 0 || maxDurability <= 0)
    {
      return 0L;
    }
    // The products use long so int inputs don't overflow. With base 3, max 100, missing 1 and
    // 10000 bp: full is 30000, whole is 1000000, and the rounded-up rod is 1.
    long full = (long)baseValue * missing * repairBp;
    long whole = (long)maxDurability * Bp;
    long rod = (full + whole - 1L) / whole;
    // This lifts a zero result, such as from a base value or repair fraction of 0, to the minimum
    // of 1.
    return rod < 1L ? 1L : rod;
  }

  /// <summary>
  /// What a slot reads once it is worn to nil:
  /// <see cref="BrokenStatPercent"/> of the item's own gear bundle.
  /// </summary>
  public static GearStats Broken(in GearStats g) => g.Scaled(BrokenStatPercent * 10);

  /// <summary>The hash of <see cref="KitId"/>.</summary>
  public static readonly uint Kit = ContentId.Hash(KitId);
}

/// <summary>The wear slot bits of a slot mask.</summary>
public static class WearSlots
{
  /// <summary>The default mask: every wear slot.</summary>
  public const ushort All = 511;

  /// <summary>The weapon slot bits.</summary>
  public const ushort MainHand = 1;
  /// <summary>
  /// These are bit values, not indices. Has takes the index, so slot 1 tests OffHand's 2. Armour's
  /// 504 is bits 3 to 8, and with these three bits it makes All's 511.
  /// </summary>
  public const ushort OffHand = 2;
  public const ushort Ranged = 4;

  /// <summary>The armour slot bits.</summary>
  public const ushort Armour = 504;

  /// <summary>Whether <paramref name="slot"/> is set in the mask.</summary>
  public static bool Has(ushort slots, int slot) => (slots & (1 << slot)) != 0;
}
