/*
 * Describes one attack move in a moveset. Parse builds it from a JSON object, Validate checks its
 * ranges and how its fields depend on one another, and WriteCanonical writes every field in a
 * fixed order. The eight positional values are set by the constructor; the other properties are
 * init-only and are filled in by Parse's object initializer.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;
public readonly record struct MovesetMove(string Attack, int WindUpTicks, int RecoveryTicks, int StaminaCost,
	int Damage, int ReachMm, int LaneHalfWidthMm, int PoiseDamage)
{
	/// <summary>
	/// Upper bounds that Validate checks bolt_mm and move_percent against.
	/// </summary>
	public const int MaxBoltMm = 1000,
		MaxMovePercent = 100;
	/// <summary>
	/// Reads the move's fields from the JSON object. The family string is passed to the
	/// damage-type, focus, counter and burn parsers, and later to Validate.
	/// </summary>
	public static MovesetMove Parse(string family, JsonElement e)
	{
		// Passes the full list of JSON keys that a move may use.
		DefJson.Only(e, "attack", "wind_up_ticks", "recovery_ticks", "stamina_cost", "damage",
			"reach_mm", "lane_half_width_mm", "bolt_mm", "bolt_speed_mps", "arc_back_per_mille",
			"poise_damage", "damage_type", "first_only", "splash_mm", "cancel", "focus",
			"counter", "attuned", "burn", "move_percent", "knockdown");
		// When damage_type is absent, the move gets DamageType.Physical. recovery_ticks is read a
		// second time so that CancelRow.Parse receives it.
		return new MovesetMove(DefJson.Str(e, "attack"), DefJson.Int(e, "wind_up_ticks"),
			DefJson.Int(e, "recovery_ticks"), DefJson.Int(e, "stamina_cost"), DefJson.Int(e, "damage"),
			DefJson.Int(e, "reach_mm"), DefJson.Int(e, "lane_half_width_mm", 0),
			DefJson.Int(e, "poise_damage"))
		{
			ArcBackPerMille = DefJson.Int(e, "arc_back_per_mille", 0),
			BoltMm = DefJson.Int(e, "bolt_mm", 0),
			BoltSpeedMps = DefJson.Int(e, "bolt_speed_mps", 0),
			DamageType = e.TryGetProperty("damage_type", out var typeElement)
				? DamageTypes.Parse(family, DefJson.Str(e, "damage_type")) : DamageType.Physical,
			FirstOnly = DefJson.Bool(e, "first_only", false),
			SplashMm = DefJson.Int(e, "splash_mm", 0),
			Cancel = CancelRow.Parse(e, DefJson.Int(e, "recovery_ticks")),
			Focus = FocusGain.Parse(family, e),
			Counter = CounterRule.Parse(family, e),
			Attuned = DefJson.Bool(e, "attuned", false),
			Burn = BurnRule.Parse(family, e),
			MovePercent = DefJson.Int(e, "move_percent", 0),
			Knockdown = DefJson.Bool(e, "knockdown", false)
		};
	}
	/// <summary>
	/// Throws a FormatException, prefixed with the family, for the first rule that fails. For
	/// example, wind_up_ticks 5 with recovery_ticks 5 fails, but 5 with 6 passes.
	/// </summary>
	public void Validate(string family)
	{
		if (!ContentId.IsValid(Attack)) throw new FormatException(family + ": a move's attack '" + Attack + "' is not <pack>:<name>");
		if (WindUpTicks < 0 || RecoveryTicks <= WindUpTicks) throw new FormatException(family + ": a move's wind_up_ticks must be 0 or more and land before its recovery_ticks");
		if (StaminaCost < 0 || Damage < 0 || PoiseDamage < 0) throw new FormatException(family + ": stamina_cost, damage and poise_damage must be 0 or more");
		// A move cannot have zero reach. lane_half_width_mm may be 0, which means the move is not
		// a lane move unless it is a bolt.
		if (ReachMm is <= 0 or > 30000 || LaneHalfWidthMm is < 0 or > 5000) throw new FormatException(family + ": reach_mm 1 to 30000, lane_half_width_mm 0 to 5000");
		if (ArcBackPerMille is < 0 or > 1000) throw new FormatException(family + ": arc_back_per_mille must be 0 to 1000");
		// A bolt's width comes from the body it hits, so it carries no lane width or arc of its own.
		if (BoltMm is < 0 or > MaxBoltMm || (BoltMm > 0 && (LaneHalfWidthMm > 0 || ArcBackPerMille > 0)))
			throw new FormatException($"{family}: bolt_mm 0 to {MaxBoltMm}, not with lane_half_width_mm or arc_back_per_mille");
		// Only a bolt has a speed, and it must be a valid flight speed.
		if (BoltMm > 0 ? !BoltFlight.ValidSpeed(BoltSpeedMps) : BoltSpeedMps != 0)
			throw new FormatException($"{family}: a bolt (bolt_mm) flies at bolt_speed_mps 10 to 60; nothing else has one");
		// A bolt's flag and its one splash are on its own move, neither alone.
		if (FirstOnly && BoltMm == 0) throw new FormatException(family + ": first_only is a bolt's (bolt_mm)");
		// Splash requires first_only, and first_only requires a bolt. So any move with splash_mm
		// above 0 is also a bolt.
		if (SplashMm is < 0 or > 10000 || (SplashMm > 0 && !FirstOnly)) throw new FormatException(family + ": splash_mm 0 to 10000, on a first_only move");
		if (MovePercent is < 0 or > MaxMovePercent) throw new FormatException($"{family}: move_percent must be 0 to {MaxMovePercent}");
		// The cancel row is checked last, against tick values that the lines above have already
		// accepted.
		Cancel.Validate(family, WindUpTicks, RecoveryTicks);
	}

	public int ArcBackPerMille { get; init; }
	public int BoltMm { get; init; }
	public int BoltSpeedMps { get; init; }
	/// A lane move, wind and arc, and a bolt, which records onto the same lane.
	public bool IsLane => BoltMm > 0 || LaneHalfWidthMm > 0;
	/// One move's lane half-width against one body: a lane's own, a bolt's author-sized reach.
	public int HalfWidthMm(int bodyRadiusMm) => BoltMm > 0 ? ProjectileHit.ReachMm(bodyRadiusMm, BoltMm) : LaneHalfWidthMm;
	public DamageType DamageType { get; init; }
	public bool FirstOnly { get; init; }
	public int SplashMm { get; init; }
	/// This move's own cancel row.
	public CancelRow Cancel { get; init; }
	/// <summary>
	/// Parse always assigns this, so the default applies only when a move is built some other way.
	/// </summary>
	public FocusGain Focus { get; init; } = FocusGain.Default;
	public CounterRule Counter { get; init; }
	public bool Attuned { get; init; }
	public BurnRule Burn { get; init; }
	public bool Knockdown { get; init; }
	/// Attack power over this move's base damage, a percent; 0 keeps the move's own.
	public int MovePercent { get; init; }
	/// <summary>
	/// Booleans are written as a single byte, 1 or 0, and DamageType is written as a byte.
	/// Reordering the writes or adding a field changes the byte layout. The derived IsLane value is
	/// not written.
	/// </summary>
	public void WriteCanonical(SimWriter w)
	{
		w.WriteString(Attack);
		w.WriteInt32(WindUpTicks);
		w.WriteInt32(RecoveryTicks);
		w.WriteInt32(StaminaCost);
		w.WriteInt32(Damage);
		w.WriteInt32(ReachMm);
		w.WriteInt32(LaneHalfWidthMm);
		w.WriteInt32(BoltMm);
		w.WriteInt32(BoltSpeedMps);
		w.WriteInt32(ArcBackPerMille);
		w.WriteInt32(PoiseDamage);
		w.WriteByte((byte)DamageType);
		w.WriteByte(FirstOnly ? (byte)1 : (byte)0);
		w.WriteInt32(SplashMm);
		Cancel.WriteCanonical(w);
		Focus.WriteCanonical(w);
		Counter.WriteCanonical(w);
		w.WriteByte(Attuned ? (byte)1 : (byte)0);
		Burn.WriteCanonical(w);
		w.WriteInt32(MovePercent);
		w.WriteByte(Knockdown ? (byte)1 : (byte)0);
	}
}
