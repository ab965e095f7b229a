/*
 * Holds immutable combat, guard, hold, arrow and day-cycle tuning with defaults, plus helpers that
 * derive combo damage, tick counts, draw-scaled values and day phase. Variants are built with init
 * or with-expressions, and nothing is checked then, so Validate must be called explicitly; it runs
 * three groups of range checks and throws ArgumentOutOfRangeException on the first group that
 * fails. Time helpers assume 20 ms per tick.
 */
using System;
namespace Calrivan.World.Ports;

public sealed record CombatTuning {
  public static readonly CombatTuning Default = new CombatTuning();

  public int TelegraphTicks { get; init; } = 0;
  public int IFrameMs { get; init; } = 200;
  public int PerfectGuardMs { get; init; } = 200;
  public int GuardCooldownMs { get; init; } = 800;
  public int GuardChipPercent { get; init; } = 30;
  public int GuardChipLightPercent { get; init; } = 0;
  public int GuardChipHeavyPercent { get; init; } = 50;
  public int GuardMissPunishMs { get; init; } = 300;
  public int GuardMissChipPercent { get; init; } = 200;
  public int GuardBreakStaggerMs { get; init; } = 360;
  public int RewindCapMs { get; init; } = 150;
  public int ArrowRewindCapMs { get; init; } = 250;
  public JudgeMode Judge { get; init; } = JudgeMode.ClientTime;
  public int CommitWindowMs { get; init; } = 350;
  public CounterCap CounterCap { get; init; } = CounterCap.Arrow;
  public bool TestHooks { get; init; } = false;
  /// <summary>
  /// Per-mille scale: 1000 stands for 1.0, so the default 2000 is 2.0.
  /// </summary>
  public int HoldBlockedPerMille { get; init; } = 2000;
  public int HoldPerfectPerMille { get; init; } = 3000;
  public int HoldPerfectFlat { get; init; } = 50;
  public int HoldGearPerMille { get; init; } = 1500;
  public int HoldFirstSight { get; init; } = 1;
  public int HoldSwitchPercent { get; init; } = 10;
  public int HoldDecayTicks { get; init; } = 25;
  public int HoldDecayPercent { get; init; } = 10;
  public int PlayerMaxHp { get; init; } = 100;
  public int MonsterMaxHp { get; init; } = 100;
  public int ComboDamage1 { get; init; } = 20;
  public int ComboDamage2 { get; init; } = 25;
  public int ComboDamage3 { get; init; } = 40;
  public int BlockStaminaPercent { get; init; } = 100;
  public int PerfectGuardStaminaRefund { get; init; } = 15;
  public int OpenedMs { get; init; } = 800;
  public int OpenedDamagePercent { get; init; } = 150;
  public int DownMs { get; init; } = 5_000;
  public int AutoRiseMs { get; init; } = 60_000;
  public int ArrowDamageMin { get; init; } = 8;
  public int ArrowDamageMax { get; init; } = 35;
  public int ArrowSpeedMin { get; init; } = 560;
  public int ArrowSpeedMax { get; init; } = 800;
  public int ArrowRangeMinMm { get; init; } = 10_000;   // 10m
  public int ArrowRangeMaxMm { get; init; } = 25_000;   // 25m
  public int DayCycleMs { get; init; } = 720_000;
  /// <summary>
  /// Derived from the same 720_000 cycle as the DayCycleMs default, so a variant that changes only
  /// DayCycleMs keeps this offset, and Validate then requires it to stay below the new cycle.
  /// </summary>
  public int DayOffsetMs { get; init; } = DayClock.OffsetMs(720_000, 320);

  /// <summary>
  /// Hit index is zero-based: zero or negative gives the first value, 1 the second, and any hit of
  /// 2 or more the third, so with defaults hit 5 deals 40.
  /// </summary>
  public int ComboDamage(int hit) => hit <= 0 ? ComboDamage1 : hit == 1 ? ComboDamage2 : ComboDamage3;
  /// <summary>
  /// Ceiling division to 20 ms ticks: 5_000 ms gives 250 ticks, 5_010 ms gives 251.
  /// </summary>
  public int DownTicks => (DownMs + 19) / 20;
  public int AutoRiseTicks => (AutoRiseMs + 19) / 20;

  /// <summary>
  /// Check groups run in a fixed order, so an invalid config reports the name from the first
  /// failing group.
  /// </summary>
  public void Validate() {
    Combat();
    ArrowsAndDay();
    Hold();
  }
  /// <summary>
  /// Several checks cover a whole group of fields but report one representative name, so the
  /// parameter name identifies the group rather than the exact field.
  /// </summary>
  private static void Need(bool ok, string name) {
    if (!ok) throw new ArgumentOutOfRangeException(name);
  }
  private static bool In(int v, int min, int max) => v >= min && v <= max;
  private void Combat() {
    Need(In(TelegraphTicks, 0, 250), nameof(TelegraphTicks));
    Need(IFrameMs >= 0 && PerfectGuardMs >= 0 && GuardCooldownMs >= 0, nameof(IFrameMs));
    // Enforces light ≤ normal ≤ heavy ≤ 100, which the defaults 0, 30, 50 satisfy.
    Need(In(GuardChipLightPercent, 0, 100) && In(GuardChipPercent, GuardChipLightPercent, 100) && In(GuardChipHeavyPercent, GuardChipPercent, 100), nameof(GuardChipPercent));
    // The miss chip percentage may not be below 100; the default is 200.
    Need(In(GuardMissPunishMs, 0, 10000) && In(GuardMissChipPercent, 100, 1000), nameof(GuardMissPunishMs));
    Need(In(GuardBreakStaggerMs, 0, 5000), nameof(GuardBreakStaggerMs));
    Need(In(RewindCapMs, 0, 280), nameof(RewindCapMs));
    Need(In(ArrowRewindCapMs, 0, 280), nameof(ArrowRewindCapMs));
    Need(CounterCap is CounterCap.Melee or CounterCap.Arrow, nameof(CounterCap));
    Need(In(CommitWindowMs, 0, 65535), nameof(CommitWindowMs));
    Need(PlayerMaxHp >= 1 && MonsterMaxHp >= 1, nameof(PlayerMaxHp));
    Need(ComboDamage1 >= 0 && ComboDamage2 >= 0 && ComboDamage3 >= 0, nameof(ComboDamage1));
    Need(In(BlockStaminaPercent, 0, 1000), nameof(BlockStaminaPercent));
    Need(In(PerfectGuardStaminaRefund, 0, 100), nameof(PerfectGuardStaminaRefund));
    Need(In(OpenedMs, 0, 10000) && In(OpenedDamagePercent, 0, 1000), nameof(OpenedMs));
    Need(In(DownMs, 0, 60_000), nameof(DownMs));
    // The lower bound is DownMs, so the auto-rise time can never be set shorter than the down
    // time.
    Need(In(AutoRiseMs, DownMs, 600_000), nameof(AutoRiseMs));
  }
  private void ArrowsAndDay() {
    Need(ArrowDamageMin >= 0 && ArrowDamageMax >= ArrowDamageMin, nameof(ArrowDamageMin));
    Need(ArrowSpeedMin >= 1 && In(ArrowSpeedMax, ArrowSpeedMin, 4000), nameof(ArrowSpeedMin));
    Need(ArrowRangeMinMm >= 0 && In(ArrowRangeMaxMm, ArrowRangeMinMm, 200000), nameof(ArrowRangeMinMm));
    Need(DayCycleMs >= 1000 && DayOffsetMs >= 0 && DayOffsetMs < DayCycleMs, nameof(DayCycleMs));
  }
  private void Hold() {
    // HoldGearPerMille has a floor of 1000, unlike the other hold values, which may be 0.
    Need(In(HoldBlockedPerMille, 0, 10000) && In(HoldPerfectPerMille, 0, 10000) && In(HoldPerfectFlat, 0, 10000) && In(HoldGearPerMille, 1000, 10000) && In(HoldFirstSight, 0, 10000), nameof(HoldBlockedPerMille));
    Need(In(HoldSwitchPercent, 0, 1000) && In(HoldDecayTicks, 1, 3000) && In(HoldDecayPercent, 0, 100), nameof(HoldSwitchPercent));
  }
  /// <summary>
  /// Tick is widened to long before the multiply by 20 to get milliseconds; DayClock converts that
  /// to a cycle position, and LightsOn at that position decides night.
  /// </summary>
  public bool NightAt(long tick) => DayClock.LightsOn(DayClock.Permille(tick * 20, DayCycleMs, DayOffsetMs));
  public bool TwilightAt(long tick) => DayClock.Twilight(DayClock.Permille(tick * 20, DayCycleMs, DayOffsetMs));
  /// <summary>
  /// Linear interpolation over 30 draw ticks, multiplying before dividing: min 8, max 35, 15 ticks
  /// gives 8 + 27*15/30 = 21. Draw values outside 0..30 are not clamped and extrapolate.
  /// </summary>
  public static int ByDraw(int min, int max, int drawTicks) => min + (max - min) * drawTicks / 30;
}
