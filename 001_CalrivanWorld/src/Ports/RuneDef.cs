using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A rune: an ability, bought for the player with focus (SPEC 6). Pure data.
/// JSON schema 15 adds the move -- a burst of movement before the hit, where the blow
/// lands, how wide, how often it lands and what it shoves.
///
/// SPEC 22.4: a strike scales with rank - rank_damage_per_mille adds per rank
/// above one - and names the damage type it hurts with.
/// </summary>
public sealed record RuneDef(string Id, string Family, RuneEffect Effect) : IDef
{
	public const string TypeName = "rune";
	public const string AnyFamily = "any";

	// The starting mend, base game content.
	public const string EmberMend = "base:rune_ember_mend";

	// The rune kit's starting hits, base game content (SPEC 6.3).
	public const string BrandStrike = "base:rune_brand_strike";
	public const string KindlingCleave = "base:rune_kindling_cleave";
	public const string PinningShot = "base:rune_pinning_shot";
	public const string LungingThrust = "base:rune_lunging_thrust";
	public const string WhirlingEdge = "base:rune_whirling_edge";
	public const string Earthsplitter = "base:rune_earthsplitter";
	public const string LeapingChop = "base:rune_leaping_chop";
	public const string TumblingShot = "base:rune_tumbling_shot";
	public const string Volley = "base:rune_volley";

	// The bounds the schema allows for cost and timing.
	public const int MaxFocusCost = 1000;
	public const int MaxTicks = 3000;

	public string Id { get; init; } = Id;

	/// <summary>
	/// The family of weapon it attacks with, or any.
	/// </summary>
	public string Family { get; init; } = Family;

	public RuneEffect Effect { get; init; } = Effect;
	/// <summary>
	/// This is hashed once, from the Id handed to the constructor. A `with { Id = ... }` copies the
	/// old Hash and does not recompute it.
	/// </summary>
	public uint Hash { get; } = ContentId.Hash(Id);
	public int FocusCost { get; init; }
	public int CastTicks { get; init; }
	public int CooldownTicks { get; init; }

	// The mend: a share of max vigor over its whole life, never past capacity.
	public int HealPercent { get; init; }
	public int HealTicks { get; init; }

	// The strike: its fields (SPEC 6.4), with the wind-up before the hit.
	public int WindUpTicks { get; init; }
	public int Damage { get; init; }
	/// <summary>
	/// The talent fields (SPEC 22.4): a burn, a chain, a chill and a bolt.
	/// </summary>
	public int BurnDamage { get; init; }	// per burn_period_ticks, 1 to 10000
	public int BurnTicks { get; init; }	// 25 to 3000
	public int ChainJumps { get; init; }	// 1 to 8
	public int ChainRangeMm { get; init; }	// 1 to 20000
	public int ChainPerMille { get; init; }	// 1 to 1000

	public int ChillTicks { get; init; }	// 0 to 3000
	public int BossChillTicks { get; init; }	// 0 to 3000
	public int BoltMm { get; init; }	// 1 to 1000
	public int BoltSpeedMps { get; init; }	// 10 to 60

	public int RankDamagePerMille { get; init; }	// 0 to 1000

	public int ReachMm { get; init; }
	public int HalfWidthMm { get; init; }
	public int ArcBackPerMille { get; init; }
	public int HoldTicks { get; init; }
	public int BossHoldTicks { get; init; }
	public bool Fire { get; init; }
	public DamageType DamageType { get; init; }

	// The deed it sets (SPEC 21): threat on whoever a strike lands, and a taunt
	// that forces its target. A support's buff runs its own clock.
	public int Threat { get; init; }
	public bool Taunt { get; init; }
	public int BuffTicks { get; init; }

	/// <summary>
	/// Bolt and chain also land, so they take the strike's fields and checks.
	/// </summary>
	public bool Lands => Effect is RuneEffect.Strike or RuneEffect.Bolt or RuneEffect.Chain;
	public bool Heals => Effect is RuneEffect.HealAlly or RuneEffect.HealCircle;

	/// <summary>
	/// What can be cast as a talent (SPEC 22.4): a hit, a heal, a support or an imbue.
	/// </summary>
	public bool TalentCastable => Lands || Heals || Supports || Imbues;
	public bool Imbues => Effect == RuneEffect.Imbue;
	/// <summary>What it can be struck with: a strike, or an imbue that charges one (SPEC 22.13).</summary>
	public bool HasAttack => Lands || Imbues;

	/// <summary>
	/// A talent's size at a rank: the value itself at rank one, more for every rank past
	/// it by rank_damage_per_mille (SPEC 22.4, 22.13). At
	/// rank one it is the value exactly, so an unattuned hit is what it was.
	/// </summary>
	public int ImbueValue(int value, int rank) =>
		rank <= 1 ? value : (int)((long)value * (1000 + ((rank - 1) * RankDamagePerMille)) / 1000L);
	public bool Supports => Effect is
		RuneEffect.Ward or RuneEffect.LastLight or RuneEffect.Lifeline or RuneEffect.Taunt
			or RuneEffect.Bulwark or RuneEffect.Unbroken;

	/// <summary>
	/// A talent mend's share of max vigor at a rank, in per mille: rank_damage_per_mille
	/// more for every rank past one (SPEC 22.4).
	/// </summary>
	public int HealPerMille(int rank) =>
		HealPercent * (1000 + (Math.Max(0, rank - 1) * RankDamagePerMille)) / 100;

	// ---- the move (schema 15) --------------------------------------------------

	/// <summary>
	/// A rune is a move, not only a hit (SPEC 6.3). Before the blow the adventurer
	/// covers <see cref="DashMm"/> in <see cref="DashTicks"/>, and a strike lands where
	/// that burst carried it. The dash is bounded per tick (schema 15).
	/// </summary>
	public RuneDash Dash { get; init; }	// none is not a dash
	public int DashMm { get; init; }	// 1 to 1000 a tick, while a dash is named
	public int DashTicks { get; init; }	// 1 to wind_up_ticks; it lands before the blow

	/// <summary>
	/// The strike's centre is a point the caster names within reach on cast, not
	/// only where they stand: an arc around them, or a circle at the point
	/// (SPEC 6.3). The aim is clamped to the reach.
	/// </summary>
	public bool AtAim { get; init; }	// on with area_mm alone

	/// <summary>The circle's radius; together with <see cref="AtAim"/>, and only then.</summary>
	public int AreaMm { get; init; }

	public const int MaxDashMmPerTick = 1000;
	public const int MaxPulses = 8;
	public const int MaxShoveMm = 3000;

	/// <summary>
	/// How often the strike lands on one who is still inside it: once per
	/// <c>pulse_ticks</c>, <c>pulses</c> times, each the rune's full harm (SPEC 6.3).
	/// One pulse is the default, and then <see cref="PulseTicks"/> is 0. Schema 30.
	/// </summary>
	public int Pulses { get; init; } = 1;	// 1 to 8
	/// <summary>
	/// This is 0 exactly when Pulses is 1.
	/// </summary>
	public int PulseTicks { get; init; }	// 0 to 250

	/// <summary>
	/// The shove every pulse delivers. Schema 30.
	/// </summary>
	public int ShoveMm { get; init; }	// 0 to 3000

	/// <summary>
	/// The poise every pulse brings to the blow (SPEC 22.14), 0 to 10000.
	/// </summary>
	public int Poise { get; init; }

	// ---- parse ----------------------------------------------------------------

	/// <summary>
	/// The move's knobs: the dash before the blow, where it lands, how often it lands,
	/// how far it shoves and what poise it brings.
	/// </summary>
	private RuneDef WithMoves(JsonElement e) => this with
	{
		Dash = DefJson.OptStr(e, "dash") switch
		{
			null or "none" => RuneDash.None, "along" => RuneDash.Along,
			"back" => RuneDash.Back, "to_aim" => RuneDash.ToAim,
			var d => throw Bad($"unknown dash '{d}' (none, along, back, to_aim)")
		},
		DashMm = DefJson.Int(e, "dash_mm", 0),
		DashTicks = DefJson.Int(e, "dash_ticks", 0),
		AtAim = DefJson.Int(e, "at_aim", 0) switch
		{
			0 => false, 1 => true,
			_ => throw Bad("at_aim must be 0 or 1")
		},
		AreaMm = DefJson.Int(e, "area_mm", 0),
		Pulses = DefJson.Int(e, "pulses", 1),					// 1 each strike
		PulseTicks = DefJson.Int(e, "pulse_ticks", 0),
		ShoveMm = DefJson.Int(e, "shove_mm", 0),
		Poise = DefJson.Int(e, "poise", 0)
	};

	private void ValidateMoves()
	{
		// Bolt and chain also land, but only a strike may carry a move. Pulses is compared with 1
		// because 1 is its unset value.
		if ((Dash != RuneDash.None || AtAim || Pulses != 1 || ShoveMm != 0 || Poise != 0)
			&& Effect != RuneEffect.Strike)
			throw Bad("only a strike has dash, at_aim, pulses, shove_mm or poise");
		// The dash fits its tick and lands before the swing.
		ValidateDash();
		// at_aim and a positive area_mm must come together; either one alone is rejected.
		if (AtAim != (AreaMm > 0) || AreaMm is < 0 or > 10_000)
			throw Bad("at_aim comes with area_mm 1 to 10000, and only it");
		if (AtAim && HalfWidthMm != 0)
			throw Bad("an at_aim strike is a circle (no half_width_mm)");
		// Pulses and pulse_ticks go together: 1 with 0, or 2 to 8 with 1 to 250.
		if (Pulses is < 1 or > 8 || (Pulses > 1) != (PulseTicks > 0) || PulseTicks is < 0 or > 250)
			throw Bad($"pulses 1 to 8; more than one comes with pulse_ticks 1 to 250, and only then");
		if (ShoveMm is < 0 or > 3000 || Poise is < 0 or > 10_000)
			throw Bad($"shove_mm 0 to 3000, poise 0 to 10000");
	}

	private void ValidateDash()
	{
		if (Dash == RuneDash.None)
		{
			if (DashMm != 0 || DashTicks != 0)
				throw Bad("dash_mm and dash_ticks need a dash");
			return;
		}
		// The dash must end within the wind-up, so a strike with wind_up_ticks 0 can have no dash
		// at all.
		if (DashTicks is < 1 || DashTicks > WindUpTicks)
			throw Bad("a dash lasts dash_ticks 1 to wind_up_ticks (it lands before the strike)");
		int perTick = MaxDashMmPerTick;
		// The product is taken in long because WindUpTicks is not yet bounded when this runs, so
		// DashTicks can be large. Four dash ticks allow up to 4000 mm.
		if (DashMm < 1 || DashMm > (long)perTick * DashTicks)
			throw Bad($"dash_mm 1 to {perTick} a tick");
	}

	/// <summary>
	/// The dash's length: a to_aim dash stops at the aim, never past dash_mm.
	/// With no aim it runs its whole length.
	/// </summary>
	public int DashLengthMm(int aimMm) =>
		Dash == RuneDash.ToAim && aimMm > 0 ? Math.Min(aimMm, DashMm) : DashMm;

	/// <summary>
	/// Where an aimed strike lands: for an at-aim circle, the point the aim declares,
	/// clamped to the reach; anything else lands where the caster stands.
	/// </summary>
	public void AimPoint(CastAim aim, int aimMm, int x, int y, byte facing, out int tx, out int ty)
	{
		// Both out values are set before the early return, so a strike that is not at_aim lands on
		// the caster's own point.
		tx = x; ty = y;
		if (!AtAim) return;
		aim.Direction(facing, out int dx, out int dy);
		// An aimed distance is clamped to the reach; with no aim the circle lands area_mm ahead.
		long crest = aimMm > 0 ? Math.Min(aimMm, ReachMm) : AreaMm;
		// The direction is per mille, so with dx 707 and crest 2000 the point moves 1414 mm. Both
		// axes are then held to 0 to 2,047,999.
		tx = (int)IntMath.Clamp(x + (dx * crest / 1000), 0L, 2_047_999L);
		ty = (int)IntMath.Clamp(y + (dy * crest / 1000), 0L, 2_047_999L);
	}

	/// <summary>Whether the rune can be cast with a weapon of the given family.</summary>
	public bool Fits(string family) => family is not null && (Family == AnyFamily || Family == family);

	/// <summary>
	/// Whether a point is inside the strike: a circle at the aim, a lane the caster faces,
	/// or an arc within reach that bends behind by arc_back_per_mille (SPEC 6.3).
	/// </summary>
	public bool Covers(int x, int y, int ax, int ay, int fx, int fy)
	{
		long dx = x - ax;
		long dy = y - ay;
		// The squares are taken in long, since a clamped offset of up to about two million
		// millimetres would overflow int when squared.
		if (AtAim) return (dx * dx) + (dy * dy) <= (long)AreaMm * AreaMm;
		// The facing is in per mille, so dividing by 1000 leaves along in millimetres; the same
		// holds for across.
		long along = ((dx * fx) + (dy * fy)) / 1000L;
		if (HalfWidthMm > 0)
		{
			// The signed cross product gives the side of the lane. The lane runs from the caster
			// forward to reach_mm, half_width_mm to each side.
			long across = ((dx * fy) - (dy * fx)) / 1000L;
			return along >= 0 && along <= ReachMm && across >= -HalfWidthMm && across <= HalfWidthMm;
		}
		long distSq = (dx * dx) + (dy * dy);
		if (distSq > (long)ReachMm * ReachMm) return false;
		// Behind the caster, a point counts while |along| / distance is at most arc_back_per_mille
		// / 1000, squared on both sides to stay in integers. With a facing of length 1000 and
		// arc_back_per_mille 500, a point 1000 mm away with along -400 passes (1.6e11 ≤ 2.5e11);
		// straight behind, with along -1000, it fails. At 0 nothing behind counts, and at 1000 the
		// whole reach does.
		return along >= 0 || along * along * 1_000_000L <= (long)ArcBackPerMille * ArcBackPerMille * distSq;
	}

	/// <summary>The dash and the shape the strike is cast with, into the tape's hash (schema 15).</summary>
	private void WriteMovesCanonical(SimWriter w)
	{
		w.WriteByte((byte)Dash);
		w.WriteInt32(DashMm);
		w.WriteInt32(DashTicks);
		w.WriteBool(AtAim);
		w.WriteInt32(AreaMm);
		w.WriteInt32(Pulses);
		w.WriteInt32(PulseTicks);
		w.WriteInt32(ShoveMm);
		w.WriteInt32(Poise);
	}

	private static readonly string[] MoveFields =
		["dash", "dash_mm", "dash_ticks", "at_aim", "area_mm",
			"pulses", "pulse_ticks", "shove_mm", "poise"];

	private static readonly string[] Fields =
		["id", "family", "effect", "focus_cost", "cast_ticks", "cooldown_ticks",
			"heal_percent", "heal_ticks", "wind_up_ticks", "damage", "reach_mm", "half_width_mm",
			"arc_back_per_mille", "hold_ticks", "boss_hold_ticks", "fire", "damage_type",
			"burn_damage", "burn_ticks", "chain_jumps", "chain_range_mm", "chain_per_mille",
			"rank_damage_per_mille", "buff_ticks", "threat", "taunt", "chill_ticks",
			"boss_chill_ticks", "bolt_mm", "bolt_speed_mps"];

	public static RuneDef Parse(JsonElement e)
	{
		// A new key must go into Fields or MoveFields as well as being read below.
		DefJson.Only(e, [.. Fields, .. MoveFields]);
		string id = DefJson.Str(e, "id");
		var effect = DefJson.Str(e, "effect") switch
		{
			"mend" => RuneEffect.Mend, "strike" => RuneEffect.Strike, "bolt" => RuneEffect.Bolt,
			"chain" => RuneEffect.Chain,
			"heal" => RuneEffect.HealAlly, "heal_circle" => RuneEffect.HealCircle,
			"ward" => RuneEffect.Ward, "last_light" => RuneEffect.LastLight, "lifeline" => RuneEffect.Lifeline,
			"taunt" => RuneEffect.Taunt, "bulwark" => RuneEffect.Bulwark, "unbroken" => RuneEffect.Unbroken,
			"imbue" => RuneEffect.Imbue,
			var x => throw new FormatException($"rune {id}: unknown effect '{x}' (mend, strike, bolt, chain, heal, heal_circle, ward, last_light, lifeline, taunt, bulwark, unbroken, imbue)")
		};
		// The move fields are added through a `with` copy after the main initializer. Validate
		// then sees every field at once, because its rules cross fields.
		var r = new RuneDef(id, DefJson.Str(e, "family"), effect)
		{
			FocusCost = DefJson.Int(e, "focus_cost"),
			CastTicks = DefJson.Int(e, "cast_ticks"),
			CooldownTicks = DefJson.Int(e, "cooldown_ticks"),
			HealPercent = DefJson.Int(e, "heal_percent", 0),
			HealTicks = DefJson.Int(e, "heal_ticks", 0),
			WindUpTicks = DefJson.Int(e, "wind_up_ticks", 0),
			Damage = DefJson.Int(e, "damage", 0),
			ReachMm = DefJson.Int(e, "reach_mm", 0),
			HalfWidthMm = DefJson.Int(e, "half_width_mm", 0),
			ArcBackPerMille = DefJson.Int(e, "arc_back_per_mille", 0),
			HoldTicks = DefJson.Int(e, "hold_ticks", 0),
			BossHoldTicks = DefJson.Int(e, "boss_hold_ticks", 0),
			DamageType = e.TryGetProperty("damage_type", out _)
				? DamageTypes.Parse($"rune {id}", DefJson.Str(e, "damage_type")) : DamageType.Physical,
			BurnDamage = DefJson.Int(e, "burn_damage", 0),
			BurnTicks = DefJson.Int(e, "burn_ticks", 0),
			ChainJumps = DefJson.Int(e, "chain_jumps", 0),
			ChainRangeMm = DefJson.Int(e, "chain_range_mm", 0),
			ChainPerMille = DefJson.Int(e, "chain_per_mille", 0),
			RankDamagePerMille = DefJson.Int(e, "rank_damage_per_mille", 0),
			BuffTicks = DefJson.Int(e, "buff_ticks", 0),
			Threat = DefJson.Int(e, "threat", 0),
			ChillTicks = DefJson.Int(e, "chill_ticks", 0),
			BossChillTicks = DefJson.Int(e, "boss_chill_ticks", 0),
			BoltMm = DefJson.Int(e, "bolt_mm", 0),
			BoltSpeedMps = DefJson.Int(e, "bolt_speed_mps", 0),
			Taunt = DefJson.Int(e, "taunt", 0) switch
			{
				0 => false, 1 => true,
				_ => throw new FormatException($"rune {id}: taunt must be 0 or 1")
			},
			Fire = DefJson.Int(e, "fire", 0) switch
			{
				0 => false, 1 => true,
				_ => throw new FormatException($"rune {id}: fire must be 0 or 1")
			}
		}.WithMoves(e);
		r.Validate();
		return r;
	}

	public void Validate()
	{
		if (!ContentId.IsValid(Id)) throw new FormatException($"rune id '{Id}' is not <pack>:<name>");
		if (Family != AnyFamily && !ContentId.IsValid(Family)) throw Bad("family must be 'any' or a weapon family id");

		if (FocusCost is < 1 or > MaxFocusCost) throw Bad($"focus_cost must be 1 to {MaxFocusCost}");
		if (CastTicks is < 1 or > MaxTicks || CooldownTicks is < 0 or > MaxTicks)
			throw Bad($"cast_ticks 1 to {MaxTicks}, cooldown_ticks 0 to {MaxTicks}");
		// A rune can never be recast before its own cast has ended.
		if (CooldownTicks < CastTicks) throw Bad("cooldown_ticks below cast_ticks");
		// ValidateMoves runs for every effect and first rejects move fields on anything but a
		// strike. That is why the per-effect checks below never look at them.
		ValidateMoves();

		// Imbue is tested before the other groups. Strike, bolt and chain all fall through to
		// ValidateStrike. A mend never reaches ValidateThreat.
		if (Effect == RuneEffect.Mend) ValidateMend();
		else { ValidateThreat(); if (Imbues) ValidateImbue(); else if (Supports) ValidateSupport(); else if (Heals) ValidateTalentHeal(); else ValidateStrike(); }
	}

	/// <summary>
	/// Every message is prefixed with the rune's id. Validate's first check throws without it,
	/// because an invalid id would only confuse the message.
	/// </summary>
	private FormatException Bad(string what) => new($"rune {Id}: {what}");

	/// <summary>Whether any strike field is set (SPEC 6.4).</summary>
	private bool HasStrikeFields => Damage != 0 || HoldTicks != 0 || DamageType != DamageType.Physical
		|| BurnDamage != 0 || ChainJumps != 0;

	private void ValidateMend()
	{
		if (HealPercent is < 1 or > 100 || HealTicks is < 1 or > MaxTicks)
			throw Bad($"a mend heals 1 to 100 percent over 1 to {MaxTicks} ticks");
		if (HasStrikeFields || ReachMm != 0 || BuffTicks != 0) throw Bad("a mend has no strike fields");
	}

	/// <summary>Threat and taunt are a strike's or a taunt's own deed (SPEC 21.3).</summary>
	private void ValidateThreat()
	{
		if (Threat is < 0 or > 10_000) throw Bad("threat must be 0 to 10000");
		bool drawRune =
			Effect is RuneEffect.Strike or RuneEffect.Taunt;
		if ((Threat != 0 || Taunt) && !drawRune)
			throw Bad("only a taunt or a strike has threat or taunt");
	}

	private void ValidateSupport()
	{
		// Reach is the range a targeted support reaches: one other or the adventurer
		// themself. Unbroken reaches nobody: it is the caster's own (SPEC 22.13).
		// A lifeline or a taunt lays no buff.
		bool buffs = Effect is not (RuneEffect.Lifeline or RuneEffect.Taunt);
		// Unbroken must have reach 0; every other support must have reach 1 to 20000.
		bool reach = Effect == RuneEffect.Unbroken ? ReachMm == 0 : ReachMm is >= 1 and <= 20_000;
		// A lifeline or a taunt must have buff_ticks 0; every other support needs 1 to MaxTicks.
		bool buff = buffs ? BuffTicks is >= 1 and <= MaxTicks : BuffTicks == 0;
		bool heal = Effect != RuneEffect.Lifeline ? HealPercent == 0 : HealPercent is >= 1 and <= 100;
		if (!reach || !buff || !heal) throw Bad($"a support has reach_mm 1 to 20000 (unbroken none); a buff buff_ticks 1 to {MaxTicks}; only a lifeline heal_percent 1 to 100");
		// A taunt rune must add threat, force its target, or do both.
		if (Effect == RuneEffect.Taunt && Threat == 0 && !Taunt) throw Bad("a taunt has threat or taunt");
		if (HasStrikeFields || HalfWidthMm != 0 || HealTicks != 0 || RankDamagePerMille != 0) throw Bad("a support has no strike or heal-over-time fields");
	}

	/// <summary>
	/// An imbue is a deed, not a blow: the one shape that is of no weapon family
	/// (SPEC 22.13). It charges a strike the caster makes with its element.
	/// </summary>
	private void ValidateImbue()
	{
		// An imbue is never tied to a weapon family, and its charge always lasts a while.
		if (Family != AnyFamily || BuffTicks is < 1 or > MaxTicks) throw Bad($"an imbue is of family any and charges for buff_ticks 1 to {MaxTicks}");
		if (Damage != 0 || ReachMm != 0 || HalfWidthMm != 0 || HoldTicks != 0 || WindUpTicks != 0
			|| HealPercent != 0 || HealTicks != 0 || Fire || ChainJumps != 0)
			throw Bad("an imbue has no strike, heal or jump fields");
		ValidateBurn();
		ValidateRankDamage();
		// An element it carries is an element it names, and no other element's field as well (SPEC 22.10).
		bool burns = BurnDamage > 0;
		bool chills = ChillTicks > 0 || BossChillTicks > 0;
		// A chain counts only when both its range and its share are in bounds. A half-set pair
		// fails the lightning case and also fails fire and frost, which require both to be 0.
		bool chains = ChainRangeMm is >= 1 and <= 20_000 && ChainPerMille is >= 1 and <= 1000;
		// Any damage type other than fire, frost or lightning is rejected. Each allowed element
		// carries its own field and none of the others'.
		bool elementsClean = DamageType switch
		{
			DamageType.Fire => burns && !chills && ChainRangeMm == 0 && ChainPerMille == 0,
			DamageType.Frost => chills && !burns && ChainRangeMm == 0 && ChainPerMille == 0,
			DamageType.Lightning => chains && !burns && !chills,
			_ => false
		};
		if (!elementsClean)
			throw Bad("an imbue is fire with a burn, frost with a chill or lightning with chain_range_mm 1 to 20000 and chain_per_mille 1 to 1000, and only that");
	}

	/// <summary>
	/// A healing talent's fields: a heal over time within reach, scaled by rank (SPEC 22.4).
	/// </summary>
	private void ValidateTalentHeal()
	{
		if (BuffTicks != 0) throw Bad("only a ward, last light, bulwark or unbroken has buff_ticks");
		if (HealPercent is < 1 or > 100 || HealTicks is < 1 or > MaxTicks || ReachMm is < 1 or > 20_000)
			throw Bad($"a talent heal heals 1 to 100 percent over 1 to {MaxTicks} ticks within reach_mm 1 to 20000");
		if (HasStrikeFields || HalfWidthMm != 0) throw Bad("a talent heal has no strike fields");
		ValidateRankDamage();
	}

	private void ValidateStrike()
	{
		if (BuffTicks != 0) throw Bad("only a ward, last light, bulwark or unbroken has buff_ticks");
		if (HealPercent != 0 || HealTicks != 0) throw Bad("a strike has no heal fields");
		// Keeping wind_up_ticks below cast_ticks means the hit, and any dash before it, falls
		// inside the cast.
		if (WindUpTicks < 0 || WindUpTicks >= CastTicks) throw Bad("wind_up_ticks must be 0 to below cast_ticks");
		if (Damage is < 0 or > 10_000 || ReachMm is < 1 or > 20_000 || HalfWidthMm is < 0 or > 5_000)
			throw Bad("damage 0 to 10000, reach_mm 1 to 20000, half_width_mm 0 to 5000");
		if (ArcBackPerMille is < 0 or > 1000) throw Bad("arc_back_per_mille must be 0 to 1000");
		// A boss is never held longer than anyone else.
		if (HoldTicks is < 0 or > MaxTicks || BossHoldTicks is < 0 || BossHoldTicks > HoldTicks)
			throw Bad($"hold_ticks 0 to {MaxTicks}, boss_hold_ticks 0 to hold_ticks");
		ValidateBurn();
		ValidateRankDamage();
		ValidateChain();
		ValidateBolt();
	}

	/// <summary>A bolt flies, so it has a distance and a pace (SPEC 6.4).</summary>
	private void ValidateBolt()
	{
		bool bolt = Effect == RuneEffect.Bolt;
		if (bolt && (!(BoltMm is >= 1 and <= 1000 && BoltFlight.ValidSpeed(BoltSpeedMps))
			|| HalfWidthMm != 0))
			throw Bad("a bolt has bolt_mm 1 to 1000 and bolt_speed_mps 10 to 60, no half_width_mm");
		if (!bolt && (BoltMm != 0 || BoltSpeedMps != 0)) throw Bad("only a bolt has bolt_mm or bolt_speed_mps");
		// Unlike a bolt, which must have no lane, a chain needs a positive half_width_mm.
		if (Effect == RuneEffect.Chain && !(HalfWidthMm > 0)) throw Bad("a chain arcs down a lane (half_width_mm above 0)");
	}

	/// <summary>Burn and chill are an imbue's too, so they are checked where both are (SPEC 22.10).</summary>
	private void ValidateBurn()
	{
		if (BurnDamage is < 0 or > 10_000 || BurnTicks is < 0 or > MaxTicks
			|| BurnDamage > 0 != BurnTicks >= 25)
			throw Bad($"burn_damage 1 to 10000 comes with burn_ticks 25 to {MaxTicks}");
		if (ChillTicks is < 0 or > MaxTicks || BossChillTicks is < 0 or > MaxTicks)
			throw Bad($"chill_ticks and boss_chill_ticks 0 to {MaxTicks}");
	}

	/// <summary>Rank scaling is the hit and the healing's alike (SPEC 22.4).</summary>
	private void ValidateRankDamage()
	{
		if (RankDamagePerMille is < 0 or > 1000) throw Bad("rank_damage_per_mille must be 0 to 1000");
	}

	/// <summary>Chain is a strike's own arm (SPEC 22.10): lightning arcs down the lane.</summary>
	private void ValidateChain()
	{
		bool chain = Effect == RuneEffect.Chain;
		if (ChainJumps > 8 || ChainRangeMm is < 0 or > 20_000
			|| ChainPerMille is < 0 or > 1000
			|| chain != (ChainJumps > 0) || chain != (ChainRangeMm > 0 && ChainPerMille > 0))
			throw Bad("a chain has chain_jumps 1 to 8, chain_range_mm 1 to 20000, chain_per_mille 1 to 1000; nothing else has them");
	}

	/// <summary>
	/// The write order and width are fixed. Adding, removing or reordering a write changes every
	/// rune's hash.
	/// </summary>
	public void WriteCanonical(SimWriter w)
	{
		w.WriteString(Id);
		w.WriteString(Family);
		// The enum values are written as bytes. Renumbering Effect, DamageType or RuneDash changes
		// the hash.
		w.WriteByte((byte)Effect);
		w.WriteInt32(FocusCost);
		w.WriteInt32(CastTicks);
		w.WriteInt32(CooldownTicks);
		w.WriteInt32(HealPercent);
		w.WriteInt32(HealTicks);
		w.WriteInt32(WindUpTicks);
		w.WriteInt32(Damage);
		w.WriteInt32(ReachMm);
		w.WriteInt32(HalfWidthMm);
		w.WriteInt32(ArcBackPerMille);
		w.WriteInt32(HoldTicks);
		w.WriteInt32(BossHoldTicks);
		w.WriteByte(Fire ? (byte)1 : (byte)0);
		w.WriteByte((byte)DamageType);
		// The talent fields come after the base fields, and the move fields come last.
		WriteTalentCanonical(w);
		WriteMovesCanonical(w);
	}

	/// <summary>The talent fields into the tape's hash (SPEC 27).</summary>
	private void WriteTalentCanonical(SimWriter w)
	{
		w.WriteInt32(BurnDamage);
		w.WriteInt32(BurnTicks);
		w.WriteInt32(ChainJumps);
		w.WriteInt32(ChainRangeMm);
		w.WriteInt32(ChainPerMille);
		w.WriteInt32(RankDamagePerMille);
		w.WriteInt32(BuffTicks);
		w.WriteInt32(Threat);
		w.WriteBool(Taunt);
		w.WriteInt32(ChillTicks);
		w.WriteInt32(BossChillTicks);
		w.WriteInt32(BoltMm);
		w.WriteInt32(BoltSpeedMps);
	}
}
