/*
 * Holds per-mille night multipliers for one species: Parse reads them from a JSON object, and
 * Validate is a separate step that throws FormatException when any field is out of range.
 */
using System.Text.Json;
using Obririx.Sim.Kernel;
using static Obririx.Sim.Kernel.DefJson;

namespace Calrivan.World.Ports;

/// <summary>One night row. Aggression defaults to 1000 per mille.</summary>
public sealed record NightRow(int HealthPerMille, int DamagePerMille, int Extra)
{
  public const int MaxExtra = 8;

  public int AggressionPerMille { get; init; } = 1000;

  public void Validate(string species)
  {
    // Bounds are inclusive, so 500 and 4000 pass while 499 or 4001 fail.
    int lo = 500, hi = 4000;
    // Aggression passes only when clamping leaves it unchanged.
    bool wrong =
        HealthPerMille < lo || HealthPerMille > hi ||
        DamagePerMille < lo || DamagePerMille > hi ||
        Extra < 0 || Extra > MaxExtra ||
        AggressionPerMille != AttackTokens.ClampAggression(AggressionPerMille);
    if (wrong)
      throw new FormatException($"species {species}: night health and damage per mille must be {lo} to {hi}, extra 0 to {MaxExtra}, aggression 500 to 1500");
  }

  public static NightRow Parse(JsonElement e)
  {
    Only(e, "health_per_mille", "damage_per_mille", "extra", "aggression_per_mille");
    int hp = Int(e, "health_per_mille");
    int dp = Int(e, "damage_per_mille");
    int extra = Int(e, "extra", 0);
    int aggro = Int(e, "aggression_per_mille", 1000);
    // Parse does no range checking, so callers must call Validate.
    return new NightRow(hp, dp, extra) { AggressionPerMille = aggro };
  }
}
