/*
 * Applies combat talent passives and runs the revive channel. The talent helpers read a per-player
 * passive value from the HealthTable. They either scale a damage figure, with Kindled feeding
 * Thawed and then Charged, or apply a side effect: a heal, a stamina refund, a chill, or extra
 * hits routed through Land. ChopHit records each struck monster in the ChopLanding's Struck and
 * ReactedAs arrays, and ChainReactions reads those arrays to spread reactions one hop. Revives are
 * validated against both bodies, party and range, then opened as a channel in the Revive columns.
 * StepRevives, which runs after combat/resolve, breaks, completes or wipe-checks those channels.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using static Calrivan.World.Ports.PlayerActions;
namespace Calrivan.World.Modules;

internal sealed partial class CombatModule : IModule
{
	/// A defender with the riposte talent strikes back at the monster that hit them,
	/// with a share of their own light hit.
	static void Riposte(SystemContext ctx, HealthTable t, EntityId defender, EntityId monster, long now)
	{
		// The passive is a share in thousandths, so a light hit of 200 with perMille 250 gives 50
		// before Typed adjusts it.
		int perMille = t.Passive(defender, TalentEffect.Riposte);
		int m = (int)monster.Index;
		// Nothing happens without the talent, or when the monster is out of the table or already
		// at zero hp.
		if (perMille <= 0 || !t.Has(monster) || t.HpCol[m] <= 0) return;
		int d = (int)defender.Index;
		int light = t.LightHit(defender, ctx.Read<ITuningView>().Tuning, ctx.Read<ILoadoutView>(), ctx.Read<IStatView>(), ctx.Tick);
		// Whether the defender holds run mods decides two things: if the dealt amount is credited
		// through CountAdded, and the last flag passed to SendBlow.
		bool runBorn = t.RunMods.Holds(defender);
		// Typed adjusts the raw share for Physical against monster m and reports the affinity that
		// goes on the journal line.
		int damage = Typed(t, m, (int)((long)light * perMille / 1000), DamageType.Physical, out DamageAffinity affinity);
		if (damage <= 0) return;
		MonsterBlow blow = t.DamageMonster(m, damage, ctx.Tick);
		// The credit is blow.Dealt, the amount DamageMonster reports, not the requested damage.
		if (runBorn) t.RunMods.CountAdded(defender, blow.Dealt);
		t.Journal.Add(new SwingHitEvent(ctx.Read<IBodyView>().PlayerAt(d), monster, now, blow.Dealt, blow.Killed)
			{ Affinity = affinity, Type = DamageType.Physical, Immune = blow.Immune });
		SendBlow(ctx, monster, defender, blow.Dealt, blow.Killed, AttackId.None, 0, true, false, false, false, false, runBorn);
	}

	/// A guarding defender heals the standing players around them by a share of their maximum hp.
	static void MendingGuard(SystemContext ctx, HealthTable t, EntityId defender)
	{
		int perMille = t.Passive(defender, TalentEffect.MendingGuard);
		if (perMille <= 0) return;
		IBodyView bodies = ctx.Read<IBodyView>();
		ICellView cells = ctx.Read<ICellView>();
		int d = (int)defender.Index;
		// Only the cells near the defender's own cell are scanned, and the distance test below
		// narrows that further.
		foreach (int j in CellGrid.Near(cells, CellGrid.CellOf(cells, d, bodies.X[d], bodies.Y[d])))
		{
			// Skips the defender, indexes outside either the body or the health arrays,
			// non-players, and slots whose generation is zero.
			if (j == d || j >= bodies.Kind.Length || bodies.Kind[j] != BodyKind.Player || j >= t.Slots || t.Gen[j] == 0) continue;
			long dx = bodies.X[j] - bodies.X[d], dy = bodies.Y[j] - bodies.Y[d];
			// The squared distances are compared in long, giving a 4000-unit radius without a
			// square root.
			if (dx * dx + dy * dy > 4000L * 4000L) continue;
			// A player with 500 max hp and perMille 100 is healed by 50.
			t.HealStanding(bodies.EntityAt(j), (int)((long)t.MaxHpCol[j] * perMille / 1000));
		}
	}

	/// <summary>
	/// Refunds stamina to a living, standing player. StaminaMax is refreshed from the stat view
	/// before Refund runs, then the whole action state is written back with SetActions.
	/// </summary>
	static void SecondBreath(SystemContext ctx, HealthTable t, EntityId e, int amount)
	{
		if (amount <= 0 || !t.Has(e) || t.IsDown((int)e.Index, ctx.Tick)) return;
		int i = (int)e.Index;
		ActionState state = t.Actions(i, ctx.Tick);
		state.StaminaMax = HealthTable.StaminaCap(ctx.Read<IStatView>(), t, i);
		Refund(ref state, amount);
		t.SetActions(i, in state);
	}

	/// <summary>
	/// The bonuses stack in a fixed order: Kindling applies only if the monster is burning, then
	/// Thawed, then Charged, each stage taking the previous result.
	/// </summary>
	static int Kindled(HealthTable t, int monster, EntityId attacker, int damage, long tick)
	{
		int kindling = t.Passive(attacker, TalentEffect.Kindling);
		if (kindling > 0 && t.Burns.On(monster, t.Gen[monster])) damage = (int)TalentPassives.More(damage, kindling);
		return Charged(t, attacker, Thawed(t, monster, attacker, damage, tick), tick);
	}

	/// <summary>
	/// When no charges are stored at all the damage passes unchanged. Otherwise Discharge for this
	/// attacker supplies the bonus.
	/// </summary>
	static int Charged(HealthTable t, EntityId attacker, int damage, long tick) =>
		t.Burns.ChargeCount == 0 ? damage : (int)TalentPassives.More(damage, t.Burns.Discharge(attacker, tick));

	/// <summary>
	/// True only with the Conductor talent, a brain present, and the monster either chilled or
	/// frozen past this tick.
	/// </summary>
	static bool Conducts(HealthTable t, EntityId attacker, int monster, long tick) =>
		t.Passive(attacker, TalentEffect.Conductor) > 0 && t.Brain?.Value is { } brain
		&& (brain.Chilled(monster, tick) || brain.FrozenUntil(monster) > tick);

	/// Lightning cast while the caster's focus, after paying for the rune, sits above 80% of the cap.
	static int Overcharged(SystemContext ctx, HealthTable t, RuneDef def, in PendingRune p, int damage)
	{
		int over = def.DamageType == DamageType.Lightning ? t.Passive(p.Attacker, TalentEffect.Overcharge) : 0;
		if (over <= 0 || t.Focus?.Value is not { } focus) return damage;
		// The focus cap is read for the attacker's index and generation.
		int cap = ctx.Read<IStatView>().At((int)p.Attacker.Index, p.Attacker.Generation).FocusCap;
		long spent = focus.StateOf(p.Attacker).Focus + def.FocusCost;
		// With a cap of 100, a focus state of 70 and a FocusCost of 15, spent is 85, and 8500 >
		// 8000 applies the bonus.
		return spent * 100 > cap * 80L ? (int)TalentPassives.More(damage, over) : damage;
	}

	/// A thunderclap also lands, at a share of its damage, on wet monsters near the caster
	/// that its own shape did not cover.
	static void GroundWire(SystemContext ctx, HealthTable t, IBodyView bodies, RuneDef def, in PendingRune p, int damage, long judged, long now)
	{
		// Only the thunderclap rune qualifies.
		int share = def.Id == "base:cast_thunderclap" ? t.Passive(p.Attacker, TalentEffect.GroundWire) : 0;
		if (share <= 0 || damage <= 0) return;
		ICellView cells = ctx.Read<ICellView>();
		ISurfaceView surface = ctx.Read<ISurfaceView>();
		int a = (int)p.Attacker.Index;
		int ax = bodies.X[a], ay = bodies.Y[a];
		// The facing derived from the aim lets Covers exclude monsters inside the thunderclap's
		// own shape.
		p.Aim.Direction(bodies.Facing[a], out int fx, out int fy);
		// A damage of 400 with a share of 250 lands 100 on each wired monster.
		int wired = (int)((long)damage * share / 1000);
		foreach (int q in CellGrid.Near(cells, CellGrid.CellOf(cells, a, ax, ay)))
		{
			if (!LiveMonster(t, bodies.Kind, q)) continue;
			// Positions are taken at the judged time rather than at the current tick.
			bodies.PositionAt(q, judged, out int mx, out int my);
			long dx = mx - ax, dy = my - ay;
			// A monster must be within 6000 units, outside the rune's shape, and wet this tick.
			if (dx * dx + dy * dy > 6000L * 6000L || def.Covers(mx, my, ax, ay, fx, fy) || !surface.Wet(bodies.EntityAt(q), ctx.Tick)) continue;
			Land(ctx, t, bodies, def, in p, q, ax - mx, ay - my, wired, now, true);
		}
	}

	/// <summary>
	/// The bonus applies only while the monster is frozen past this tick and Burns.Thaw returns
	/// true for that freeze.
	/// </summary>
	static int Thawed(HealthTable t, int monster, EntityId attacker, int damage, long tick)
	{
		int thaw = t.Passive(attacker, TalentEffect.Thaw);
		if (thaw <= 0 || t.Brain?.Value is not { } brain) return damage;
		long frozen = brain.FrozenUntil(monster);
		return frozen > tick && t.Burns.Thaw(new EntityId((uint)monster, t.Gen[monster]), frozen, tick)
			? (int)TalentPassives.More(damage, thaw)
			: damage;
	}

	static void HoldAndChill(SystemContext ctx, HealthTable t, RuneDef def, EntityId attacker, EntityId monster, int wet)
	{
		// LongNight counts only for the ice freeze rune.
		int night = def.Id == "base:cast_ice_freeze" ? t.Passive(attacker, TalentEffect.LongNight) : 0;
		if (def.HoldTicks > 0)
		{
			// Wet and LongNight both lengthen the hold: HoldTicks 30, wet 10 and night 20 give 60.
			// A boss hold of zero stays zero.
			RuneHoldMessage hold = new RuneHoldMessage(def.HoldTicks + wet + night, def.BossHoldTicks == 0 ? 0 : def.BossHoldTicks + wet + night)
				{ Frost = def.DamageType == DamageType.Frost };
			ctx.Send(monster, ref hold);
		}
		if (def.ChillTicks > 0 || def.BossChillTicks > 0)
		{
			// The normal chill is never lengthened. The boss chill gains LongNight ticks only when
			// it is nonzero, and Rime rides along as the third value.
			ChillMessage chill = new ChillMessage(def.ChillTicks, def.BossChillTicks == 0 ? 0 : def.BossChillTicks + night, t.Passive(attacker, TalentEffect.Rime));
			ctx.Send(monster, ref chill);
		}
	}

	static void GlacialGuard(SystemContext ctx, HealthTable t, EntityId defender, EntityId monster)
	{
		int ticks = t.Passive(defender, TalentEffect.GlacialGuard);
		if (ticks <= 0 || !t.Has(monster)) return;
		// The same tick count is used for normal and boss chill.
		ChillMessage chill = new ChillMessage(ticks, ticks, t.Passive(defender, TalentEffect.Rime));
		ctx.Send(monster, ref chill);
	}

	/// A fireball splashes 30% of its damage onto the other live monsters within the talent's radius.
	static void Flashpoint(SystemContext ctx, HealthTable t, IBodyView bodies, RuneDef def, in PendingRune p, int first, int x, int y, int damage, long judged, long now)
	{
		// The talent value is used directly as a radius, and only for the fireball.
		int radius = def.Id == "base:cast_fireball" ? t.Passive(p.Attacker, TalentEffect.Flashpoint) : 0;
		if (radius <= 0) return;
		// The splash is a fixed 30%, so 500 damage splashes 150.
		int splash = (int)(damage * 300L / 1000);
		long reach = (long)radius * radius;
		// The search centres on the impact point x, y, not on the caster.
		foreach (int g in CellGrid.Near(ctx.Read<ICellView>(), WorldUnits.CellOf(x, y)))
		{
			// The monster the fireball struck directly, passed as first, is never splashed again.
			if (g == first || !LiveMonster(t, bodies.Kind, g)) continue;
			bodies.PositionAt(g, judged, out int gx, out int gy);
			long dx = gx - x, dy = gy - y;
			if (dx * dx + dy * dy > reach) continue;
			Land(ctx, t, bodies, def, in p, g, x - gx, y - gy, splash, now, true);
		}
	}

	/// An ember field refunds stamina to the other players within its reach of the caster.
	static void Hearthfire(SystemContext ctx, HealthTable t, IBodyView bodies, RuneDef def, in PendingRune p)
	{
		int hearth = def.Id == "base:cast_ember_field" ? t.Passive(p.Attacker, TalentEffect.Hearthfire) : 0;
		if (hearth <= 0) return;
		int stamina = TalentPassives.RegenStamina(hearth, 200);
		int c = (int)p.Attacker.Index;
		// The reach is the rune's ReachMm, squared for the distance test.
		long reach = (long)def.ReachMm * def.ReachMm;
		ICellView cells = ctx.Read<ICellView>();
		foreach (int j in CellGrid.Near(cells, CellGrid.CellOf(cells, c, bodies.X[c], bodies.Y[c])))
		{
			// There is no generation check here because SecondBreath itself rejects entities that
			// are missing or down.
			if (j == c || j >= bodies.Kind.Length || bodies.Kind[j] != BodyKind.Player) continue;
			long dx = bodies.X[j] - bodies.X[c], dy = bodies.Y[j] - bodies.Y[c];
			if (dx * dx + dy * dy > reach) continue;
			SecondBreath(ctx, t, bodies.EntityAt(j), stamina);
		}
	}

	/// The strongest shieldwall among standing players near the defender who face the
	/// striker with the defender behind them.
	static int Shieldwall(SystemContext ctx, HealthTable t, IBodyView bodies, int d, int sx, int sy, long now)
	{
		// Without a talents table, no one can hold a shieldwall.
		if (t.Talents is null) return 0;
		ICellView cells = ctx.Read<ICellView>();
		int best = 0;
		foreach (int i in CellGrid.Near(cells, CellGrid.CellOf(cells, d, bodies.X[d], bodies.Y[d])))
		{
			if (i == d || i >= bodies.Kind.Length || bodies.Kind[i] != BodyKind.Player || i >= t.Slots || t.Gen[i] == 0) continue;
			if (t.IsDown(i, ctx.Tick) || !UpNow(t, i, now)) continue;
			long dx = bodies.X[d] - bodies.X[i], dy = bodies.Y[d] - bodies.Y[i];
			// A wall-holder must be within 3000 units of the defender.
			if (dx * dx + dy * dy > 3000L * 3000L) continue;
			IntGeometry.OctantVector(bodies.Facing[i], out int fx, out int fy);
			long tx = sx - bodies.X[i], ty = sy - bodies.Y[i];
			// The first dot product requires the striker in front of player i, and the second
			// requires the defender behind them. Facing east as (1,0), a striker 500 ahead gives
			// 500 > 0 and a defender 300 behind gives -300 < 0, so player i counts.
			if (tx * fx + ty * fy <= 0 || dx * fx + dy * fy >= 0) continue;
			int wall = t.Passive(bodies.EntityAt(i), TalentEffect.Shieldwall);
			// The strongest value among the qualifying walls is kept; walls do not add up.
			if (wall > best) best = wall;
		}
		return best;
	}

	static void Practised(HealthTable t, EntityId defender, int player, EntityId monster, PracticeDrill drill, long now)
	{
		// Only strikes from a practice post are counted and journaled.
		if (!t.Has(monster) || !t.IsPracticePost((int)monster.Index)) return;
		int count = t.Practice.Count(defender, drill, now);
		t.Journal.Add(new PracticeEvent(player, monster, drill, count, now));
	}

	/// <summary>
	/// Returns -1 for no reaction when the move is not attuned or no reactions exist. Otherwise the
	/// reaction is found from the damage type and the monster's burning and chilled states.
	/// </summary>
	static int ReactionOn(in ChopLanding l, int i) =>
		!l.Move.Attuned || l.T.Reactions.Count == 0
			? -1
			: l.T.Reactions.Find(l.Type, InState(l.T, ReactionState.Burning, i, l.Ctx.Tick), InState(l.T, ReactionState.Chilled, i, l.Ctx.Tick));

	/// One monster struck by a landed chop: the damage, its journal line, the blow, the
	/// reaction it raises and the burn it lights.
	static void ChopHit(ref ChopLanding l, int i, int mx, int my, bool counter, int reaction)
	{
		HealthTable t = l.T;
		EntityId monster = l.Bodies.EntityAt(i);
		ReactionDef react = l.T.Reactions.At(reaction);
		// Kindled runs first, then the reaction multiplier applies: 200 with DamagePerMille 1500
		// becomes 300.
		int baseDamage = Kindled(t, i, l.C.Attacker, l.Damage, l.Ctx.Tick);
		if (react is not null)
			baseDamage = (int)((long)baseDamage * react.DamagePerMille / 1000);
		// A null slice marks an ordinary chop and also chooses the plain poise path below.
		int? chopSlice = CounterChopPercent(in l, i);
		MonsterBlow wound = t.DamageMonster(i, Modified(l.Ctx.Rng, t, i, baseDamage, l.Now, l.Tuning, l.C.Attacker, (uint)i, l.Stats,
			l.Type, l.Ax - mx, l.Ay - my, l.Fire, out bool crit, out DamageAffinity affinity,
			l.Move.FirstOnly ? 0 : KeenEdge(t, i, l.C.Attacker),
			chopSlice), l.Ctx.Tick);
		int applied = wound.Dealt;
		bool killed = wound.Killed;
		l.T.Journal.Add(new SwingHitEvent(l.C.Player, monster, l.Now, applied, killed)
			{ Attack = l.Attack, Crit = crit, Affinity = affinity, Type = l.Type, Immune = wound.Immune });
		Decay(l.Ctx, l.C.Attacker, 0x1000_0000u | (uint)i, DurabilityRules.StrikesPerWear, WearSlots.MainHand);
		// The reaction's poise rides on top of the chop's own.
		int poise = ChopPoise(in l.Move, applied, counter) + (react?.Poise ?? 0);
		SendBlow(l.Ctx, monster, l.C.Attacker, applied, killed, default(AttackId),
			chopSlice is null ? poise : CounterChopped(in l, monster, applied, poise),
			true, true, l.Move.Knockdown, false, counter, false);
		// Once Struck is full, further hits still deal damage but are not recorded, so
		// ChainReactions never spreads from them.
		if (l.Count < l.Struck.Length)
		{
			l.Struck[l.Count] = i;
			l.ReactedAs[l.Count++] = reaction;
		}
		if (react is not null)
			React(ref l, react, reaction, monster);
		t.Imbues.Hit(in l.Imbue, l.C.Attacker, l.C.Player, monster, applied, killed, l.Move.Burn.Burns, l.Now - l.C.RewindMs);
		// A monster that was killed is never lit.
		if (!killed && l.Move.Burn.Burns)
		{
			t.Burns.Light(new Burn { Target = monster, Attacker = l.C.Attacker, Player = l.C.Player,
				Attack = l.Attack, Type = l.Type, Paid = true },
				Typed(t, i, l.Move.Burn.Damage, l.Type, out _), l.Move.Burn.Ticks, l.Ctx.Tick,
				t.Passive(l.C.Attacker, TalentEffect.Smoulder));
		}
	}

	/// Raises the reaction on the journal and pays its focus, once per reaction code.
	static void React(ref ChopLanding l, ReactionDef react, int code, EntityId monster)
	{
		// A reaction that ends burning puts out the burn before it is journaled.
		if (react.EndsState && react.State == ReactionState.Burning) l.T.Burns.End(monster);
		l.T.Journal.Add(new ReactionEvent(l.C.Player, monster, (byte)code, l.Now));
		// Each reaction code maps to one bit of a ulong. Two hits with code 3 journal twice but
		// add the code's focus only once per landing.
		ulong bit = 1UL << code;
		if ((l.PaidReactions & bit) != 0) return;
		l.PaidReactions |= bit;
		l.ReactionFocus += react.Focus;
	}

	/// Passes each direct reaction on to the live monsters in its state within its chain
	/// range, one hop. Expects the direct hits in Struck and ReactedAs.
	/// Returns how many hops landed.
	static int ChainReactions(ref ChopLanding l, ICellView cells, int direct)
	{
		long judged = l.Now - l.C.RewindMs;
		// first marks where chained hits begin. Only the first direct entries are spread, so hits
		// appended during this loop never chain again.
		int first = l.Count;
		for (int p = 0; p < direct; p++)
		{
			ReactionDef react = l.T.Reactions.At(l.ReactedAs[p]);
			if (react is null || react.ChainRangeMm <= 0) continue;
			// The chain spreads from where its own target was struck.
			l.Bodies.PositionAt(l.Struck[p], judged, out int cx, out int cy);
			long reach = (long)react.ChainRangeMm * react.ChainRangeMm;
			foreach (int o in CellGrid.Near(cells, WorldUnits.CellOf(cx, cy)))
			{
				// A full Struck array ends the whole chain, not just this reaction.
				if (l.Count >= l.Struck.Length) return l.Count - first;
				// The slice includes chain hits made so far, so no monster is struck twice in one
				// landing.
				if (!LiveMonster(l.T, l.Bodies.Kind, o) || l.Struck.Slice(0, l.Count).Contains(o)) continue;
				if (!InState(l.T, react.State, o, l.Ctx.Tick)) continue;
				l.Bodies.PositionAt(o, judged, out int ox, out int oy);
				long dx = ox - cx, dy = oy - cy;
				if (dx * dx + dy * dy > reach) continue;
				// The chained hit reuses the source's reaction code, so React pays focus only if
				// that code is new.
				ChopHit(ref l, o, ox, oy, counter: false, l.ReactedAs[p]);
			}
		}
		return l.Count - first;
	}


	/// <summary>
	/// Live means in bounds of both tables, of Monster kind, and with hp above zero.
	/// </summary>
	static bool LiveMonster(HealthTable t, ReadOnlySpan<BodyKind> kind, int i) =>
		i < kind.Length && kind[i] == BodyKind.Monster && i < t.Slots && t.HpCol[i] > 0;

	static bool InState(HealthTable t, ReactionState state, int i, long tick) => state switch
	{
		ReactionState.Burning => t.Burns.On(i, t.Gen[i]),
		ReactionState.Chilled => t.Brain?.Value is { } b && b.Chilled(i, tick),
		_ => false,
	};

	void BuildRevive(IModuleBuilder b)
	{
		// Only the target entity is written and read back; the reviver comes from the command's
		// player.
		b.Command<ReviveCommand>("hg.revive", ValidateRevive, ExecuteRevive,
			static (w, c) => w.WriteEntity(c.Target),
			static (ref SimReader r) => new ReviveCommand(r.ReadEntity()));
		b.System("revive", Phase.Execute, StepRevives)
			.Reads<IBodyView>().Reads<IStatView>().Reads<ILoadoutView>()
			.Reads<IDungeonView>().Writes<HealthTable>().After("combat/resolve");
	}

	CommandResult ValidateRevive(CommandReadContext ctx, ReviveCommand c)
	{
		IBodyView bodies = ctx.View<IBodyView>();
		// The checks run from the reviver's state to the target's, and each failure rejects with
		// its own code.
		if (!bodies.TryGetPlayer(c.Player, out EntityId reviver)) return CommandResult.Reject("body.not-joined");
		if (!_t.Has(reviver)) return CommandResult.Reject("combat.no-health");
		int r = (int)reviver.Index;
		long tick = ctx.Tick;
		if (_t.IsDown(r, tick)) return CommandResult.Reject("combat.down");
		if (Busy(_t, bodies, r, tick)) return CommandResult.Reject("combat.revive-busy");
		EntityId fallen = c.Target;
		int t = (int)fallen.Index;
		// The target must still occupy its body slot as a player, and must not be the reviver.
		if (fallen == reviver || !_t.Has(fallen) || bodies.EntityAt(t) != fallen || bodies.Kind[t] != BodyKind.Player)
			return CommandResult.Reject("combat.revive-target");
		if (!_t.IsDown(t, tick)) return CommandResult.Reject("combat.not-down");
		IPartyView party = ctx.View<IPartyView>();
		uint group = party.PartyOf(r, reviver.Generation);
		// A party id of zero means no party, and both players must share the same id.
		if (group == 0 || party.PartyOf(t, fallen.Generation) != group) return CommandResult.Reject("combat.revive-not-party");
		long dx = bodies.X[t] - bodies.X[r], dy = bodies.Y[t] - bodies.Y[r];
		if (dx * dx + dy * dy > 1500L * 1500L) return CommandResult.Reject("combat.revive-range");
		// Under active run rules, ValidateRunRevive gives the final answer.
		return _t.RunDown.Rules.Active ? ValidateRunRevive(ctx, r, fallen) : CommandResult.Accept;
	}

	void ExecuteRevive(CommandContext ctx, ReviveCommand c)
	{
		IBodyView bodies = ctx.View<IBodyView>();
		// This relies on validation having found the player, so the result is ignored.
		bodies.TryGetPlayer(c.Player, out EntityId reviver);
		int r = (int)reviver.Index;
		// Repeating the command on the same target changes nothing, so the timer is not restarted.
		if (_t.Revive.Channel[r] && _t.Revive.Target[r] == c.Target) return;
		// Switching targets first ends the old channel.
		if (_t.Revive.Channel[r]) _t.Revive.EndChannel(r, _t);
		_t.Revive.Target[r] = c.Target;
		_t.Revive.Channel[r] = true;
		// The channel completes 250 ticks later unless Broken ends it sooner.
		_t.Revive.DoneAt[r] = ctx.Tick + 250;
		// The position and hp snapshot here is what Broken compares against.
		_t.Revive.X[r] = bodies.X[r];
		_t.Revive.Y[r] = bodies.Y[r];
		_t.Revive.Hp[r] = _t.HpCol[r];
		_t.Revive.Channels++;
		_t.Revive.Reviving[(int)c.Target.Index] = true;
	}

	static bool Busy(HealthTable t, IBodyView bodies, int r, long tick)
	{
		ActionState read = t.Actions(r, tick);
		return Swinging(in read, tick) || Guarding(in read, tick) || read.Drawing
			|| bodies.IsDodging(r, tick);
	}

	static void StepRevives(SystemContext ctx)
	{
		HealthTable t = ctx.Write<HealthTable>();
		IBodyView bodies = ctx.Read<IBodyView>();
		// The channel scan is skipped when no channels are open.
		if (t.Revive.Channels > 0) StepChannels(ctx, t, bodies, ctx.Read<IStatView>(), ctx.Tick);
		// While a wipe is pending, CheckWipe is not rerun. The flag clears only once nobody is
		// down.
		if (t.Revive.WipePending)
		{
			if (t.Downed == 0) t.Revive.WipePending = false;
		}
		else if (t.Downed > 0 && ctx.Read<IDungeonView>().Active && !t.RunDown.Rules.Active)
			CheckWipe(ctx, t, bodies);
	}

	static void StepChannels(SystemContext ctx, HealthTable t, IBodyView bodies, IStatView stats, long tick)
	{
		// The first pass breaks channels or raises the hp floor, so healing mid-channel makes
		// later damage count from the higher value.
		for (int r = 0; r < t.Slots; r++)
		{
			if (!t.Revive.Channel[r]) continue;
			if (Broken(t, bodies, r, tick)) t.Revive.EndChannel(r, t);
			else if (t.HpCol[r] > t.Revive.Hp[r]) t.Revive.Hp[r] = t.HpCol[r];
		}
		// Complete closes every channel on its target at once, which is why finished channels are
		// not completed twice and the loop can stop when none remain.
		for (int r = 0; r < t.Slots && t.Revive.Channels > 0; r++)
			if (t.Revive.Channel[r] && tick >= t.Revive.DoneAt[r])
				Complete(ctx, t, bodies, stats, t.Revive.Target[r], tick);
	}

	static bool Broken(HealthTable t, IBodyView bodies, int r, long tick)
	{
		// The slot's body must still be this exact entity.
		if (t.Gen[r] == 0 || bodies.EntityAt(r) != new EntityId((uint)r, t.Gen[r])) return true;
		if (t.IsDown(r, tick) || t.HpCol[r] < t.Revive.Hp[r] || Busy(t, bodies, r, tick)) return true;
		int dx = bodies.X[r] - t.Revive.X[r], dy = bodies.Y[r] - t.Revive.Y[r];
		// Moving more than 100 units on either axis from the snapshot breaks the channel.
		if (dx > 100 || dx < -100 || dy > 100 || dy < -100) return true;
		EntityId target = t.Revive.Target[r];
		// A channel also breaks if its target is gone, has stood up, or is a wisp.
		return !t.Has(target) || !t.IsDown((int)target.Index, tick) || t.IsWisp((int)target.Index);
	}

	static void Complete(SystemContext ctx, HealthTable t, IBodyView bodies, IStatView stats, EntityId target, long tick)
	{
		int channels = 0, lead = -1;
		for (int r = 0; r < t.Slots; r++)
		{
			if (!t.Revive.Channel[r] || t.Revive.Target[r] != target) continue;
			channels++;
			if (lead < 0) lead = r;
		}
		// The revivers split a 50% hp cost. With three channels, half is 16 and rest is 2, so the
		// lead, the lowest slot, pays 18% and the others 16% of their current hp.
		int half = 50 / channels, rest = 50 - half * channels;
		for (int r = lead; r < t.Slots; r++)
		{
			if (!t.Revive.Channel[r] || t.Revive.Target[r] != target) continue;
			// The division is integer: 90 hp at 18% gives up 16.
			int taken = t.HpCol[r] * (r == lead ? half + rest : half) / 100;
			t.HpCol[r] -= taken;
			t.Revive.Target[r] = default;
			t.Revive.Channel[r] = false;
			t.Revive.DoneAt[r] = 0;
			t.Revive.Channels--;
		}
		int i = (int)target.Index;
		// The target returns with 30% of max hp but never below 1; a max of 2 gives 0, raised to
		// 1.
		int back = t.MaxHpCol[i] * 30 / 100;
		t.HpCol[i] = back < 1 ? 1 : back;
		t.RiseAt[i] = 0;
		t.AutoRiseAt[i] = 0;
		t.Revive.Reviving[i] = false;
		t.Downed--;
		t.ClearHits(i);
		t.SetActions(i, Fresh(HealthTable.StaminaCap(stats, t, i)));
		// The guard times are set far in the past, and quartering long.MinValue leaves room for
		// subtraction without wrapping.
		t.GuardStart[i] = long.MinValue / 4;
		t.GuardJudged[i] = long.MinValue / 4;
		// Grace lasts 101 ticks from this tick.
		t.Revive.GraceUntil[i] = tick + 1 + 100;
		t.Revive.ReviveCount++;
		// The lead reviver is the one credited on the journal line.
		t.Journal.Add(new PlayerRevivedEvent(bodies.PlayerAt(i), bodies.PlayerAt(lead), channels, t.HpCol[i]));
		RevivedMessage revived = new RevivedMessage(channels) { Run = t.RunDown.Rules.Active };
		ctx.Send(target, ref revived);
		ctx.Send(target, new WearMessage(DurabilityRules.ReviveWear));
	}
}
