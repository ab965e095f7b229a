/*
 * Keeps per-entity combat state in column arrays and small lists: revive channels and grace
 * windows, run-down rules and wisp flags, run modifier rows with their damage split and ground
 * patches, swing aims, and burns with their thaw and charge records. The column tables are indexed
 * by an entity's row, sized by Grow and cleared a row at a time by Reset. Each table writes itself
 * to a SimWriter and reads back in the same field order. Several of them skip or reject rows whose
 * HealthTable generation is 0, so the HealthTable must already hold its rows when Read runs.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Per-row revive state: a row with Channel set is working on Target until DoneAt, and Reviving
/// marks a row that some channel is working on.
/// </summary>
internal sealed class ReviveTable
{
	/// <summary>
	/// Live channel total, kept in step by Reset, EndChannel and Read rather than counted from the
	/// Channel column.
	/// </summary>
	public int Channels;
	public EntityId[] Target = Array.Empty<EntityId>();
	public bool[] Channel = Array.Empty<bool>();
	public long[] DoneAt = Array.Empty<long>();
	public int[] X = Array.Empty<int>();
	public int[] Y = Array.Empty<int>();
	public int[] Hp = Array.Empty<int>();
	/// <summary>
	/// Zero means no grace; InGrace is true only while the tick is strictly before this value.
	/// </summary>
	public long[] GraceUntil = Array.Empty<long>();
	public bool[] Reviving = Array.Empty<bool>();
	public long WipeTick, WipeCount, ReviveCount;
	public bool InGrace(int index, long tick) => tick < GraceUntil[index];
	public bool WipePending;

	/// <summary>
	/// Every column is grown to the same capacity so one row index is valid in all of them.
	/// </summary>
	public void Grow(int cap)
	{
		EntityColumns.Grow(ref Target, cap);
		EntityColumns.Grow(ref Channel, cap);
		EntityColumns.Grow(ref DoneAt, cap);
		EntityColumns.Grow(ref X, cap);
		EntityColumns.Grow(ref Y, cap);
		EntityColumns.Grow(ref Hp, cap);
		EntityColumns.Grow(ref GraceUntil, cap);
		EntityColumns.Grow(ref Reviving, cap);
	}

	public void Reset(int i)
	{
		Reviving[i] = false;
		// Drops the total only if this row was channelling, so resetting an idle row leaves
		// Channels unchanged.
		if (Channel[i]) Channels--;
		Target[i] = default;
		Channel[i] = false;
		DoneAt[i] = 0;
		X[i] = Y[i] = Hp[i] = 0;
		GraceUntil[i] = 0;
	}

	// Ends a channel early. This drops the count and the downed's Reviving if no one is still working on them.
	public void EndChannel(int r, HealthTable health)
	{
		// Despite its name, this holds the entity being revived by row r.
		var helper = Target[r];
		Target[r] = default;
		Channel[r] = false;
		DoneAt[r] = 0;
		Channels--;
		// Row r is already cleared, so this finds only other channels on the same entity; if one
		// remains, Reviving stays set.
		for (int h = 0; h < health.Slots; h++)
			if (Channel[h] && Target[h] == helper) return;
		// The index and generation check keeps a stale target from clearing Reviving on a row that
		// now holds another entity.
		if (helper.Index < health.Slots && health.Gen[helper.Index] == helper.Generation)
			Reviving[(int)helper.Index] = false;
	}

	public void Write(SimWriter w, HealthTable health)
	{
		// Layout: channel count and rows, grace count and rows, then the wipe and revive fields;
		// Read expects exactly this order.
		w.WriteInt32(Channels);
		for (int i = 0; i < health.Slots; i++)
		{
			if (health.Gen[i] == 0 || !Channel[i]) continue;
			w.WriteInt32(i); w.WriteEntity(Target[i]);
			w.WriteInt64(DoneAt[i]); w.WriteInt32(X[i]); w.WriteInt32(Y[i]); w.WriteInt32(Hp[i]);
		}
		// Counted first because the reader needs the number of grace rows before their entries.
		int held = 0;
		for (int i = 0; i < health.Slots; i++)
			if (health.Gen[i] != 0 && GraceUntil[i] != 0) held++;
		w.WriteInt32(held);
		for (int i = 0; i < health.Slots; i++)
		{
			if (health.Gen[i] == 0 || GraceUntil[i] == 0) continue;
			w.WriteInt32(i); w.WriteInt64(GraceUntil[i]);
		}
		w.WriteInt64(WipeTick); w.WriteBool(WipePending); w.WriteInt64(WipeCount); w.WriteInt64(ReviveCount);
	}

	public void Read(ref SimReader r, HealthTable health)
	{
		// Channels is rebuilt from the rows read below rather than taken from the saved count.
		Channels = 0; WipeTick = 0; WipePending = false; WipeCount = 0; ReviveCount = 0;
		int channels = r.ReadInt32();
		for (int n = 0; n < channels; n++)
		{
			int i = ReadRow(ref r, health);
			Target[i] = r.ReadEntity(); Channel[i] = true;
			DoneAt[i] = r.ReadInt64(); X[i] = r.ReadInt32(); Y[i] = r.ReadInt32(); Hp[i] = r.ReadInt32();
			Channels++;
		}
		int graced = r.ReadInt32();
		for (int n = 0; n < graced; n++)
			GraceUntil[ReadRow(ref r, health)] = r.ReadInt64();
		WipeTick = r.ReadInt64(); WipePending = r.ReadBool(); WipeCount = r.ReadInt64(); ReviveCount = r.ReadInt64();
	}

	/// <summary>
	/// Rejects a negative index through the unsigned compare and rejects rows with no entity, so
	/// every index used afterwards is safe to store into.
	/// </summary>
	private static int ReadRow(ref SimReader r, HealthTable health)
	{
		int i = r.ReadInt32();
		if ((uint)i >= (uint)health.Slots || health.Gen[i] == 0)
			throw new InvalidOperationException("combat save: revive row for no entity");
		return i;
	}
}

/// <summary>
/// Saves the run-down rules and which live rows are wisps.
/// </summary>
internal sealed class RunDownTable
{
	public RunDownRules Rules;
	public bool[] Wisp = Array.Empty<bool>();

	public void Grow(int cap) => EntityColumns.Grow(ref Wisp, cap);
	public void Reset(int index) => Wisp[index] = false;

	/// <summary>
	/// Two passes: the first counts wisps so the count can be written ahead of their row indices.
	/// </summary>
	public void Write(SimWriter w, HealthTable health)
	{
		w.WriteInt32(Rules.BleedOutTicks);
		w.WriteInt32(Rules.StandPercent);
		int count = 0;
		for (int i = 0; i < health.Slots; i++)
			if (health.Gen[i] != 0 && Wisp[i]) count++;
		w.WriteInt32(count);
		for (int i = 0; i < health.Slots; i++)
			if (health.Gen[i] != 0 && Wisp[i]) w.WriteInt32(i);
	}

	public void Read(ref SimReader r, HealthTable health)
	{
		Rules = new RunDownRules(r.ReadInt32(), r.ReadInt32());
		// Rules loaded from a save must either equal None or pass their own Valid check.
		SaveRule.Require(Rules == RunDownRules.None || Rules.Valid, "combat save: run down rules out of range");
		int count = r.ReadInt32();
		SaveRule.Require(count >= 0, "combat save: wisps below 0");
		SaveRule.Require(count <= health.Slots, "combat save: more wisps than rows");
		for (int i = 0; i < count; i++)
		{
			int index = r.ReadInt32();
			SaveRule.Require(index >= 0 && index < health.Slots, "combat save: a wisp's row outside the rows");
			SaveRule.Require(health.Gen[index] != 0, "combat save: a wisp on an empty row");
			// A wisp must be on a row whose RiseAt is set; any other row fails the load.
			SaveRule.Require(health.RiseAt[index] != 0, "combat save: a wisp that is no down player");
			Wisp[index] = true;
		}
	}
}

/// <summary>
/// Run modifier rows per entity, plus the ground patches they leave, with helpers that scale damage
/// and health by per-mille bonuses.
/// </summary>
internal sealed class RunModTable
{
	public readonly EntityTable<RunModRow> Rows = new("combat");
	public readonly List<RunPatch> Patches = new();
	public RunModifierBook Book = new(Array.Empty<RunModifierDef>());

	public RunModifierSet Resolve(in RunModRow row)
	{
		// The six modifier slots are copied into a stack span for ModifierCaps.Resolve.
		Span<uint> slots = stackalloc uint[6];
		for (int i = 0; i < slots.Length; i++) slots[i] = row.Slots[i];
		return ModifierCaps.Resolve(slots, Book, row.DamageCap, row.HealthCap,
			row.AuraHealth, row.MainFamily, row.RangedFamily);
	}

	public bool Holds(EntityId e) => !e.IsNone && Rows.Has(e);

	public int Passive(EntityId e, TalentEffect effect)
	{
		// Gives 0 when there are no rows or the entity holds none.
		return Rows.Count != 0 && Rows.TryGet(e, out var row) ? row.Set.PassiveValue(effect) : 0;
	}

	public int Bonused(EntityId attacker, int damage)
	{
		int bonus = DamageBonus(attacker);
		// Scales by 1000 plus the bonus in long arithmetic so large damage cannot overflow; damage
		// 100 with bonus 500 gives 100 * 1500 / 1000 = 150.
		return bonus == 0 ? damage : (int)((long)damage * (1000 + bonus) / 1000);
	}

	public int Unbonused(EntityId attacker, int dealt)
	{
		int bonus = DamageBonus(attacker);
		// Inverts Bonused with truncation and a floor of 1: dealt 150 with bonus 500 gives 150000
		// / 1500 = 100. Returns 0, not dealt, when there is no bonus.
		return bonus == 0 ? 0 : Math.Max(1, (int)(((long)dealt * 1000) / (1000 + bonus)));
	}

	public int BasePart(EntityId attacker, int dealt)
		=> DamageBonus(attacker) == 0 ? dealt : Math.Min(dealt, Unbonused(attacker, dealt));

	public int Healthier(EntityId e, int maxHp)
	{
		// Maximum health 200 with a health bonus of 250 becomes 200 * 1250 / 1000 = 250.
		return Rows.Count != 0 && Rows.TryGet(e, out var row) && row.Set.HealthBonus != 0
			? (int)((long)maxHp * (1000 + row.Set.HealthBonus) / 1000)
			: maxHp;
	}

	private int DamageBonus(EntityId attacker)
		=> Rows.Count != 0 && Rows.TryGet(attacker, out var row) ? row.Set.DamageBonus : 0;

	/// <summary>
	/// Splits a hit into the holder's own part and the part the bonus added, so both totals add up
	/// to everything dealt.
	/// </summary>
	public void CountOwn(EntityId attacker, int dealt)
	{
		if (dealt <= 0 || !Holds(attacker)) return;
		ref var row = ref Rows.Get(attacker);
		int bonus = row.Set.DamageBonus;
		// Rounds to the nearest instead of truncating: 151 dealt at bonus 500 gives (151000 + 750)
		// / 1500 = 101 base and 50 added.
		int @base = bonus == 0 ? dealt : (int)(((long)dealt * 1000 + (1000 + bonus) / 2) / (1000 + bonus));
		row.BaseDealt += @base;
		row.AddedDealt += dealt - @base;
	}

	/// <summary>
	/// All of this damage counts as added, with none as base.
	/// </summary>
	public void CountAdded(EntityId holder, int dealt)
	{
		if (dealt <= 0 || !Holds(holder)) return;
		Rows.Get(holder).AddedDealt += dealt;
	}

	public RunDamage Dealt(EntityId holder)
		=> Holds(holder) && Rows.TryGet(holder, out var row) ? new RunDamage(row.BaseDealt, row.AddedDealt) : default;

	/// <summary>
	/// Row fields, then the patch list; Read takes the same order and checks each range.
	/// </summary>
	public void Write(SimWriter w)
	{
		Rows.Write(w, static (w, in row) =>
		{
			for (int i = 0; i < 6; i++) w.WriteUInt32(row.Slots[i]);
			w.WriteInt32(row.AuraHealth);
			w.WriteInt32(row.DamageCap);
			w.WriteInt32(row.HealthCap);
			w.WriteUInt32(row.MainFamily);
			w.WriteUInt32(row.RangedFamily);
			WriteSet(w, in row.Set);
			w.WriteInt64(row.BaseDealt);
			w.WriteInt64(row.AddedDealt);
		});
		w.WriteInt32(Patches.Count);
		foreach (var patch in Patches)
		{
			w.WriteEntity(patch.Owner);
			w.WriteUInt32(patch.Modifier);
			w.WriteInt32(patch.X);
			w.WriteInt32(patch.Y);
			w.WriteInt32(patch.ReachMm);
			w.WriteInt32(patch.Damage);
			w.WriteInt64(patch.UntilTick);
			w.WriteInt64(patch.NextTick);
		}
	}

	public void Read(ref SimReader r)
	{
		// Each row is read field by field, with the per-mille and damage totals checked before it
		// is accepted.
		Rows.Read(ref r, 39, 39, 39, static (ref SimReader r, int _) =>
		{
			RunModRow row = default;
			for (int i = 0; i < 6; i++) row.Slots[i] = r.ReadUInt32();
			(row.AuraHealth, row.DamageCap, row.HealthCap) = (r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
			(row.MainFamily, row.RangedFamily) = (r.ReadUInt32(), r.ReadUInt32());
			SaveRule.Require(PerMilleInRange(row.AuraHealth), "combat save: a run aura's health outside its range");
			SaveRule.Require(PerMilleInRange(row.DamageCap), "combat save: a run damage cap outside its range");
			SaveRule.Require(PerMilleInRange(row.HealthCap), "combat save: a run health cap outside its range");
			(row.Set, row.BaseDealt, row.AddedDealt) = (ReadSet(ref r), r.ReadInt64(), r.ReadInt64());
			SaveRule.Require(row.BaseDealt >= 0, "combat save: a run body's own damage below 0");
			SaveRule.Require(row.AddedDealt >= 0, "combat save: a run body's added damage below 0");
			return row;
		});
		int patches = r.ReadInt32();
		// Patch count must be between 0 and 32 before any patch is read; the list is cleared only
		// after that check.
		SaveRule.Require(patches >= 0 && patches <= 32, "combat save: run patches past the cap");
		Patches.Clear();
		for (int i = 0; i < patches; i++)
		{
			var patch = new RunPatch
			{
				Owner = r.ReadEntity(), Modifier = r.ReadUInt32(),
				X = r.ReadInt32(), Y = r.ReadInt32(), ReachMm = r.ReadInt32(),
				Damage = r.ReadInt32(), UntilTick = r.ReadInt64(), NextTick = r.ReadInt64(),
			};
			// Reach is in millimetres, limited to 0 to 8000, the same limit used for an effect's
			// reach.
			SaveRule.Require(patch.ReachMm is >= 0 and <= 8000,
				"combat save: a patch's reach outside its range");
			SaveRule.Require(patch.Damage >= 0, "combat save: a patch's damage below 0");
			Patches.Add(patch);
		}
	}

	/// <summary>
	/// The effect count goes out as one byte, and only that many effects follow.
	/// </summary>
	private static void WriteSet(SimWriter w, in RunModifierSet s)
	{
		w.WriteInt32(s.DamageBonus);
		w.WriteInt32(s.HealthBonus);
		w.WriteInt32(s.DamageScale);
		w.WriteByte(s.Count);
		for (int i = 0; i < s.Count; i++)
		{
			var e = s.Effects[i];
			w.WriteUInt32(e.Modifier);
			w.WriteByte((byte)e.Trigger);
			w.WriteByte((byte)e.Block);
			w.WriteInt32(e.Value);
			w.WriteInt32(e.ReachMm);
			w.WriteInt32(e.DurationTicks);
			w.WriteInt32(e.Count);
			w.WriteByte((byte)e.Passive);
			w.WriteUInt32(e.Family);
		}
	}

	private static RunModifierSet ReadSet(ref SimReader r)
	{
		var s = new RunModifierSet
		{
			DamageBonus = r.ReadInt32(),
			HealthBonus = r.ReadInt32(),
			DamageScale = r.ReadInt32(),
			Count = r.ReadByte(),
		};
		// Checked before the loop so at most six effects are read into the set's effect slots.
		SaveRule.Require(s.Count <= 6, "combat save: run modifiers past the slots");
		SaveRule.Require(PerMilleInRange(s.DamageBonus), "combat save: a run damage bonus outside its range");
		SaveRule.Require(PerMilleInRange(s.HealthBonus), "combat save: a run health bonus outside its range");
		SaveRule.Require(PerMilleInRange(s.DamageScale), "combat save: a run damage scale outside its range");
		for (int i = 0; i < s.Count; i++) s.Effects[i] = ReadEffect(ref r);
		return s;
	}

	/// <summary>
	/// Arguments are read in the order WriteSet writes them; the enum bytes are cast first and
	/// range-checked after.
	/// </summary>
	private static RunEffect ReadEffect(ref SimReader r)
	{
		var effect = new RunEffect(
			r.ReadUInt32(),
			(ModifierTrigger)r.ReadByte(),
			(ModifierBlock)r.ReadByte(),
			r.ReadInt32(),
			r.ReadInt32(),
			r.ReadInt32(),
			r.ReadInt32(),
			(TalentEffect)r.ReadByte(),
			r.ReadUInt32());
		// Trigger and block bytes must fall within their known enum ranges, and each number must
		// fall within its own bound.
		SaveRule.Require((byte)effect.Trigger <= (byte)ModifierTrigger.ChargedHit, "combat save: a run modifier's trigger unknown");
		var block = effect.Block;
		SaveRule.Require((byte)block is >= (byte)ModifierBlock.Damage and <= (byte)ModifierBlock.EmberGreed, "combat save: a run modifier's block unknown");
		int value = effect.Value;
		SaveRule.Require(value is >= 0 and <= 1000, "combat save: a run modifier's value outside its range");
		value = effect.ReachMm;
		SaveRule.Require(value is >= 0 and <= 8000, "combat save: a run modifier's reach outside its range");
		value = effect.DurationTicks;
		SaveRule.Require(value is >= 0 and <= 500, "combat save: a run modifier's duration outside its range");
		value = effect.Count;
		SaveRule.Require(value is >= 0 and <= 4, "combat save: a run modifier's count outside its range");
		return effect;
	}

	/// <summary>
	/// Per-mille values run from 0 to 1000 inclusive.
	/// </summary>
	private static bool PerMilleInRange(int value) => value is >= 0 and <= 1000;
}

/// <summary>
/// Holds a swing aim per entity row; a reset row holds CastAim.Facing.
/// </summary>
internal sealed class SwingAimTable
{
	public CastAim[] At = Array.Empty<CastAim>();
	public void Grow(int cap) => EntityColumns.Grow(ref At, cap);
	public void Reset(int index) => At[index] = CastAim.Facing;

	/// <summary>
	/// Only live rows with a set aim are saved, in ascending row order, which the reader requires.
	/// </summary>
	public void Write(SimWriter w, HealthTable health)
	{
		int count = 0;
		for (int i = 0; i < health.Slots; i++)
			if (health.Gen[i] != 0 && At[i].IsSet) count++;
		w.WriteInt32(count);
		for (int i = 0; i < health.Slots; i++)
		{
			if (health.Gen[i] == 0 || !At[i].IsSet) continue;
			w.WriteInt32(i);
			At[i].Write(w);
		}
	}

	public void Read(ref SimReader r, HealthTable health)
	{
		// Every row is reset first, so any row missing from the save ends up facing.
		for (int i = 0; i < health.Slots; i++) Reset(i);
		int count = r.ReadInt32();
		if (count < 0) throw new SimFormatException("combat save: negative swing aim row count");
		int last = -1;
		for (int n = 0; n < count; n++)
		{
			int i = r.ReadInt32();
			// Indices must strictly rise, which rejects duplicates as well as unsorted rows and
			// empty rows.
			if (i <= last || i >= health.Slots || health.Gen[i] == 0)
				throw new SimFormatException("combat save: swing aim rows out of order or without a row");
			last = i;
			At[i] = CastAim.Read(ref r);
			// A saved row that reads back unset is rejected, since Write saves only set aims.
			if (!At[i].IsSet) throw new SimFormatException("combat save: a swing aim row without an aim");
		}
	}
}

/// <summary>
/// Burns in progress, thaw records and per-player charges, each kept in an array that doubles when
/// full, with a count of used entries.
/// </summary>
internal sealed class BurnTable
{
	public Burn[] Running = new Burn[4];
	public int Count;
	public (EntityId Target, long Until)[] Thawed = new (EntityId, long)[4];
	public int ThawCount;
	public (EntityId Player, long Until, int PerMille)[] Charges = new (EntityId, long, int)[4];
	public int ChargeCount;

	public void Charge(EntityId player, long until, int perMille)
	{
		// Zero or negative charges are not stored, so a stored charge always has a positive
		// PerMille.
		if (perMille <= 0) return;
		// A player holds at most one charge; a new one replaces the old value and expiry.
		for (int i = 0; i < ChargeCount; i++)
			if (Charges[i].Player == player)
			{
				Charges[i] = (player, until, perMille);
				return;
			}
		if (ChargeCount == Charges.Length) Array.Resize(ref Charges, Charges.Length * 2);
		Charges[ChargeCount++] = (player, until, perMille);
	}

	/// <summary>
	/// Compacts the list in place, drops charges expired at this tick, and removes and returns the
	/// first live charge for the player, or 0 if none.
	/// </summary>
	public int Discharge(EntityId player, long tick)
	{
		int kept = 0;
		int perMille = 0;
		for (int i = 0; i < ChargeCount; i++)
		{
			if (Charges[i].Until <= tick) continue;
			if (Charges[i].Player == player && perMille == 0) perMille = Charges[i].PerMille;
			else Charges[kept++] = Charges[i];
		}
		ChargeCount = kept;
		return perMille;
	}

	/// <summary>
	/// Prunes expired entries, then returns false if the same monster and expiry are already
	/// recorded, so one thaw is not counted twice; otherwise records it and returns true.
	/// </summary>
	public bool Thaw(EntityId monster, long until, long tick)
	{
		int kept = 0;
		bool had = false;
		for (int i = 0; i < ThawCount; i++)
		{
			if (Thawed[i].Until <= tick) continue;
			if (Thawed[i].Target == monster && Thawed[i].Until == until) had = true;
			Thawed[kept++] = Thawed[i];
		}
		ThawCount = kept;
		if (had) return false;
		if (ThawCount == Thawed.Length) Array.Resize(ref Thawed, Thawed.Length * 2);
		Thawed[ThawCount++] = (monster, until);
		return true;
	}

	public void Add(in PendingRune p, RuneDef def, AttackId attack,
		EntityId monster, int total, long tick, int longer = 0)
		=> Light(new Burn
		{
			Target = monster, Attacker = p.Attacker, Player = p.Player,
			Attack = attack, Type = def.DamageType,
		}, total, def.BurnTicks, tick, longer);

	/// <summary>
	/// Burns run in steps of 25 ticks, at least one: 100 ticks makes 4 steps. Left scales total by
	/// the stepped count from TalentPassives.More over the plain step count, so if More leaves 4
	/// unchanged Left equals total, and the first step falls 25 ticks later.
	/// </summary>
	public void Light(Burn b, int total, int ticks, long tick, int longer)
	{
		int steps = Math.Max(1, ticks / 25);
		int over = (int)TalentPassives.More(steps, longer); // a talent that lingers the burn
		b.Left = (int)((long)total * over / steps);
		b.Steps = over;
		b.Next = tick + 25;
		// One fire per attacker per monster; a new lighting takes it over.
		for (int i = 0; i < Count; i++)
			if (Running[i].Target == b.Target && Running[i].Attacker == b.Attacker)
			{
				Running[i] = b;
				return;
			}
		if (Count == Running.Length) Array.Resize(ref Running, Running.Length * 2);
		Running[Count++] = b;
	}

	/// <summary>
	/// Removes every burn on the monster from any attacker and reports whether there was one.
	/// </summary>
	public bool End(EntityId monster)
	{
		int kept = 0;
		for (int i = 0; i < Count; i++)
			if (Running[i].Target != monster) Running[kept++] = Running[i];
		bool had = kept < Count;
		Count = kept;
		return had;
	}

	/// <summary>
	/// Matches on both index and generation so a reused row does not count as burning.
	/// </summary>
	public bool On(int index, uint gen)
	{
		for (int i = 0; i < Count; i++)
			if (Running[i].Target.Index == index && Running[i].Target.Generation == gen) return true;
		return false;
	}

	/// <summary>
	/// Writes burns, thaws, then charges, each list preceded by its count.
	/// </summary>
	public void Write(SimWriter w)
	{
		w.WriteInt32(Count);
		for (int i = 0; i < Count; i++)
		{
			ref var b = ref Running[i];
			w.WriteEntity(b.Target); w.WriteEntity(b.Attacker); w.WriteInt32(b.Player);
			w.WriteByte((byte)b.Attack); w.WriteByte((byte)b.Type);
			w.WriteInt32(b.Left); w.WriteInt32(b.Steps); w.WriteInt64(b.Next); w.WriteBool(b.Paid);
		}
		w.WriteInt32(ThawCount);
		for (int i = 0; i < ThawCount; i++)
		{
			w.WriteEntity(Thawed[i].Target);
			w.WriteInt64(Thawed[i].Until);
		}
		w.WriteInt32(ChargeCount);
		for (int i = 0; i < ChargeCount; i++)
		{
			w.WriteEntity(Charges[i].Player);
			w.WriteInt64(Charges[i].Until);
			w.WriteInt32(Charges[i].PerMille);
		}
	}

	/// <summary>
	/// Counts are reset before reading, and each array doubles as needed, so any non-negative count
	/// fits.
	/// </summary>
	public void Read(ref SimReader r)
	{
		Count = 0;
		int count = r.ReadInt32();
		if (count < 0) throw new SimFormatException("combat save: negative burn count");
		for (int i = 0; i < count; i++)
		{
			if (Count == Running.Length) Array.Resize(ref Running, Running.Length * 2);
			Running[Count++] = new Burn
			{
				Target = r.ReadEntity(), Attacker = r.ReadEntity(), Player = r.ReadInt32(),
				Attack = (AttackId)r.ReadByte(), Type = (DamageType)r.ReadByte(),
				Left = r.ReadInt32(), Steps = r.ReadInt32(), Next = r.ReadInt64(), Paid = r.ReadBool(),
			};
		}

		ThawCount = 0;
		int thawed = r.ReadInt32();
		if (thawed < 0) throw new SimFormatException("combat save: negative thaw count");
		for (int i = 0; i < thawed; i++)
		{
			if (ThawCount == Thawed.Length) Array.Resize(ref Thawed, Thawed.Length * 2);
			Thawed[ThawCount++] = (r.ReadEntity(), r.ReadInt64());
		}
		ChargeCount = 0;
		int charges = r.ReadInt32();
		if (charges < 0) throw new SimFormatException("combat save: negative charge count");
		for (int i = 0; i < charges; i++)
		{
			if (ChargeCount == Charges.Length) Array.Resize(ref Charges, Charges.Length * 2);
			Charges[ChargeCount++] = (r.ReadEntity(), r.ReadInt64(), r.ReadInt32());
		}
	}
}
