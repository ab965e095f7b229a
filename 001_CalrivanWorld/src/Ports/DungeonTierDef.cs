using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// One rung of a dungeon's ladder: a level band and the tier's scaling
/// rules, read from a pack row.
/// </summary>
/// <param name="Id">The tier's ID, <c>&lt;pack&gt;:&lt;name&gt;</c>.</param>
/// <param name="Dungeon">The dungeon's ID, <c>&lt;pack&gt;:&lt;name&gt;</c>.</param>
/// <param name="Tier">The tier numeral, 0 to 7.</param>
/// <param name="LevelLow">The band's lowest level.</param>
/// <param name="LevelHigh">The band's highest level.</param>
public sealed record DungeonTierDef(string Id, string Dungeon, byte Tier, int LevelLow, int LevelHigh) : IDef
{
  /// <summary>The row's <c>type</c> token.</summary>
  public const string TypeName = "dungeon_tier";

  /// <summary>How many levels above the tier's band the mob is read at, 0 to 10.</summary>
  public int LevelOffset { get; init; }

  /// <summary>Levels added for an elite, 0 to 4.</summary>
  public int EliteExtra { get; init; }

  /// <summary>Extra loot rolls on a kill, 0 to 3.</summary>
  public int BonusRolls { get; init; }

  /// <summary>Party-scaling rows, one for each party size.</summary>
  public PartyScale[] Party { get; init; } = System.Array.Empty<PartyScale>();

  /// <summary>The tier's floor count, 0 to 8.</summary>
  public int Floors { get; init; }

  /// <summary>Up to 4 quest IDs the character must have cleared first.</summary>
  public IReadOnlyList<string> Requires { get; init; } = System.Array.Empty<string>();

  /// <summary>The tier's loot gear tier, 0 to 5.</summary>
  public int GearTier { get; init; }

  /// <summary>The derivative scaling at <paramref name="size"/> players.</summary>
  public PartyScale ScaleFor(int size) => PartyScale.For(Party, size);

  /// <summary>The hash of <see cref="Id"/>.</summary>
  public uint Hash { get; } = ContentId.Hash(Id);

  /// <summary>The hash of the dungeon's ID.</summary>
  public uint DungeonHash { get; } = ContentId.Hash(Dungeon);

  /// <inheritdoc />
  public void WriteCanonical(SimWriter w)
  {
    // The write order is the canonical form. Reordering, inserting or dropping a field changes the
    // bytes written for every tier.
    w.WriteString(Id);
    w.WriteString(Dungeon);
    w.WriteByte(Tier);
    w.WriteInt32(LevelLow);
    w.WriteInt32(LevelHigh);
    w.WriteInt32(LevelOffset);
    w.WriteInt32(EliteExtra);
    w.WriteInt32(BonusRolls);
    // The row count goes first so a reader knows how many triples follow. An empty Party writes 0
    // and no rows.
    w.WriteInt32(Party.Length);
    foreach (PartyScale row in Party)
    {
      w.WriteInt32(row.HealthPerMille);
      w.WriteInt32(row.DamagePerMille);
      w.WriteInt32(row.TrashExtra);
    }
    w.WriteInt32(Floors);
    // Quests are written in list order, so the same quests in another order give different
    // canonical bytes.
    w.WriteInt32(Requires.Count);
    foreach (string quest in Requires)
    {
      w.WriteString(quest);
    }
    w.WriteInt32(GearTier);
  }

  /// <summary>Parses one row and <see cref="Validate"/>s it.</summary>
  public static DungeonTierDef Parse(JsonElement e)
  {
    DefJson.Only(e, "id", "dungeon", "tier", "level_low", "level_high", "level_offset", "elite_extra", "bonus_rolls", "party", "floors", "requires", "gear_tier");
    // The range is checked here, before the cast to byte. In the default unchecked context, 256
    // would become 0 and -1 would become 255, and Validate could not catch that afterwards.
    int n = DefJson.Int(e, "tier");
    if (n is < 0 or > 7)
    {
      throw new System.FormatException($"dungeon tier {DefJson.Str(e, "id")}: tier is 0 to 7");
    }
    // The id, dungeon, tier and band are read without a fallback. The other fields fall back to 0
    // or empty.
    DungeonTierDef def = new(DefJson.Str(e, "id"), DefJson.Str(e, "dungeon"), (byte)n, DefJson.Int(e, "level_low"), DefJson.Int(e, "level_high"))
    {
      LevelOffset = DefJson.Int(e, "level_offset", 0),
      EliteExtra = DefJson.Int(e, "elite_extra", 0),
      BonusRolls = DefJson.Int(e, "bonus_rolls", 0),
      Party = e.TryGetProperty("party", out JsonElement party) ? PartyScale.ParseRows("dungeon tier " + DefJson.Str(e, "id"), party) : System.Array.Empty<PartyScale>(),
      Floors = DefJson.Int(e, "floors", 0),
      Requires = e.TryGetProperty("requires", out _) ? DefJson.Strs(e, "requires") : System.Array.Empty<string>(),
      GearTier = DefJson.Int(e, "gear_tier", 0)
    };
    // Only validated defs are returned. A band of 10 to 9, or floors 9, throws here instead.
    def.Validate();
    return def;
  }

  /// <summary>The pack load's own checks.</summary>
  /// <exception cref="System.FormatException">If the shape is wrong.</exception>
  public void Validate()
  {
    if (!ContentId.IsValid(Id) || !ContentId.IsValid(Dungeon))
    {
      throw new System.FormatException("dungeon tier '" + Id + "': id and dungeon are <pack>:<name>");
    }
    // The band may be a single level, as in 5 to 5. Levels run 1 to 50, so 0 to 3 fails.
    if (LevelLow < 1 || LevelHigh < LevelLow || LevelHigh > 50)
    {
      throw new System.FormatException($"dungeon tier {Id}: level band must be 1 <= level_low <= level_high <= 50");
    }
    if (LevelOffset is < 0 or > 10)
    {
      throw new System.FormatException($"dungeon tier {Id}: level_offset is 0 to 10");
    }
    if (EliteExtra is < 0 or > 4)
    {
      throw new System.FormatException($"dungeon tier {Id}: elite_extra is 0 to 4");
    }
    if (BonusRolls is < 0 or > 3)
    {
      throw new System.FormatException($"dungeon tier {Id}: bonus_rolls is 0 to 3");
    }
    // The prefix names this tier in any message the party checks throw.
    PartyScale.Validate("dungeon tier " + Id, Party);
    if (Floors is < 0 or > 8)
    {
      throw new System.FormatException($"dungeon tier {Id}: floors is 0 to 8");
    }
    if (GearTier is < 0 or > 5)
    {
      throw new System.FormatException($"dungeon tier {Id}: gear_tier is 0 to 5");
    }
    // Only the count and the form of each ID are checked here.
    if (Requires.Count > 4)
    {
      throw new System.FormatException($"dungeon tier {Id}: at most 4 required quests");
    }
    foreach (string quest in Requires)
    {
      if (!ContentId.IsValid(quest))
      {
        throw new System.FormatException($"dungeon tier {Id}: required quest '{quest}' is not <pack>:<name>");
      }
    }
  }
}
