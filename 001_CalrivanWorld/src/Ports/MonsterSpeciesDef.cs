using Obririx.Sim.Kernel;
using System.Text.Json;
using System;
using System.Collections.Generic;

namespace Calrivan.World.Ports;

public sealed record MonsterSpeciesDef(
	string Id, int ChaseSpeedMmPerTick, int WanderSpeedMmPerTick,
	int ReturnSpeedMmPerTick,
	int AggroRadiusMm, int LeashRadiusMm, int WanderRadiusMm,
	int AlertTicks, int GiveUpTicks, int ReturnGiveUpTicks, int AggroScanEveryTicks,
	int RecoverTicks, int StrikeDamage, int RespawnTicks) : IDef
{
	public const string TypeName = "species";
	public const string RootWolf = "tardale:root_wolf";
	public uint Hash { get; } = ContentId.Hash(Id);

	public MonsterRank Rank { get; init; } = MonsterRank.Common;

	// Per cents.
	public int MaxHpPercent { get; init; } = 100;

	public int Level { get; init; } = 1;

	public int XpPerMille { get; init; }

	// How much of a hit in the forward third of the body comes through, per cents.
	public int FrontDamagePercent { get; init; } = 100;

	// Steps turned towards the target each tick once close, out to turn_mm; the
	// default turn is one clean AddHeading per tick.
	public int CloseTurnMm { get; init; }
	public int CloseTurnSteps { get; init; }

	// Damage through fire, per cents: a plant monster burns worse than the default
	// 100.
	public int FireDamagePercent { get; init; } = 100;

	public DamageRow DamageTypes { get; init; }

	// Immune to the rot's wilt, like the plant monsters.
	public bool RotGrown { get; init; }

	// Grown out of the fire: unhurt by it and not caught alight by it.
	public bool FireImmune { get; init; }

	// Dummy: standing still, never acting, taking hits forever.
	public bool Practice { get; init; }

	public BossBlocks Boss { get; init; }

	// Poise against being staggered; hits at or above it break a staggered stance.
	public int Poise { get; init; }

	// How far it may roam from home, per cents of the leash radius.
	public const int DefaultTetherPercent = 150;
	public int TetherPercent { get; init; } = DefaultTetherPercent;

	// How wide it stands, as a radius in millimetres.
	public int BodyRadiusMm { get; init; } = 400;

	// What it floats away on; only some carry either (obririx's rot, night).
	public NightRow Night { get; init; }

	public MonsterViewDef View { get; init; }

	// Role to attack, for the script.
	public IReadOnlyList<string> Attacks { get; init; } = Array.Empty<string>();

	public MonsterAttack[] Moves { get; init; } = Array.Empty<MonsterAttack>();
	public MonsterAttack Move(int role) => Moves[role];

	// The attack whose table this code is from (AttackId.cs), and its roll: the
	// span the monster variants share, the EliteMul/BossMul spans.
	public MonsterAttack? MoveOf(byte action)
	{
		// Moves are tried in array order and the first whose span holds the action wins. With Id
		// 40 and Repeats 3, action 41 gives roll 1 and returns a copy with Id 41; action 39 gives
		// roll -1 and is skipped. Nothing matching gives null.
		foreach (var a in Moves)
		{
			var roll = action - (byte)a.Id;
			if (roll < 0 || roll >= a.Repeats) continue;
			// Roll 0 is the authored attack itself; a later roll gets a copy carrying the action's
			// own id.
			return roll == 0 ? a : a with { Id = (AttackId)action };
		}
		return null;
	}

	// The attack named for a role, by id, as the content asked for it.
	public string AttackFor(string role)
	{
		// Any role not in Roles throws rather than returning an empty attack.
		var i = RoleIndex(role);
		return i >= 0 ? Attacks[i] : throw new ArgumentException(
			$"species {Id}: no attack role '{role}'", nameof(role));
	}

	// How much health this one has, of the tuning's figure.
	public int MaxHp(CombatTuning tuning) => (int)IntMath.Max(
		1L, (long)tuning.MonsterMaxHp * MaxHpPercent / 100);

	// True from mini boss upwards.
	public bool UsesHold => (byte)Rank >= (byte)MonsterRank.MiniBoss;

	/// <summary>
	/// Every copy must write the same bytes in the same order. Moving, adding or dropping a write
	/// changes the canonical form, and copies then disagree.
	/// </summary>
	public void WriteCanonical(SimWriter w)
	{
		// The thirteen required numbers always come first, in constructor order.
		w.WriteString(Id);
		w.WriteInt32(ChaseSpeedMmPerTick);
		w.WriteInt32(WanderSpeedMmPerTick);
		w.WriteInt32(ReturnSpeedMmPerTick);
		w.WriteInt32(AggroRadiusMm);
		w.WriteInt32(LeashRadiusMm);
		w.WriteInt32(WanderRadiusMm);
		w.WriteInt32(AlertTicks);
		w.WriteInt32(GiveUpTicks);
		w.WriteInt32(ReturnGiveUpTicks);
		w.WriteInt32(AggroScanEveryTicks);
		w.WriteInt32(RecoverTicks);
		w.WriteInt32(StrikeDamage);
		w.WriteInt32(RespawnTicks);
		// Optional trailing shares, in one frozen order, each only where it
		// differs from the wolf's.
		if (Rank != MonsterRank.Common) w.WriteByte((byte)Rank);
		if (MaxHpPercent != 100) { w.WriteByte((byte)Tag.MaxHpPct); w.WriteInt32(MaxHpPercent); }
		if (FrontDamagePercent != 100) { w.WriteByte((byte)Tag.FrontDmgPct); w.WriteInt32(FrontDamagePercent); }
		if (FireDamagePercent != 100) { w.WriteByte((byte)Tag.FireDmgPct); w.WriteInt32(FireDamagePercent); }
		if (RotGrown) w.WriteByte((byte)Tag.RotGrown);
		if (FireImmune) w.WriteByte((byte)Tag.FireImmune);
		if (Practice) w.WriteByte((byte)Tag.Practice);
		if (Boss is not null)
		{
			w.WriteByte((byte)Tag.Boss);
			Boss.WriteCanonical(w);
		}
		if (Attacks.Count > 0)
		{
			w.WriteByte((byte)Tag.Attacks);
			w.WriteInt32(Attacks.Count);
			foreach (var a in Attacks) w.WriteString(a);
		}
		// The script and the windup sit between Attacks and Brain in the frozen order, so their
		// writes are placed here and not at the end.
		WriteScript(w);
		WriteWindUp(w);
		if (Brain is not null)
		{
			w.WriteByte((byte)Tag.Brain);
			Brain.WriteCanonical(w);
		}
		if (Poise != 0) { w.WriteByte((byte)Tag.Poise); w.WriteInt32(Poise); }
		if (CloseTurnMm != 0)
		{
			w.WriteByte((byte)Tag.CloseTurn);
			w.WriteInt32(CloseTurnMm);
			w.WriteInt32(CloseTurnSteps);
		}
		if (Level != 1) { w.WriteByte((byte)Tag.Level); w.WriteInt32(Level); }
		if (TetherPercent != DefaultTetherPercent) { w.WriteByte((byte)Tag.Tether); w.WriteInt32(TetherPercent); }
		if (BodyRadiusMm != 400) { w.WriteByte((byte)Tag.Body); w.WriteInt32(BodyRadiusMm); }
		if (XpPerMille != 0)
		{
			w.WriteByte((byte)Tag.XpPerMille); w.WriteInt32(XpPerMille);
		}
		if (DamageTypes.Bits != 0)
		{
			w.WriteByte((byte)Tag.DamageTypes); w.WriteUInt16(DamageTypes.Bits);
		}
		// Aggression is only written inside a night block, and only when it is not 1000.
		if (Night is { } night)
		{
			w.WriteByte((byte)Tag.Night);
			w.WriteInt32(night.HealthPerMille);
			w.WriteInt32(night.DamagePerMille);
			w.WriteInt32(night.Extra);
			if (night.AggressionPerMille != 1000)
			{
				w.WriteByte((byte)Tag.Aggression);
				w.WriteInt32(night.AggressionPerMille);
			}
		}
	}

	// Reads a species from its content JSON.
	public static MonsterSpeciesDef Parse(JsonElement e)
	{
		// Any key outside this list is left to DefJson.Only.
		DefJson.Only(e,
			"id", "attacks", "chase_speed_mm_per_tick", "wander_speed_mm_per_tick",
			"return_speed_mm_per_tick", "aggro_radius_mm", "leash_radius_mm",
			"wander_radius_mm", "alert_ticks", "give_up_ticks", "return_give_up_ticks", "aggro_scan_every_ticks",
			"recover_ticks", "strike_damage", "respawn_ticks",
			"rank", "max_hp_percent", "front_damage_percent", "fire_damage_percent",
			"rot_grown", "fire_immune", "boss", "poise", "night", "close_turn_mm",
			"close_turn_steps_per_tick", "client", "level", "xp_per_mille", "damage_types",
			"script", "brain", "body_mm", "practice", "wind_up", "tether_percent");
		var id = DefJson.Str(e, "id");
		var species = new MonsterSpeciesDef(
			Id: id,
			ChaseSpeedMmPerTick: DefJson.Int(e, "chase_speed_mm_per_tick"),
			WanderSpeedMmPerTick: DefJson.Int(e, "wander_speed_mm_per_tick"),
			ReturnSpeedMmPerTick: DefJson.Int(e, "return_speed_mm_per_tick"),
			AggroRadiusMm: DefJson.Int(e, "aggro_radius_mm"),
			LeashRadiusMm: DefJson.Int(e, "leash_radius_mm"),
			WanderRadiusMm: DefJson.Int(e, "wander_radius_mm"),
			AlertTicks: DefJson.Int(e, "alert_ticks"),
			GiveUpTicks: DefJson.Int(e, "give_up_ticks"),
			ReturnGiveUpTicks: DefJson.Int(e, "return_give_up_ticks"),
			AggroScanEveryTicks: DefJson.Int(e, "aggro_scan_every_ticks"),
			RecoverTicks: DefJson.Int(e, "recover_ticks"),
			StrikeDamage: DefJson.Int(e, "strike_damage"),
			RespawnTicks: DefJson.Int(e, "respawn_ticks"))
		{
			Rank = e.TryGetProperty("rank", out _)
				? ParseRank(DefJson.Str(e, "id"), DefJson.Str(e, "rank"))
				: MonsterRank.Common,
			MaxHpPercent = e.TryGetProperty("max_hp_percent", out _)
				? DefJson.Int(e, "max_hp_percent") : 100,
			Level = e.TryGetProperty("level", out _)
				? DefJson.Int(e, "level") : 1,
			XpPerMille = e.TryGetProperty("xp_per_mille", out _)
				? DefJson.Int(e, "xp_per_mille") : 0,
			FrontDamagePercent = e.TryGetProperty("front_damage_percent", out _)
				? DefJson.Int(e, "front_damage_percent") : 100,
			FireDamagePercent = e.TryGetProperty("fire_damage_percent", out _)
				? DefJson.Int(e, "fire_damage_percent") : 100,
			DamageTypes = e.TryGetProperty("damage_types", out var dt)
				? DamageRow.Parse("species " + id, dt) : DamageRow.Normal,
			RotGrown = e.TryGetProperty("rot_grown", out _)
				&& Flag(DefJson.Str(e, "id"), "rot_grown", DefJson.Int(e, "rot_grown")),
			FireImmune = e.TryGetProperty("fire_immune", out _)
				&& Flag(DefJson.Str(e, "id"), "fire_immune", DefJson.Int(e, "fire_immune")),
			Practice = e.TryGetProperty("practice", out _)
				&& Flag(DefJson.Str(e, "id"), "practice", DefJson.Int(e, "practice")),
			Boss = e.TryGetProperty("boss", out var b)
				? BossBlocks.Parse(DefJson.Str(e, "id"), b) : null,
			Attacks = ParseAttacks(id, e, out var roles),
			Roles = roles,
			Poise = e.TryGetProperty("poise", out _)
				? DefJson.Int(e, "poise") : 0,
			TetherPercent = DefJson.Int(e, "tether_percent", DefaultTetherPercent),
			BodyRadiusMm = e.TryGetProperty("body_mm", out _)
				? DefJson.Int(e, "body_mm") : 400,
			CloseTurnMm = e.TryGetProperty("close_turn_mm", out _) ? DefJson.Int(e, "close_turn_mm") : 0,
			CloseTurnSteps = e.TryGetProperty("close_turn_steps_per_tick", out _)
				? DefJson.Int(e, "close_turn_steps_per_tick") : 0,
			Night = e.TryGetProperty("night", out var n) ? NightRow.Parse(n) : null,
			Brain = e.TryGetProperty("brain", out var br)
				? MonsterBrainJson.Parse(id, roles, br) : null,
			View = e.TryGetProperty("client", out var v) ? MonsterViewDef.Parse(id, roles, v) : null,
		}.WithScript(e).WithWindUp(e);
		// Parse never returns a species that fails Validate.
		species.Validate();
		return species;
	}

	// A yes-or-no trait, where given, is written as 0 or 1.
	static bool Flag(string id, string field, int v)
	{
		// Any other number, such as 2 or -1, is rejected rather than read as true.
		if (v is not (0 or 1))
			throw new FormatException($"species {id}: {field} must be 0 or 1");
		return v == 1;
	}

	public void Validate()
	{
		if (!ContentId.IsValid(Id))
			throw new FormatException("species id '" + Id + "' is not <pack>:<name>");
		// ParseAttacks fills both lists together, so a mismatch only comes from a species built by
		// hand.
		if (Attacks.Count != Roles.Count)
			throw new FormatException(
				$"species {Id}: names {Roles.Count} roles for {Attacks.Count} attacks");
		ValidateScript();
		ValidateWindUp();
		Brain?.Validate("species " + Id, Rank);
		ValidateShares();
		Boss?.Validate(Id);
		// Both values are zero (no close turning), or both are set in range: 1 to 20000 mm and 1
		// to 64 steps. Only one of them set is rejected.
		if (CloseTurnMm != 0 == (CloseTurnSteps == 0)
			|| CloseTurnMm < 0 || CloseTurnMm > 20_000
			|| CloseTurnSteps < 0 || CloseTurnSteps > 64)
			throw new FormatException(
				"species " + Id + ": close_turn_mm (1 to 20000) and close_turn_steps_per_tick (1 to 64) come together");
		BodyBlock.CheckRadius("species " + Id + ": body_mm", BodyRadiusMm);
		Night?.Validate(Id);
		// Zero fails as well as negatives; all thirteen core numbers must be at least 1.
		Positive(ChaseSpeedMmPerTick, WanderSpeedMmPerTick, ReturnSpeedMmPerTick,
			AggroRadiusMm, LeashRadiusMm, WanderRadiusMm,
			AlertTicks, GiveUpTicks, ReturnGiveUpTicks, AggroScanEveryTicks,
			RecoverTicks, StrikeDamage, RespawnTicks);
		if (AggroRadiusMm > 100_000 || LeashRadiusMm > 1_000_000
			|| WanderRadiusMm > 100_000 || ChaseSpeedMmPerTick > 1000)
			throw new FormatException("species " + Id + ": a radius or speed is out of range");
	}

	void ValidateShares()
	{
		// These ranges are inclusive; for example a tether of 100 to 400 percent is 1 to 4 times
		// the leash radius.
		if (MaxHpPercent is < 1 or > 10000)
			throw new FormatException("species " + Id + ": max_hp_percent must be 1 to 10000");
		if (Level is < 1 or > 50)
			throw new FormatException(
				$"species {Id}: level must be 1 to 50");
		if (XpPerMille is < 0 or > 100_000)
			throw new FormatException("species " + Id + ": xp_per_mille must be 0 to 100000");
		if (FrontDamagePercent is < 0 or > 100)
			throw new FormatException("species " + Id + ": front_damage_percent must be 0 to 100");
		// Fire damage may only go up from the default, never below 100.
		if (FireDamagePercent is < 100 or > 1000)
			throw new FormatException("species " + Id + ": fire_damage_percent must be 100 to 1000");
		if (TetherPercent is < 100 or > 400)
			throw new FormatException("species " + Id + ": tether_percent must be 100 to 400");
		if (Poise is < 0 or > 100_000)
			throw new FormatException("species " + Id + ": poise must be 0 to 100000");
	}

	static MonsterRank ParseRank(string id, string rank) => rank switch
	{
		"common" => MonsterRank.Common,
		"elite" => MonsterRank.Elite,
		"mini_boss" => MonsterRank.MiniBoss,
		"boss" => MonsterRank.Boss,
		_ => throw new FormatException(
			$"species {id}: unknown rank '{rank}' (common, elite, mini_boss, boss)"),
	};

	void Positive(params int[] values)
	{
		foreach (var v in values)
			if (v <= 0) throw new FormatException("species " + Id + ": every number must be positive");
	}

	// What each attack is for towards the script, in attacks order: "lunge",
	// "primary", "heavy", and so on; the content's name for the role, not fixed
	// here since each attack list reads differently. Empty when no attack has a
	// role either.
	public IReadOnlyList<string> Roles { get; init; } = Array.Empty<string>();

	// Full boss scripting, the alternative to Brain.
	public BossScript Script { get; init; }

	public MonsterBrain Brain { get; init; }

	// Index of the role's attack in attacks; the content asked for it by name.
	public int RoleIndex(string role)
	{
		// A linear scan; the first role with that name wins.
		for (int i = 0; i < Roles.Count; i++)
			if (Roles[i] == role) return i;
		return -1;
	}

	MonsterSpeciesDef WithScript(JsonElement e)
	{
		if (!e.TryGetProperty("script", out var s)) return this;
		// The script is resolved against Roles, so it needs at least one named attack.
		if (Roles.Count == 0)
			throw new FormatException("species " + Id + ": a script needs at least one attack");
		return this with { Script = BossScriptJson.Parse(Id, s).Resolve(Id, Roles, Boss) };
	}

	void WriteScript(SimWriter w)
	{
		if (Script is null) return;
		w.WriteByte((byte)Tag.Script);
		Script.WriteCanonical(w);
	}

	// The Monster.Brain and The boss script are the two mutually exclusive brain sources: exactly one per species.
	void ValidateScript()
	{
		// This is true both when neither is set and when both are, so exactly one must be present.
		if ((Script is null) == (Brain is null))
			throw new FormatException(
				"species " + Id + ": needs a brain or a script, not both");
	}

	// attacks is an object from role name to attack id: the canonical order on
	// the wire, its bytes, is the order written, so the reads cannot differ.
	static IReadOnlyList<string> ParseAttacks(string id, JsonElement e, out IReadOnlyList<string> roles)
	{
		roles = Array.Empty<string>();
		// With no attacks key, both lists stay empty.
		if (!e.TryGetProperty("attacks", out var a)) return Array.Empty<string>();
		if (a.ValueKind != JsonValueKind.Object)
			throw new FormatException("species " + id + ": attacks must be an object from role to attack id");
		var atk = new List<string>();
		var names = new List<string>();
		// EnumerateObject yields properties in document order, so Roles and Attacks keep the
		// content's order, and that is also the order written.
		foreach (var r in a.EnumerateObject())
		{
			// A role name must be 1 to 24 characters of a-z, 0-9 or _; for example "heavy_2"
			// passes and "Heavy" fails.
			if (r.Name.Length is 0 or > 24 || !IsRoleName(r.Name))
			throw new FormatException($"species {id}: attack role '{r.Name}' must be 1 to 24 lower case letters, digits or underscores");
			if (r.Value.ValueKind != JsonValueKind.String || !ContentId.IsValid(r.Value.GetString()))
				throw new FormatException($"species {id}: attack for '{r.Name}' must be an attack id <pack>:<name>");
			names.Add(r.Name);
			atk.Add(r.Value.GetString());
		}
		// Both lists are copied into arrays, so they keep the same length and index alignment.
		roles = names.ToArray();
		return atk.ToArray();
	}

	static bool IsRoleName(string s)
	{
		foreach (char c in s)
			if (!((c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c == '_')) return false;
		return true;
	}

	// The rhythm of an attack windup: who commits and at what share of the
	// windup. Empty where the windup and the commitment do not share a clock.
	public WindUpRhythm WindUp { get; init; }

	// The content writes it as a windup per roll: the string path, the attack
	// path, stat and variable expressions in all three. Unset, the attack's
	// authored backswing stands.
	MonsterSpeciesDef WithWindUp(JsonElement e)
	{
		// An absent wind_up leaves WindUp null, and then nothing is written for it.
		if (!e.TryGetProperty("wind_up", out var w)) return this;
		var parsed = WindUpRhythm.Parse("species " + Id, Roles, w);
		return this with { WindUp = parsed };
	}

	void WriteWindUp(SimWriter w)
	{
		if (WindUp is null) return;
		w.WriteByte((byte)Tag.WindUp);
		WindUp.WriteCanonical(w);
	}

	void ValidateWindUp() => WindUpRhythm.Check("species " + Id, Rank, WindUp);

	/// <summary>
	/// These numbers appear as bytes in the canonical form. Changing one changes every species that
	/// writes that tag.
	/// </summary>
	enum Tag : byte
	{
		Level = 170, XpPerMille = 171, MaxHpPct = 161, FrontDmgPct = 162, FireDmgPct = 163,
		DamageTypes = 172,
		RotGrown = 165, FireImmune = 166, Poise = 167, Boss = 164, Attacks = 165,
		Practice = 176, Night = 168, CloseTurn = 169, Script = 174, Brain = 175,
		Body = 173, Aggression = 177, WindUp = 179, Tether = 180,
	}
}
