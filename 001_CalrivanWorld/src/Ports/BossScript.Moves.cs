namespace Calrivan.World.Ports;
using System; using System.Globalization; using System.Text; using System.Text.Json; using Obririx.Sim.Kernel;
/// <summary>One entry in a boss script: the move's role, the phases it can fire in, how often it fires
/// once it comes off cooldown, and the conditions that must hold for it to be chosen.</summary>
public sealed record BossScriptMove(string Role, int Phase, int IntervalTicks, int FirstAfterTicks, string Block, int HealPercent) {
  public int RoleIndex { get; init; } = -1;
  public int? TargetWithinMm { get; init; }
  public int TargetBeyondMm { get; init; } = 0;
  public int PlayersWithinMm { get; init; } = 0;
  public int AtLeast { get; init; }
  // 0 to 100
  public int HealthBelowPercent { get; init; }
  public bool MeterOpen { get; init; }
  public string? ArenaRole { get; init; }
  public int LitAtLeast { get; init; }
  // the phases this fires in besides its own: UntilPhase 0 is just Phase, Phase 0 is any phase
  public int UntilPhase { get; init; }
  // 0, or 2 to 16
  public int SkipEvery { get; init; }
  public bool Enraged { get; init; }
  public bool ExtraPattern { get; init; }
  public string? Reserve { get; init; }
  public string? Mark { get; init; }
  public bool Hold { get; init; }
  public bool GuardOpens { get; init; }
  public string? Then { get; init; }
  public int ThenIndex { get; init; } = -1;
  public int Weight { get; init; }
  /// <summary>
  /// &amp;&amp; binds before ||, so a nonzero Phase needs phase within Phase..UntilPhase; Phase 2
  /// with UntilPhase 4 fires in phases 2, 3 and 4.
  /// </summary>
  public bool InPhase(int phase) => Phase == 0 || phase >= Phase && phase <= (UntilPhase == 0 ? Phase : UntilPhase);
  // the distance condition of a move, falling back to the move's own range for an unset one
  public int WithinMm(in MonsterAttack move) => TargetWithinMm ?? move.TriggerMm;
  // optional fields are appended only for a move that has them, so an unchanged script is unchanged bytes
  public void WriteCanonical(SimWriter w) { w.WriteString(Role); w.WriteInt32(Phase); w.WriteInt32(IntervalTicks); w.WriteInt32(FirstAfterTicks);
    // An unset TargetWithinMm is written as -1, which Validate never accepts as a set value, so
    // the two stay apart; a null Block writes the same bytes as an empty one.
    w.WriteString(Block ?? ""); w.WriteInt32(HealPercent); w.WriteInt32(TargetWithinMm ?? -1); w.WriteInt32(TargetBeyondMm); w.WriteInt32(PlayersWithinMm);
    w.WriteInt32(AtLeast); w.WriteInt32(HealthBelowPercent); w.WriteByte(MeterOpen ? (byte)1 : (byte)0); w.WriteString(ArenaRole ?? ""); w.WriteInt32(LitAtLeast);
    // Each optional group starts with its own marker byte and the groups keep this order, so the
    // bytes show which groups are present.
    if (UntilPhase != 0 || SkipEvery != 0 || Enraged || Reserve is not null || Mark is not null) {
      w.WriteByte(193); w.WriteInt32(UntilPhase); w.WriteInt32(SkipEvery); w.WriteByte(Enraged ? (byte)1 : (byte)0); w.WriteString(Reserve ?? ""); w.WriteString(Mark ?? "");
    }
    if (Hold || GuardOpens || Then is not null) {
      // Hold is bit 1 and GuardOpens bit 2, so both set writes 3.
      w.WriteByte(194); w.WriteByte((byte)((Hold ? 1 : 0) | (GuardOpens ? 2 : 0))); w.WriteString(Then ?? "");
    }
    // A zero Weight writes nothing, the same bytes as a move with no weight.
    if (Weight != 0) { w.WriteByte(195); w.WriteInt32(Weight); }
    if (ExtraPattern) w.WriteByte(196);
  }
  internal void Validate(string where) {
    if (Phase < 0 || Phase > 5) throw new FormatException($"{where}: phase must be 0 to {5}");
    if (IntervalTicks < 0 || IntervalTicks > 1000000 || FirstAfterTicks < 0 || FirstAfterTicks > 1000000) throw new FormatException($"{where}: every_ticks, cooldown_ticks and first_after_ticks must be 0 to {1000000}");
    if (UntilPhase != 0 && (Phase == 0 || UntilPhase < Phase || UntilPhase > 5)) throw new FormatException(where + ": until_phase goes with a phase and is that phase or later");
    // Read as (Block is bloom_channel) != (HealPercent > 0): it throws when either holds without
    // the other, and for a heal above 100.
    ValidateTurns(where); if (Block == "bloom_channel" != HealPercent > 0 || HealPercent > 100) throw new FormatException(where + ": heal_percent (1 to 100) goes with block bloom_channel only");
    if (TargetWithinMm is < 0 or > 50000 || TargetBeyondMm < 0 || TargetBeyondMm > 50000 || PlayersWithinMm < 0 || PlayersWithinMm > 50000) throw new FormatException(where + ": ranges must be 0 to 50000 mm");
    if (AtLeast < 0 || AtLeast > 5 || HealthBelowPercent < 0 || HealthBelowPercent > 100 || LitAtLeast < 0 || LitAtLeast > 8) throw new FormatException($"{where}: at_least 1 to {5}, health_below_percent 1 to 100, lit_at_least 0 to {8}");
  }
  // The two turn fields.
  private void ValidateTurns(string where) {
    // 0 turns skipping off; 1 is refused along with anything outside 0 to 16.
    if (SkipEvery is < 0 or > 16 or 1) throw new FormatException(where + ": skip_every must be 2 to 16");
    if (Weight is < 0 or > 1000) throw new FormatException($"{where}: weight must be 0 to {1000}");
  }
}
/// <summary>A boss's ground roll: the role it plays, the distance that triggers it, and the taken,
/// taken-max and break limits that go with it.</summary>
public sealed record BossFire(string Role, int NearMm, int TakenPercent, int TakenMax, int BreakPercent) {
  public void WriteCanonical(SimWriter w) { w.WriteString(Role); w.WriteInt32(NearMm); w.WriteInt32(TakenPercent); w.WriteInt32(TakenMax); w.WriteInt32(BreakPercent); }
  internal void Validate(string where) { if (NearMm < 0 || NearMm > 50000 || TakenPercent < 0 || TakenPercent > 400 || TakenMax < 0 || TakenMax > 8 || BreakPercent < 0 || BreakPercent > 400) throw new FormatException($"{where}: fire near_mm 0 to 50000, taken_percent and break_percent 0 to 400, taken_max 0 to {8}"); }
};
