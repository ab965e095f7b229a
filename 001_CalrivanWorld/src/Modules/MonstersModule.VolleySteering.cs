using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class MonstersModule : IModule
{
    /// <summary>Aims circle <paramref name="k"/>: at its own target if that player stands,
    /// else at the monster's target, else it keeps the previous circle's heading (the
    /// monster's own for the first circle).</summary>
    private static void AimCircle(
        BrainTable t, IBodyView bodies, IHealthView health, int i, MotherRow m, int k, long tick)
    {
        int fx = t.FromX[i];
        int fy = t.FromY[i];
        if (StandingPlayer(bodies, health, m.Target[k], tick, out int tx, out int ty)
            || StandingPlayer(bodies, health, t.Target[i], tick, out tx, out ty))
        {
            m.Heading[k] = Lunge.HeadingOf(tx - fx, ty - fy);
            m.Steps[k] = (byte)MonsterAttacks.LobSteps(tx - fx, ty - fy);
        }
        else
        {
            // Fallback: the first circle keeps the monster's heading and a lob of 1 step.
            m.Heading[k] = k > 0 ? m.Heading[k - 1] : t.Heading[i];
            m.Steps[k] = k > 0 ? m.Steps[k - 1] : (byte)1;
        }
        t.Heading[i] = m.Heading[k];
        t.LobCol[i] = m.Steps[k];
        t.ActionCol[i] = (byte)VolleyId(t, i, k);
        // Every aimed circle pushes the state deadline to one telegraph from now.
        t.StateUntil[i] = tick + m.Telegraph;
    }

    /// <summary>The script's volley move.</summary>
    private static MonsterAttack VolleyMove(BrainTable t, int i)
    {
        var bs = t.Sp[i].Script;
        return t.Sp[i].Move(bs.Moves[bs.BlockMove("volley")].RoleIndex);
    }

    /// <summary>The action id of circle <paramref name="k"/>: the move's id plus k.</summary>
    private static AttackId VolleyId(BrainTable t, int i, int k) =>
        (AttackId)((byte)VolleyMove(t, i).Id + k);

    /// <summary>Is <paramref name="action"/> one of this script's volley circles?</summary>
    private static bool IsVolley(BrainTable t, int i, AttackId action)
    {
        var m = VolleyMove(t, i);
        // Circles take consecutive ids upward from the move's id, one per repeat. An action below
        // the move's id gives a negative k and fails.
        int k = (byte)action - (byte)m.Id;
        return k >= 0 && k < m.Repeats;
    }

    /// <summary>
    /// The player's centre, or none if the row — or the slot it names — is dead or
    /// down. A stale id whose slot has been dealt to a monster or prop reads as none
    /// too: its body is not a player's and its health is not theirs.
    /// </summary>
    private static bool StandingPlayer(IBodyView bodies, IHealthView health, EntityId e, long tick, out int x, out int y)
    {
        int i = (int)e.Index;
        // Checks run in this order so that IsNone and the bounds are tested before the slot is
        // indexed, and a recycled slot then fails the generation or the kind test.
        bool up = !e.IsNone && i < bodies.SlotCount && bodies.Generation[i] == e.Generation
            && bodies.Kind[i] == BodyKind.Player && !health.IsDown(i, tick);
        x = up ? bodies.X[i] : 0;
        y = up ? bodies.Y[i] : 0;
        return up;
    }

    /// <summary>Channel bloom: meter need from how many players stand near, then wind up and spawn its pools.</summary>
    private static void StartBloom(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, int x, int y, in MonsterAttack bloom)
    {
        Span<int> near = stackalloc int[5];
        // The five-slot span caps the count given to the meter at five. The -1 skips no one.
        int n = NearPlayers(ctx, bodies, health, i, x, y, 15_000, -1, near);
        t.Bosses.Add(i).StartMeter(t.Sp[i].Boss.Meter.Need(n, 0));
        StartWindUp(t, i, x, y, t.Heading[i], in bloom, ctx.Tick);
        BloomPools(ctx, t, bodies.EntityAt(i), i, x, y, bloom.Id);
    }

    /// <summary>Spawns a bloom pool at each offset of the bloom ring around (x,y).</summary>
    private static void BloomPools(
        SystemContext ctx, BrainTable t, EntityId self, int i, int x, int y, AttackId bloom)
    {
        ReadOnlySpan<int> ring = Hazards.BloomRing;
        int strike = t.Strike(i);
        // The ring holds x, y offset pairs. A trailing odd entry is ignored.
        for (int k = 0; k + 1 < ring.Length; k += 2)
        {
            var pool = Hazards.Spawn(HazardKind.BloomPool, x + ring[k], y + ring[k + 1],
                strike, cause: bloom);
            ctx.Send(self, ref pool);
        }
    }

    /// <summary>The volley's wind-up: the circles track, the later circles start and each
    /// circle lands at its moment; after the last landing the monster recovers.</summary>
    private static void WindUpVolley(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, EntityId self)
    {
        long tick = ctx.Tick;
        MonsterAttack volley = VolleyMove(t, i);
        MotherRow m = t.Mother(i);
        long tb = tick - m.VolleyStart;
        TrackCircles(ctx, t, bodies, health, i, m, volley.TrackDegS, tb);
        // Events fire strictly in index order, and several can fire in one tick if it catches up.
        // Event k below 2 starts circle k+1, so circle 0 is never started here, and events 2 to 4
        // land circles 0 to 2. With a telegraph of 60, circles 1 and 2 start at 15 and 30 ticks
        // from the volley start, and circles 0, 1 and 2 land at 60, 75 and 90.
        while (m.VolleyNext < 5 && tb >= VolleyEventAt(m.Telegraph, m.VolleyNext))
        {
            int k = m.VolleyNext;
            if (k < 2) StartCircle(ctx, t, bodies, health, i, m, k + 1, tb);
            else LandCircle(ctx, t, i, self, m, k - 2);
            m.VolleyNext++;
        }
        // Recovery begins only after all five events, so the last landing comes telegraph + 30
        // ticks after the volley start.
        if (m.VolleyNext < 5) return;
        t.StateCol[i] = MonsterState.Recover;
        t.StateUntil[i] = tick + volley.RecoverTicks;
    }

    /// <summary>
    /// Turns each circle thrown so far toward its target (else the monster's target) at the
    /// move's track rate; a circle whose heading is already held keeps it. The monster's
    /// heading and lob follow the last circle thrown.
    /// </summary>
    private static void TrackCircles(
        SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, MotherRow m, int trackDegS, long tb)
    {
        if (trackDegS == 0) return;
        long tick = ctx.Tick;
        // Circles thrown so far: one before the first start event, two after it, and three from
        // the second start on.
        int throwing = IntMath.Min(m.VolleyNext, 2) + 1;
        int fx = t.FromX[i];
        int fy = t.FromY[i];
        for (int k = 0; k < throwing; k++)
        {
            // Ticks until circle k lands. Once it has landed this is negative, so it counts as
            // held under any non-negative commit window and stops turning.
            long left = VolleyEventAt(m.Telegraph, 2 + k) - tb;
            // A circle that shares its target with an earlier, already held circle keeps the
            // heading it was given.
            if (Held(ctx, m, FirstAt(m, k), tb)) continue;
            if (!StandingPlayer(bodies, health, m.Target[k], tick, out int tx, out int ty)
                && !StandingPlayer(bodies, health, t.Target[i], tick, out tx, out ty)) continue;
            // Worked numbers for the turn rate: at 90 degrees a second one tick is 1.28 steps.
            // With 3, 2, 1 and 0 ticks left it turns 2, 1, 1 and 1 steps, 5 in all, which is the
            // floor of 4 × 1.28.
            m.Heading[k] = MonsterAttacks.TurnToward(m.Heading[k], Lunge.HeadingOf(tx - fx, ty - fy), TrackSteps(trackDegS, left));
            m.Steps[k] = (byte)MonsterAttacks.LobSteps(tx - fx, ty - fy);
        }
        // The monster faces the newest circle: circle 0 alone at first, circle 2 once all three
        // are out.
        t.Heading[i] = m.Heading[throwing - 1];
        t.LobCol[i] = m.Steps[throwing - 1];
    }

    /// <summary>Circle <paramref name="k"/> is aimed; when it repeats an earlier circle whose
    /// heading is already held, it takes that circle's heading and steps.</summary>
    private static void StartCircle(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, MotherRow m, int k, long tb)
    {
        AimCircle(t, bodies, health, i, m, k, ctx.Tick);
        int first = FirstAt(m, k);
        // A repeated target lands on the held circle's heading and steps, not on this fresh aim.
        // While the earlier circle is not yet held, the fresh aim stands. AimCircle has already
        // set the action id and the deadline either way.
        if (first == k || !Held(ctx, m, first, tb)) return;
        m.Heading[k] = m.Heading[first];
        m.Steps[k] = m.Steps[first];
        t.Heading[i] = m.Heading[k];
        t.LobCol[i] = m.Steps[k];
    }

    /// <summary>Within the commit window of its strike: the heading is held.</summary>
    private static bool Held(SystemContext ctx, MotherRow m, int k, long tb) =>
        VolleyEventAt(m.Telegraph, 2 + k) - tb < AttackPhases.CommitTicksOf(ctx.Read<ITuningView>().Tuning.CommitWindowMs);

    /// <summary>The first circle aimed at the same target as circle <paramref name="k"/>, or k itself.</summary>
    private static int FirstAt(MotherRow m, int k)
    {
        for (int j = 0; j < k; j++) if (m.Target[j] == m.Target[k]) return j;
        return k;
    }

    /// <summary>The bloom channel's wind-up. A meter filled by hits breaks the channel into a
    /// short recovery; otherwise, on release, the monster heals <paramref name="healPercent"/>
    /// and recovers. <c>false</c> while still filling; <paramref name="from"/> is when the
    /// move's clock restarts.</summary>
    private static bool WindUpBloom(
        SystemContext ctx, BrainTable t, int i, EntityId self, int healPercent, out long from)
    {
        long tick = ctx.Tick;
        from = tick;
        var row = t.Bosses.Add(i);
        // This is checked before the release time, so a meter that fills on the release tick
        // breaks the channel instead of healing.
        if (row.MeterFill >= row.MeterNeed)
        {
            t.StateCol[i] = MonsterState.Recover;
            t.ActionCol[i] = 8;
            t.StateUntil[i] = tick + 200;
            t.LobCol[i] = 0;
            // After a break the move's clock restarts once the 200-tick recovery ends, not at the
            // break.
            from = tick + 200;
            var broken = new BloomBrokenMessage(ReserveOutMm);
            ctx.Send(self, ref broken);
            return true;
        }
        // Returning false leaves the move's clock untouched while the channel fills.
        if (tick < t.StateUntil[i]) return false; // filling
        MonsterAttack bloom = t.Sp[i].MoveOf(t.ActionCol[i]).Value;
        var heal = new MonsterHealMessage(healPercent); ctx.Send(self, ref heal);
        t.LobCol[i] = 0;
        t.StateCol[i] = MonsterState.Recover; t.StateUntil[i] = tick + bloom.RecoverTicks;
        return true;
    }

    /// <summary>The tick, counted from the volley's start, of volley event <paramref name="ev"/>:
    /// two circle starts, then the landings from the telegraph on.</summary>
    private static int VolleyEventAt(int telegraph, int ev) =>
        ev < 2 ? (ev + 1) * 15 : telegraph + (ev - 2) * 15;

    /// <summary>The circle lands: a strike over the move's area along the circle's heading,
    /// then the circle's pool where the strike landed.</summary>
    private static void LandCircle(SystemContext ctx, BrainTable t, int i, EntityId self, MotherRow m, int k)
    {
        MonsterAttack circle = VolleyMove(t, i);
        // The id is set before the copy, so the strike and the pool both carry circle k's id.
        circle.Id = VolleyId(t, i, k);
        MonsterAttack sweep = circle;
        MonsterAttacks.Area(in sweep, t.FromX[i], t.FromY[i], m.Heading[k], m.Steps[k], out int ax, out int ay, out int alen, out int w, out int ar);
        // The multiply is done in long before dividing, with a floor of 1. A strike of 250 at 30%
        // gives 75, and a strike of 2 at 10% gives 1, not 0.
        int strike = (int)IntMath.Max(1L, (long)t.Strike(i) * circle.DamagePercent / 100);
        var area = new StrikeArea(sweep.Shape, ax, ay, alen, w, ar);
        var hit = StrikeWindow.Strike(in sweep, in area, strike);
        ctx.Send(self, ref hit);
        var pool = CirclePool(t, i, circle.Id, ax, ay, ar);
        ctx.Send(self, ref pool);
    }

    /// <summary>The circle's pool: a mother pool of the circle's radius; when the volley block
    /// names a follow-up move, the pool takes that move's damage, cause and (if set) period.</summary>
    private static SpawnHazardMessage CirclePool(BrainTable t, int i, AttackId circle, int x, int y, int radiusMm)
    {
        var bs = t.Sp[i].Script;
        int then = bs.Moves[bs.BlockMove("volley")].ThenIndex;
        var pool = Hazards.Spawn(HazardKind.MotherPool, x, y, t.Strike(i), cause: circle, radiusMm);
        // With no follow-up move, the mother pool keeps the spawn's own damage and cause.
        if (then < 0) return pool;
        var move = t.Sp[i].Move(then);
        return pool with { Damage = (int)IntMath.Max(1L, (long)t.Strike(i) * move.DamagePercent / 100),
        // A cooldown of 0 keeps the spawn's own period.
        Cause = move.Id, PeriodTicks = move.CooldownTicks > 0
            ? move.CooldownTicks : pool.PeriodTicks };
    }

    /// <summary>Players within <paramref name="radius"/> of (x,y) near monster i's cell,
    /// excluding <paramref name="skip"/>. Downed players are never counted. Into sorted by
    /// distance then slot; count returned.</summary>
    private static int NearPlayers(
        SystemContext ctx, IBodyView bodies, IHealthView health, int i, int x, int y, int radius, int skip, Span<int> into)
    {
        ICellView cells = ctx.Read<ICellView>();
        int cell = cells.CellOfIndex(i);
        // A monster with no cell counts nobody.
        if (cell < 0) return 0;
        long r2 = (long)radius * radius;
        Span<long> sq = stackalloc long[into.Length];
        int n = 0;
        foreach (var j in CellGrid.NearPlayers(cells, cell))
        {
            // Kind is bounds-checked before it is indexed. A skip of -1 never matches a slot.
            if (j == skip || j >= bodies.Kind.Length || bodies.Kind[j] != BodyKind.Player
                || health.IsDown(j, ctx.Tick)) continue;
            long ex = bodies.X[j] - x, ey = bodies.Y[j] - y;
            long d2 = ex * ex + ey * ey;
            if (d2 > r2) continue;
            // Insertion keeps into sorted by distance, then by slot. When into is full, a player
            // farther than every kept one gets p equal to its length and is dropped. An insertion
            // into a full span pushes out the farthest.
            int p = n;
            while (p > 0 && (sq[p - 1] > d2 || sq[p - 1] == d2 && into[p - 1] > j)) p--;
            if (p >= into.Length) continue;
            for (int k = IntMath.Min(n, into.Length - 1); k > p; k--) { sq[k] = sq[k - 1]; into[k] = into[k - 1]; }
            sq[p] = d2; into[p] = j;
            if (n < into.Length) n++;
        }
        return n;
    }

    /// <summary>A hit on a monster winding up a script channel fills its meter the same
    /// tick, and the wire shows how far it has filled.</summary>
    private static void ChannelReactions(SystemContext ctx, BrainTable t)
    {
        var reads = ctx.Messages<HurtMessage>();
        for (int r = 0; r < reads.Count; r++)
        {
            EntityId id = reads[r].Entity;
            // Each hurt message fills one meter point, whatever its damage. Messages with Added
            // set do not count.
            if (!t.Has(id) || reads[r].Payload.Added) continue;
            int i = (int)id.Index;
            if (t.StateCol[i] != MonsterState.WindUp
                || ScriptChannel(t, i, (AttackId)t.ActionCol[i]) < 0) continue;
            var bs = t.Bosses.Add(i);
            bs.MeterFill++;
            // During a channel the lob column carries the break fill instead of a lob. Both exits
            // of WindUpBloom zero it.
            t.LobCol[i] = (byte)MonsterAttacks.BreakWire((int)bs.MeterFill, (int)bs.MeterNeed);
        }
    }

    /// <summary>Orders the script's moves for this monster by a weighted deal on the move weights.</summary>
    private static void ScriptOrder(
        SystemContext ctx, BrainTable t, int i, BossScript script, Span<int> order)
    {
        var weights = new int[script.Moves.Length];
        for (int m = 0; m < weights.Length; m++) weights[m] = script.Moves[m].Weight;
        MoveDeal.Order(order, weights, ctx.Rng, new EntityId((uint)i, t.Gen[i]));
    }

    /// <summary>Eligibility in order: phase, the move's clock, enrage, the extra pattern,
    /// the skip-every pacing, then the move's scene.</summary>
    private static bool ScriptReady(
        SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, IDungeonView dungeon,
        BossFights.Row row, int i, int x, int y, int k, long d2)
    {
        long tick = ctx.Tick;
        BossScript bs = t.Sp[i].Script;
        BossScriptMove step = bs.Moves[k];
        if (!step.InPhase(row?.Phase ?? 0)) return false;
        int timed = bs.TimedClock(k);
        // With no row, clocks other than 0 read as 0, so such a move is never held back by its
        // clock.
        if (timed >= 0 && tick < ScriptClock(t, row, i, timed)) return false;
        if (step.Enraged && (row == null || !Enraged(t, dungeon, row, i, tick))) return false;
        if (step.ExtraPattern && t.ExtraCol[i] == 0) return false;
        if (step.SkipEvery > 0)
        {
            var pacing = row ?? t.Bosses.Add(i);
            // One cycle counter on the row serves every paced move. It advances only when the
            // earlier checks passed, and it does so even if the scene then fails. With SkipEvery
            // 3, counts 2, 5, 8 and so on are skipped.
            bool skip = pacing.Cycle % step.SkipEvery == step.SkipEvery - 1;
            pacing.Cycle++;
            if (skip) return false;
        }
        return SceneReady(ctx, t, bodies, health, dungeon, row, i, x, y, step, d2);
    }

    /// <summary>Within the move's reach: no reach set, or the target no farther than it.</summary>
    private static bool InReach(BossScriptMove step, in MonsterAttack move, long d2)
    {
        long within = step.WithinMm(in move);
        // A reach of zero means no limit. The reach is squared in long before it is compared with
        // d2.
        return within == 0 || d2 <= within * within;
    }

    /// <summary>
    /// Starts script move <paramref name="k"/>: the volley, the bloom channel, a charge
    /// wind-up, a plain move (a thrown one lobbed at the target), or a room block;
    /// <c>true</c> iff the brain acted. The move's clock restarts from now, except for the
    /// bloom and the charge.
    /// </summary>
    private static bool StartScripted(
        SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, IDungeonView dungeon,
        int i, int x, int y, int k, byte want, long dx, long dy, RoomMove room)
    {
        long tick = ctx.Tick;
        BossScript bs = t.Sp[i].Script;
        BossScriptMove step = bs.Moves[k];
        MonsterAttack move = t.Sp[i].Move(step.RoleIndex);
        bool acted = true;
        switch (step.Block)
        {
            case "volley":
                StartVolley(ctx, t, bodies, health, i, x, y, in move); break;
            case "bloom_channel":
                // Bloom and charge return before the restart below. The bloom's clock restarts
                // when its channel breaks or releases, in WindUpScripted.
                StartBloom(ctx, t, bodies, health, i, x, y, in move); return true;
            case "charge":
                StartWindUp(t, i, x, y, want, in move, tick); return true;
            case null:
                StartVaried(ctx, t, i, x, y, want, step.RoleIndex, in move);
                if (move.Thrown) t.LobCol[i] = (byte)MonsterAttacks.LobSteps((int)dx, (int)dy);
                break;
            default:
                acted = StartRoomBlock(ctx, t, bodies, health, dungeon, i, x, y, step, in move,
                    want, room);
                break;
        }
        // A room block restarts the clock even when it reports that it did not act.
        RestartScriptClock(t, i, k, tick);
        return acted;
    }

    /// <summary>A fired move re-arms its interval clock from <paramref name="from"/>.</summary>
    private static void RestartScriptClock(BrainTable t, int i, int k, long from)
    {
        BossScript bs = t.Sp[i].Script;
        int clock = bs.TimedClock(k);
        // A move with no interval keeps whatever deadline its clock already holds.
        if (clock < 0 || bs.Moves[k].IntervalTicks == 0) return;
        SetScriptClock(t, i, clock, from + bs.Moves[k].IntervalTicks);
    }

    /// <summary>Phase clocks count from the crossing: every move of the new phase (or of
    /// all phases) with a first delay sets its clock from <paramref name="tick"/>.</summary>
    private static void ScriptPhaseClocks(BrainTable t, BossFights.Row row, int i, long tick)
    {
        BossScript bs = t.Sp[i].Script;
        for (int m = 0; m < bs.Moves.Length; m++)
        {
            BossScriptMove step = bs.Moves[m];
            // Phase 0 stands for every phase.
            if (step.FirstAfterTicks > 0 && (step.Phase == 0 || step.Phase == row.Phase))
                SetScriptClock(t, i, bs.TimedClock(m), tick + step.FirstAfterTicks);
        }
    }

    /// <summary>
    /// Clock 0 lives in the bloom column. Higher clocks map through ScriptRowClocks at one index
    /// lower, and they read 0 when there is no row.
    /// </summary>
    private static long ScriptClock(BrainTable t, BossFights.Row row, int i, int clock) =>
        clock == 0 ? t.NextBloom[i] : row is not null ? row.Clock[ScriptRowClocks[clock - 1]] : 0L;

    private static void SetScriptClock(BrainTable t, int i, int clock, long at)
    {
        if (clock == 0) t.NextBloom[i] = at;
        else t.Bosses.Add(i).Clock[ScriptRowClocks[clock - 1]] = at;
    }

    /// <summary>The wind-up half of the scripted boss fight: the charge, the phase move, the
    /// volley, then a channel; returns whether the wind-up was handled here.</summary>
    private static bool WindUpScripted(
        SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health, int i, EntityId self)
    {
        BossScript bs = t.Sp[i].Script;
        AttackId action = (AttackId)t.ActionCol[i];
        // The first handler that claims the action returns true, and the later ones are not
        // consulted.
        if (bs.ChargeMove >= 0 && WindUpCharge(ctx, t, bodies, i, self)) return true;
        if (bs.PhaseMoveIndex >= 0)
        {
            MonsterAttack move = t.Sp[i].Move(bs.PhaseMoveIndex);
            if (move.Id == action)
            {
                // The phase move claims its wind-up on every tick but lands only once its deadline
                // has passed.
                if (ctx.Tick >= t.StateUntil[i]) LandPhaseMove(ctx, t, i, self, in move);
                return true;
            }
        }
        int volleyBlock = bs.BlockMove("volley");
        // The block check must come first, because VolleyMove indexes the volley block's move.
        if (volleyBlock >= 0 && IsVolley(t, i, action))
        {
            WindUpVolley(ctx, t, bodies, health, i, self);
            return true;
        }
        int channel = ScriptChannel(t, i, action);
        if (channel < 0) return false;
        // The channel's clock restarts only when the wind-up ends, from the tick WindUpBloom
        // gives.
        if (WindUpBloom(ctx, t, i, self, bs.Moves[channel].HealPercent, out long from))
            RestartScriptClock(t, i, channel, from);
        return true;
    }

    /// <summary>The index of the script's channel move the winding-up action belongs to, or
    /// <c>-1</c> for anything else (another move, or no script at all).</summary>
    private static int ScriptChannel(BrainTable t, int i, AttackId action)
    {
        BossScript bs = t.Sp[i].Script;
        if (bs is null) return -1;
        for (int m = 0; m < bs.Moves.Length; m++)
            if (bs.Moves[m].Block == "bloom_channel"
                && t.Sp[i].Move(bs.Moves[m].RoleIndex).Id == action) return m;
        return -1;
    }

    /// <summary>
    /// Circle-strafe around the target at (dx,dy) at half chase speed: the radial part closes
    /// the gap to <paramref name="radius"/>, the rest goes around in the orbit's sense
    /// (<paramref name="toward"/>, or the slot's own). On top of the target the monster backs
    /// off along its facing.
    /// </summary>
    private static void Circle(SystemContext ctx, BrainTable t, int i, int x, int y, long dx, long dy, int radius, int toward = 0, int flipOneIn = 12)
    {
        long tick = ctx.Tick;
        t.GiveUpAt[i] = tick + t.Sp[i].GiveUpTicks;
        TrackCircle(ctx, t, i, x, y, tick, flipOneIn);
        long v = t.Sp[i].ChaseSpeedMmPerTick * 50 / 100;
        long d = EntityColumns.ISqrt(dx * dx + dy * dy);
        // On top of the target there is no direction, so the monster backs along its facing at v.
        if (d == 0 || v <= 0)
        {
            Lunge.Direction(t.Heading[i], out int hx, out int hy);
            t.WantVx[i] = (short)(-hx * v / 10_000); t.WantVy[i] = (short)(-hy * v / 10_000); return;
        }
        int sign = toward != 0 ? toward : OrbitSign(t, i);
        long cap = IntMath.Max(v, t.Sp[i].ChaseSpeedMmPerTick);
        // Worked numbers with v 200 and radius 3000. At a distance of 5000, radial is 500 and is
        // clamped to 200, so the monster runs straight in. At 3400, radial is 100, which leaves
        // the square root of 200² − 100², about 173, for going around. Inside the radius it may
        // back out at up to full chase speed.
        long radial = IntMath.Clamp((d - radius) / 4, -cap, v);
        long along = IntMath.Abs(radial) >= v ? 0 : EntityColumns.ISqrt(v * v - radial * radial);
        // (dx,dy)/d points at the target and (dy,−dx) is its perpendicular. The sign picks the
        // orbit's sense.
        t.WantVx[i] = (short)((sign * dy * along + dx * radial) / d);
        t.WantVy[i] = (short)((-sign * dx * along + dy * radial) / d);
    }

    /// <summary>
    /// Neighbouring slots with the same orbit bit circle in opposite senses.
    /// </summary>
    private static int OrbitSign(BrainTable t, int i) =>
        ((i & 1) ^ (t.OrbitBits[i] & 1)) == 0 ? 1 : -1;

    /// <summary>Every 20 ticks of unbroken circling the orbit may turn: always when the
    /// monster moved less than 150mm over them, else one time in <paramref name="flipOneIn"/>.</summary>
    private static void TrackCircle(
        SystemContext ctx, BrainTable t, int i, int x, int y, long tick, int flipOneIn)
    {
        int bits = t.OrbitBits[i];
        // OrbitBits keeps the sense in bit 0 and the count of consecutive ticks above it. The
        // count resets at 20, so it fits in the byte.
        int samples = bits >> 1;
        // Any skipped tick, or an OrbitTick of 0, restarts the count and moves the anchor here.
        if (t.OrbitTick[i] == 0 || t.OrbitTick[i] != tick - 1)
        {
            t.OrbitX[i] = x;
            t.OrbitY[i] = y;
            samples = 0;
        }
        else samples++;
        t.OrbitTick[i] = tick;

        if (samples >= 20)
        {
            long deltaX = x - t.OrbitX[i], deltaY = y - t.OrbitY[i];
            // 22_500 is 150 squared.
            bool flip = deltaX * deltaX + deltaY * deltaY < 22_500
                || ctx.Rng.Below(new EntityId((uint)i, t.Gen[i]), 7u, (uint)flipOneIn) == 0;
            if (flip) bits ^= 1;
            t.OrbitX[i] = x;
            t.OrbitY[i] = y;
            samples = 0;
        }
        t.OrbitBits[i] = (byte)((bits & 1) | (samples << 1));
    }

    /// <summary>A chasing monster still inside its back-off window.</summary>
    private static bool BackingOff(BrainTable t, int i, long tick) =>
        t.StateCol[i] == MonsterState.Chase && tick < t.BackUntil[i];

    /// <summary>Turns toward (dx,dy) and moves backwards at <paramref name="percent"/> of chase speed.</summary>
    private static void BackOff(BrainTable t, int i, long dx, long dy, int percent)
    {
        // A zero offset leaves the heading as it is.
        if ((dx | dy) != 0)
            t.Heading[i] = MonsterAttacks.TurnToward(t.Heading[i], Steering.HeadingOf((int)dx, (int)dy), Steering.Of(t.Sp[i]).TurnSteps);
        int speed = t.Sp[i].ChaseSpeedMmPerTick * percent / 100;
        Lunge.Direction(t.Heading[i], out int hx, out int hy);
        // The monster faces (dx,dy) and moves opposite to its facing.
        t.WantVx[i] = (short)(-hx * speed / 10_000);
        t.WantVy[i] = (short)(-hy * speed / 10_000);
    }

    /// <summary>
    /// Follows the path, then turns and paces toward the wanted velocity by the monster's
    /// steering profile and pushes off close neighbours. A backing-off monster only
    /// separates; one that does not steer here keeps the path's velocity with no speed.
    /// </summary>
    private static void Steer(BrainTable t, IBodyView bodies, ICellView cells, IHealthView health, int i, int x, int y, long tick)
    {
        t.Paths.Follow(new EntityId((uint)i, t.Gen[i]), x, y, t.StateCol[i], tick, ref t.WantVx[i], ref t.WantVy[i]);
        Steering.Profile profile = Steering.Of(t.Sp[i]);
        // A backing-off monster keeps the velocity it was given, plus separation, and its paced
        // speed is zeroed.
        if (profile.Steers && t.Camp[i] != -2 && BackingOff(t, i, tick))
        {
            t.Speed[i] = 0;
            int sx = t.WantVx[i];
            int sy = t.WantVy[i];
            Separate(t, bodies, cells, health, i, x, y, profile.SeparationMm, ref sx, ref sy);
            t.WantVx[i] = (short)sx;
            t.WantVy[i] = (short)sy;
            return;
        }
        MonsterState state = t.StateCol[i];
        if (!profile.Steers || t.Camp[i] == -2
            || state is not (MonsterState.Idle or MonsterState.Chase or MonsterState.Return))
        {
            // WantV stays as the path left it.
            t.Speed[i] = 0;
            return;
        }
        int wx = t.WantVx[i];
        int wy = t.WantVy[i];
        int want = (int)EntityColumns.ISqrt((long)wx * wx + (long)wy * wy);
        int vx, vy;
        if (profile.TurnSteps > 0)
        {
            int aligned = 0;
            if (want > 0)
            {
                byte heading = Steering.HeadingOf(wx, wy);
                int turn = t.StateCol[i] == MonsterState.Idle ? profile.StrollTurnSteps : profile.TurnSteps;
                t.Heading[i] = MonsterAttacks.TurnToward(t.Heading[i], heading, turn);
                // Speed approaches a value set by the heading gap, and motion follows the heading,
                // not the wanted vector. With no wanted speed, aligned is 0 and the monster slows
                // along its facing.
                aligned = Steering.Aligned(want, MonsterAttacks.HeadingGap(heading, t.Heading[i]));
            }
            int speed = Steering.Approach(t.Speed[i], aligned, in profile);
            t.Speed[i] = (short)speed;
            Lunge.Direction(t.Heading[i], out int hx, out int hy);
            vx = hx * speed / 10_000;
            vy = hy * speed / 10_000;
        }
        else
        {
            int speed = Steering.Approach(t.Speed[i], want, in profile);
            t.Speed[i] = (short)speed;
            if (want > 0) EntityColumns.ScaleTo(wx, wy, speed, out vx, out vy);
            else
            {
                Lunge.Direction(t.Heading[i], out int hx, out int hy);
                vx = hx * speed / 10_000;
                vy = hy * speed / 10_000;
            }
        }
        // Separation is added after pacing, so Approach does not smooth the pushes.
        Separate(t, bodies, cells, health, i, x, y, profile.SeparationMm, ref vx, ref vy);
        t.WantVx[i] = (short)vx;
        t.WantVy[i] = (short)vy;
    }

    /// <summary>Pushes away from live monsters closer than <paramref name="r"/> in the
    /// surrounding cells: at most 30mm from each and 40mm in all, looking at no more than
    /// 128 bodies and taking four pushes at most.</summary>
    private static void Separate(BrainTable t, IBodyView bodies, ICellView cells, IHealthView health, int i, int x, int y, int r, ref int vx, ref int vy)
    {
        int cell = cells.CellOfIndex(i);
        if (cell < 0 || r <= 0) return;
        long r2 = (long)r * r;
        Span<int> around = stackalloc int[9];
        int count = CellGrid.Neighbourhood(cell, around);
        ReadOnlySpan<BodyKind> kinds = bodies.Kind;
        ReadOnlySpan<int> hp = health.Hp;
        int scanned = 0;
        int pushes = 0;
        long px = 0;
        long py = 0;
        for (int n = 0; n < count && scanned < 128 && pushes < 4; n++)
        {
            int ox = WorldUnits.CellX(around[n]) * 64_000;
            int oy = WorldUnits.CellY(around[n]) * 64_000;
            // A cell whose 64_000-wide box, grown by r, misses (x,y) cannot hold a body within r
            // of it.
            if (x < ox - r || x >= ox + 64_000 + r || y < oy - r || y >= oy + 64_000 + r) continue;
            ReadOnlySpan<int> members = cells.Members(around[n]);
            for (int u = 0; u < members.Length && scanned < 128 && pushes < 4; u++)
            {
                // Every member counts toward the 128, including self and non-monsters.
                scanned++;
                int j = members[u];
                if (j == i || j >= kinds.Length || kinds[j] != BodyKind.Monster || j >= t.Slots || t.Gen[j] == 0
                    || t.StateCol[j] == MonsterState.Dead || j >= hp.Length || hp[j] <= 0) continue;
                long ex = x - bodies.X[j];
                long ey = y - bodies.Y[j];
                // The box test comes first so far members are never squared.
                if (ex >= r || ex <= -r || ey >= r || ey <= -r) continue;
                long d2 = ex * ex + ey * ey;
                if (d2 >= r2) continue;
                long d = EntityColumns.ISqrt(d2);
                // Worked numbers with r 600: at 300 apart the push is min(30, 50) = 30, at 480
                // apart it is 20, and within 6 of r it is zero.
                long push = IntMath.Min(30L, (r - d) / 6);
                if (push <= 0) continue;
                pushes++;
                // Coincident bodies split along x, with the higher slot pushed one way and the
                // lower the other.
                if (d == 0) px += i > j ? push : -push;
                else
                {
                    px += ex * push / d;
                    py += ey * push / d;
                }
            }
        }
        if ((px | py) == 0) return;
        // 1600 is 40 squared, so a larger sum is scaled down to 40.
        if (px * px + py * py > 1600)
        {
            EntityColumns.ScaleTo((int)px, (int)py, 40, out int sx, out int sy);
            px = sx;
            py = sy;
        }
        vx += (int)px;
        vy += (int)py;
    }

    /// <summary>Until the commit window, a wind-up turns toward its target at the move's
    /// track rate, updating the lob and the leap length.</summary>
    private static void Track(BrainTable t, IBodyView bodies, int i, in MonsterAttack move, long tick, int commitMs)
    {
        long left = t.StateUntil[i] - tick;
        // Inside the commit window, or with no target, the heading is frozen.
        if (move.TrackDegS == 0 || left < AttackPhases.CommitTicksOf(commitMs) || !Targets(t, bodies, i)) return;
        int target = (int)t.Target[i].Index;
        int dx = bodies.X[target] - bodies.X[i];
        int dy = bodies.Y[target] - bodies.Y[i];
        t.Heading[i] = MonsterAttacks.TurnToward(t.Heading[i], Lunge.HeadingOf(dx, dy), TrackSteps(move.TrackDegS, left));
        if (move.Thrown) t.LobCol[i] = (byte)MonsterAttacks.LobSteps(dx, dy);
        if (move.TravelMm > 0) t.LeapLen[i] = MonsterAttacks.TravelFor(in move, dx, dy);
    }

    /// <summary>The heading steps turned this tick at <paramref name="degS"/> degrees a second,
    /// spread so the fractions add up over the ticks left.</summary>
    private static int TrackSteps(int degS, long left) =>
        (int)((left + 1) * degS * 256 / 18_000 - left * degS * 256 / 18_000);
}
