/*
 * Runs the per-tick fights of monsters whose species script marks them as room bosses, along with
 * the taunt, chill and rune-hold messages aimed at monsters. RoomFights resets idle bosses and,
 * for engaged ones, starts phase 1, runs waves and enrage, and sets the damage multiplier in the
 * boss row. EngageRoom picks a target among the players present and advances phases, then tries
 * the script's moves in order through StartRoomBlock, which stashes per-move data in LobCol and
 * the boss row. The Land* methods later turn that data into strike and hazard messages, and
 * RoomBreaks fills the heartrot meter from hurt messages. All state lives in BrainTable columns
 * indexed by the monster slot i and in the BossFights row for that slot.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class MonstersModule : IModule
{
    /// <summary>
    /// A struck monster is pushed away from the blow while flinching — unless firmly
    /// （巍然）, which holds it where it stands.
    /// </summary>
    private static void KnockedBack(BrainTable t, int i, long tick)
    {
        // Only a monster whose current action is the knocked-down action is pushed.
        if (t.ActionCol[i] != MonsterAttacks.KnockedDownAction) return;
        // Counts ticks from 100 ticks before StateUntil. For example, StateUntil 1100 at tick 1003
        // gives 3.
        long stepped = tick - (t.StateUntil[i] - 100);
        // The push acts only on counts 1 through 6, and never on a rooted brain.
        if (stepped is < 1 or > 6 || t.Sp[i].Brain?.Walk == BrainWalk.Rooted) return;

        // Adding 128 wraps the byte heading through half its 256-value range, so the push runs
        // against the facing.
        Lunge.Direction((byte)(t.Heading[i] + 128), out int dx, out int dy);
        // Scales the direction by 166 over CampRadiusMm. Integer division and the cast to short
        // truncate the result.
        t.WantVx[i] = (short)(dx * 166 / CampRadiusMm);
        t.WantVy[i] = (short)(dy * 166 / CampRadiusMm);
    }
    /// <summary>
    /// End-of-tick poise handling: recovering from a break refills poise and restarts
    /// the time it stays calm.
    /// </summary>
    private static void EndPoiseBreak(BrainTable t, int i, long tick)
    {
        // Refills only after a break action that drained poise to exactly zero, and only for
        // species that have poise at all.
        if (MonsterAttacks.IsBreak(t.ActionCol[i]) && t.PoiseCol[i] == 0 && t.Sp[i].Poise > 0)
        {
            t.PoiseCol[i] = t.PoiseMax(i);
            t.PoiseBlowTick[i] = tick;
            // The refilled poise stays calm for 150 ticks from this tick.
            t.PoiseCalmUntil[i] = tick + 150;
            t.FlinchRun[i] = 0;
        }
    }
    /// <summary>Anything that commits to a real attack put its flinch behind it.</summary>
    private static void LandedAttack(BrainTable t, int i) => t.FlinchRun[i] = 0;
    /// <summary>
    /// Clears the flinch run through LandedAttack, then holds the monster in Recover until the
    /// given tick.
    /// </summary>
    private static void RecoverFromAttack(BrainTable t, int i, long until)
    {
        LandedAttack(t, i);
        t.StateCol[i] = MonsterState.Recover;
        t.StateUntil[i] = until;
    }
    /// <summary>
    /// The property pattern is false when Script is null, so species without a script never count
    /// as room bosses.
    /// </summary>
    private static bool IsRoomBoss(MonsterSpeciesDef sp) => sp.Script is { Room: true };
    /// <summary>
    /// Counts living players in the given room. When room is negative, only players whose own
    /// RoomOf is also that value and who stand within the leash of home are counted. The return
    /// value is the full count, which can exceed dest, so callers must clamp it.
    /// </summary>
    private static int PlayersInRoom(BrainTable t, int i, IBodyView bodies, IHealthView health, IDungeonView dungeon,
        int room, long tick, Span<int> dest)
    {
        int n = 0;
        // Squares the leash in long so large leashes do not overflow int.
        long leashSq = (long)t.Leash[i] * t.Leash[i];
        foreach (int p in bodies.PlayerIndices)
        {
            if (health.IsDown(p, tick) || dungeon.RoomOf(bodies.X[p], bodies.Y[p]) != room) continue;
            long dx = bodies.X[p] - t.HomeX[i], dy = bodies.Y[p] - t.HomeY[i];
            if (room < 0 && dx * dx + dy * dy > leashSq) continue;
            // Only the first dest.Length players are stored, but n keeps counting the rest.
            if (n < dest.Length) dest[n] = p;
            n++;
        }
        return n;
    }
    private static int Fires(BrainTable t, IDungeonView dungeon, int i, Span<int> dest) =>
        ArenaObjects(t, dungeon, i, t.Sp[i].Script.Fire.Role, dest);
    /// <summary>
    /// Pairs each fire point with its position and on state. dest must have room for every fire
    /// found, which is up to the 8 ids gathered here.
    /// </summary>
    private static int FireStates(BrainTable t, IDungeonView dungeon, int i, Span<(int X, int Y, bool On)> dest)
    {
        Span<int> ids = stackalloc int[8];
        int n = Fires(t, dungeon, i, ids);
        for (int k = 0; k < n; k++)
        {
            DungeonPoint f = dungeon.Data.Points[ids[k]];
            dest[k] = (f.X, f.Y, dungeon.PointOn(ids[k]));
        }
        return n;
    }
    /// <summary>
    /// Gives -1 when the dungeon is inactive, which puts PlayersInRoom into leash mode.
    /// </summary>
    private static int RoomOfBoss(BrainTable t, IDungeonView dungeon, int i) =>
        dungeon.Active ? dungeon.RoomOf(t.HomeX[i], t.HomeY[i]) : -1;
    /// <summary>
    /// Counts the lit fires of the script's fire role within its NearMm of the boss.
    /// </summary>
    private static int FiresLitNear(BrainTable t, IDungeonView dungeon, int i)
    {
        BossFire f = t.Sp[i].Script.Fire;
        return ArenaLitNear(t, dungeon, i, f.Role, f.NearMm);
    }
    private static void EngageRoom(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, int i)
    {
        long tick = ctx.Tick;
        // Fetches the boss's fight row, which phases and moves read below.
        BossFights.Row row = t.Bosses.Add(i);
        int room = RoomOfBoss(t, dungeon, i);
        Span<int> present = stackalloc int[RoomMaxPlayers];
        // Clamped because PlayersInRoom reports the full count even past RoomMaxPlayers.
        int n = IntMath.Min(PlayersInRoom(t, i, bodies, health, dungeon, room, tick, present), present.Length);

        if (n == 0)
        {
            // With an empty room, the give-up deadline is pulled in to at most 150 ticks ahead.
            // For example, GiveUpAt 2000 at tick 1000 becomes 1150, and at 1150 the boss turns to
            // Return with no target.
            if (t.GiveUpAt[i] > tick + 150) t.GiveUpAt[i] = tick + 150;
            if (tick < t.GiveUpAt[i]) return;
            t.StateCol[i] = MonsterState.Return;
            t.StateUntil[i] = tick;
            t.Target[i] = EntityId.None;
            return;
        }
        // Any present player renews the 150-tick grace.
        t.GiveUpAt[i] = tick + 150;

        // Keeps the current target while it is a player still in the room. Otherwise it switches
        // to the player nearest the boss's home.
        int players = (int)t.Target[i].Index;
        if (!IsPlayer(bodies, t.Target[i]) || !present[..n].Contains(players))
        {
            players = NearestOf(bodies, present[..n], t.HomeX[i], t.HomeY[i]);
            t.Target[i] = bodies.EntityAt(players);
        }
        // Distance and facing are measured from the home point, not from the body's current
        // position.
        int originX = t.HomeX[i], originY = t.HomeY[i];
        long dx = bodies.X[players] - originX, dy = bodies.Y[players] - originY;
        byte toward = Lunge.HeadingOf((int)dx, (int)dy);
        BossScript script = t.Sp[i].Script;
        // A new phase resets the script clocks. If the script names a phase move, that move winds
        // up at once and the tick ends.
        if (AdvancePhase(t, row, health, i, tick))
        {
            ScriptPhaseClocks(t, row, i, tick);
            if (script.PhaseMoveIndex >= 0)
            {
                StartWindUp(t, i, originX, originY, toward, t.Sp[i].Move(script.PhaseMoveIndex), tick);
                return;
            }
        }
        // No scripted move starts while a phase transition is running.
        if (InTransition(t, row, i, tick)) return;

        var room_ = new RoomMove(present[..n], (int)players);
        // The squared distance from home to target is passed on to ScriptReady.
        long dist = dx * dx + dy * dy;
        // Moves are tried in script order, and the first one that is ready and actually starts
        // wins. A douse with no lit lantern fails and falls through to the next move.
        for (int m = 0; m < script.Moves.Length; m++)
        {
            if (!ScriptReady(ctx, t, bodies, health, dungeon, row, i, originX, originY, m, dist)) continue;
            if (StartScripted(ctx, t, bodies, health, dungeon, i, originX, originY, m, toward, dx, dy, room_))
                return;
        }
    }
    /// <summary>
    /// Requires a non-empty span, since players[0] is the fallback. Ties keep the earlier player
    /// because the comparison is strict.
    /// </summary>
    private static int NearestOf(IBodyView bodies, ReadOnlySpan<int> players, int x, int y)
    {
        int best = players[0];
        long bestSq = long.MaxValue;
        foreach (int p in players)
        {
            long dx = bodies.X[p] - x, dy = bodies.Y[p] - y;
            long sq = dx * dx + dy * dy;
            if (sq < bestSq) { bestSq = sq; best = p; }
        }
        return best;
    }
    private static void WindUpOther(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, int i, EntityId self)
    {
        if (IsRoomBoss(t.Sp[i])) WindUpRoom(ctx, t, bodies, health, dungeon, i, self);
        else WindUpTrash(ctx, t, bodies, health, i, self);
    }
    /// <summary>Which script block the given attack belongs to.</summary>
    private static string? ScriptBlockOf(BrainTable t, int i, AttackId id)
    {
        MonsterSpeciesDef sp = t.Sp[i];
        foreach (BossScriptMove m in sp.Script.Moves) if (sp.Move(m.RoleIndex).Id == id) return m.Block;
        return null;
    }
    private static void Strike(SystemContext ctx, EntityId self, in MonsterAttack a, in StrikeArea s, int damage)
    {
        MonsterStrikeMessage strike = StrikeWindow.Strike(a, s, damage);
        ctx.Send(self, ref strike);
    }
    /// <summary>Players within a radius of a point.</summary>
    private static int Within(IBodyView bodies, ReadOnlySpan<int> players, int x, int y, int radius)
    {
        int n = 0;
        long limit = (long)radius * radius;
        foreach (int p in players)
        {
            long dx = bodies.X[p] - x, dy = bodies.Y[p] - y;
            if (dx * dx + dy * dy <= limit) n++;
        }
        return n;
    }
    /// <summary>
    /// Every tick, for each room boss: an idle fight is reset and kept dormant; an engaged
    /// one enters its first phase, runs its waves and enrage, and sets the damage it takes
    /// from the lit fires near it and an open window.
    /// </summary>
    private static void RoomFights(SystemContext ctx)
    {
        BrainTable t = ctx.Write<BrainTable>();
        // Skips all work on ticks with no boss rows.
        if (t.Bosses.Rows.Count == 0) return;
        IBodyView bodies = ctx.Read<IBodyView>();
        IDungeonView dungeon = ctx.Read<IDungeonView>();
        long tick = ctx.Tick;
        foreach (BossFights.Row row in t.Bosses.Rows)
        {
            int i = row.Monster;
            // Rows for bosses that are not room bosses are left to other code.
            if (!IsRoomBoss(t.Sp[i])) continue;
            EntityId self = new((uint)i, t.Gen[i]);
            bool fighting = InCombat(t.StateCol[i]);
            if (!fighting)
            {
                // An idle boss whose row still has a non-zero phase gets its fight reset and a
                // ClearHazards message sent to itself.
                if (row.Phase != 0)
                {
                    ResetBossFight(t, dungeon, row);
                    ClearHazardsMessage clear = default;
                    ctx.Send(self, ref clear);
                }
                KeepDormant(ctx, t, bodies, row);
                continue;
            }
            // The first engaged tick enters phase 1 and starts the script clocks and wave cycle
            // from zero.
            if (row.Phase == 0)
            {
                EnterPhase(t, row, i, 1, tick);
                ScriptPhaseClocks(t, row, i, tick);
                row.Cycle = 0;
            }
            RunWaves(ctx, t, row, i);
            RunEnrage(ctx, t, dungeon, row, i);
            BossScript script = t.Sp[i].Script;
            BossFire risen = script.Fire;
            // Damage taken is a percentage. For example, TakenPercent 20, TakenMax 3 and 5 lit
            // fires nearby give 100 + 20 × 3 = 160.
            int taken = 100 + risen.TakenPercent * IntMath.Min(risen.TakenMax,
                FiresLitNear(t, dungeon, i));
            // An open window from a finished break multiplies it by 1.5, so 160 becomes 240.
            if (tick < row.OpenUntil) taken = taken * 150 / 100;
            row.Taken = taken;
        }
    }
    /// <summary>An idle room boss mends its arena and keeps its adds dormant.</summary>
    private static void KeepDormant(SystemContext ctx, BrainTable t, IBodyView bodies, BossFights.Row row)
    {
        int i = row.Monster;
        IDungeonView dungeon = ctx.Read<IDungeonView>();
        // With no active dungeon there is no arena to mend or adds to hold.
        if (!dungeon.Active) return;
        MendArena(ctx, t, dungeon, i);
        KeepAddsDormant(ctx, t, bodies, row);
    }
    /// <summary>
    /// Hits on a room boss winding up its heartrot fill the break meter; a full meter
    /// stops the windup and opens a window.
    /// </summary>
    private static void RoomBreaks(SystemContext ctx)
    {
        BrainTable t = ctx.Write<BrainTable>();
        if (t.Bosses.Rows.Count == 0) return;
        IDungeonView dungeon = ctx.Read<IDungeonView>();
        var hits = ctx.Messages<HurtMessage>();
        long tick = ctx.Tick;
        for (int h = 0; h < hits.Count; h++)
        {
            EntityId target = hits[h].Entity;
            // Ignores hurts on entities outside the table, payloads marked Added, and entities
            // with no boss row.
            if (!t.Has(target) || hits[h].Payload.Added || t.Bosses.Of((int)target.Index) is not { } row) continue;
            int i = (int)target.Index;
            // Only counts while the meter runs and a room boss is winding up a move from the
            // heartrot block.
            if (!row.MeterRunning || t.StateCol[i] != MonsterState.WindUp || !IsRoomBoss(t.Sp[i])
                || ScriptBlockOf(t, i, (AttackId)t.ActionCol[i]) != "heartrot") continue;
            // Each hit adds its damage raised by BreakPercent for each lit fire nearby, and always
            // at least 1. For example, damage 40 with BreakPercent 25 and 2 lit fires adds 40 ×
            // 150 / 100 = 60.
            row.MeterFill += IntMath.Max(1L, (long)hits[h].Payload.Damage * (100
                + t.Sp[i].Script.Fire.BreakPercent * FiresLitNear(t, dungeon, i)) / 100);
            if (row.MeterFill < row.MeterNeed) continue;
            // A full meter stops, and opens a 250-tick window that RoomFights turns into ×1.5
            // damage taken. The boss is then stunned in Recover for the same 250 ticks and stands
            // still.
            row.StopMeter();
            row.OpenUntil = tick + 250;
            t.StateCol[i] = MonsterState.Recover;
            t.ActionCol[i] = MonsterAttacks.StunnedAction;
            t.StateUntil[i] = tick + 250;
            t.WantVx[i] = 0;
            t.WantVy[i] = 0;
        }
    }
    /// <summary>
    /// Returns false only when douse finds no lit lantern, letting EngageRoom try the next move.
    /// Every other block starts its windup and returns true.
    /// </summary>
    private static bool StartRoomBlock(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, int i, int x, int y, BossScriptMove m, in MonsterAttack move, byte toward,
        RoomMove room)
    {
        long tick = ctx.Tick;
        switch (m.Block)
        {
            case "douse":
            {
                int lantern = DouseChoice(t, bodies, dungeon, i, room.Players);
                if (lantern < 0) return false;
                StartWindUp(t, i, x, y, toward, move, tick);
                // Stores the chosen lantern's index in the fire list plus one in LobCol, for the
                // landing to read.
                t.LobCol[i] = (byte)(lantern + 1);
                return true;
            }
            case "rot_seeds":
                StartWindUp(t, i, x, y, toward, move, tick);
                // The seed count depends on how many players are in the room.
                t.LobCol[i] = (byte)MonsterAttacks.SeedCount(room.Players.Length);
                return true;
            case "heartrot":
                // The meter need is set from the player count and the boss's max HP, and the meter
                // starts before the windup.
                t.Bosses.Add(i).StartMeter(t.Sp[i].Boss.Meter.Need(room.Players.Length, health.MaxHp[i]));
                StartWindUp(t, i, x, y, toward, move, tick);
                return true;
            case "root_lanes":
                StartLanes(ctx, t, bodies, i, x, y, m, move, room);
                return true;
            default:
                StartWindUp(t, i, x, y, toward, move, tick);
                return true;
        }
    }
    private static void StartLanes(SystemContext ctx, BrainTable t, IBodyView bodies, int i, int x, int y,
        BossScriptMove m, in MonsterAttack move, RoomMove room)
    {
        Span<int> pair = stackalloc int[2];
        // PickMarks fills pair from the target and the room's players and returns how many marks
        // it chose. The first lane always aims at pair[0].
        int marks = PickMarks(ctx, t, i, m.Mark, room.Target, room.Players, pair);
        byte toward = Lunge.HeadingOf(
            bodies.X[pair[0]] - x, bodies.Y[pair[0]] - y);
        // VariedWindUp supplies the telegraph length passed to StartWindUp.
        StartWindUp(t, i, x, y, toward, move, ctx.Tick, VariedWindUp(ctx, t, i, m.RoleIndex, move.TelegraphTicks, move.Big, out _));
        // With two marks, LobCol encodes both lane headings. The boss row keeps both marks so
        // TrackLanes can follow them.
        if (marks >= 2) t.LobCol[i] = (byte)MonsterAttacks.LaneCode(toward,
            Lunge.HeadingOf(bodies.X[pair[1]] - x, bodies.Y[pair[1]] - y));
        BossFights.Row row = t.Bosses.Add(i);
        row.LaneMark0 = bodies.EntityAt(pair[0]);
        row.LaneMark1 = marks >= 2 ? bodies.EntityAt(pair[1]) : EntityId.None;
    }
    /// <summary>
    /// Turns the lanes toward their marks during the windup, but stops once fewer than the commit
    /// ticks remain. It also does nothing for attacks with no tracking rate or for monsters with no
    /// boss row.
    /// </summary>
    private static void TrackLanes(BrainTable t, IBodyView bodies, int i, in MonsterAttack a, long tick, int commitMs)
    {
        long left = t.StateUntil[i] - tick;
        if (a.TrackDegS == 0 || left < AttackPhases.CommitTicksOf(commitMs)
            || t.Bosses.Of(i) is not { } row) return;
        int steps = TrackSteps(a.TrackDegS, left);
        int x = t.HomeX[i], y = t.HomeY[i];
        // The branch heading is rebuilt from LobCol's stored offset from the trunk before either
        // lane turns.
        byte trunk = t.Heading[i], branch = (byte)(trunk + (t.LobCol[i] - MaxCampCount) * 2);
        if (Marked(bodies, row.LaneMark0, out int mx, out int my))
            trunk = MonsterAttacks.TurnToward(trunk, Lunge.HeadingOf(mx - x, my - y), steps);
        t.Heading[i] = trunk;
        // With LobCol zero there is only one lane, so only the trunk is tracked.
        if (t.LobCol[i] == 0) return;
        if (Marked(bodies, row.LaneMark1, out mx, out my))
            branch = MonsterAttacks.TurnToward(branch, Lunge.HeadingOf(mx - x, my - y), steps);
        // Re-encodes both turned headings so the landing sees the tracked lanes.
        t.LobCol[i] = (byte)MonsterAttacks.LaneCode(trunk, branch);
    }
    private static bool Marked(IBodyView bodies, EntityId e, out int x, out int y)
    {
        int p = (int)e.Index;
        // A mark counts only if it is set, inside the body slots, of the current generation and
        // still a player. Otherwise it reads as (0, 0) and false.
        bool ok = !e.IsNone && p < bodies.SlotCount && bodies.Generation[p] == e.Generation
            && bodies.Kind[p] == BodyKind.Player;
        x = ok ? bodies.X[p] : 0;
        y = ok ? bodies.Y[p] : 0;
        return ok;
    }
    /// <summary>The lit lantern with the most players near it.</summary>
    private static int DouseChoice(BrainTable t, IBodyView bodies, IDungeonView dungeon, int i,
        ReadOnlySpan<int> players)
    {
        Span<int> lanterns = stackalloc int[8];
        int count = Fires(t, dungeon, i, lanterns);
        // Starting bestScore at -1 lets a lit lantern with nobody near still be chosen. Unlit
        // lanterns are skipped, and -1 comes back only when none is lit.
        int best = -1, bestScore = -1;
        for (int k = 0; k < count; k++)
        {
            if (!dungeon.PointOn(lanterns[k])) continue;
            DungeonPoint f = dungeon.Data.Points[lanterns[k]];
            int score = 0;
            foreach (int p in players)
            {
                long dx = bodies.X[p] - f.X, dy = bodies.Y[p] - f.Y;
                // A player within 4000 of the lantern, edge included, adds one to its score.
                if (dx * dx + dy * dy <= 4000L * 4000) score++;
            }
            // Ties keep the earlier lantern because the comparison is strict. The result is an
            // index into the fire list, not a point id.
            if (score > bestScore) { bestScore = score; best = k; }
        }
        return best;
    }
    private static void LandAreas(SystemContext ctx, BrainTable t, int i, EntityId self, in RoomLanding l,
        ReadOnlySpan<(int X, int Y, bool On)> fires)
    {
        Span<StrikeArea> areas = stackalloc StrikeArea[3];
        // MonsterAttacks.Areas writes up to 3 areas from the home point, heading and LobCol. Each
        // area then gets one strike at full damage.
        int count = MonsterAttacks.Areas(l.Attack, t.HomeX[i], t.HomeY[i],
            t.Heading[i], t.LobCol[i], fires, areas);
        for (int a = 0; a < count; a++) Strike(ctx, self, l.Attack, areas[a], l.Damage);
    }
    /// <summary>Each seed strikes in its own area; an area with nobody in it wakes an add from the reserve.</summary>
    private static void LandSeeds(SystemContext ctx, BrainTable t, IBodyView bodies, int i, EntityId self,
        in RoomLanding l, ReadOnlySpan<(int X, int Y, bool On)> fires, ReadOnlySpan<int> players)
    {
        Span<StrikeArea> areas = stackalloc StrikeArea[3];
        int count = MonsterAttacks.Areas(l.Attack, t.HomeX[i], t.HomeY[i],
            t.Heading[i], t.LobCol[i], fires, areas);
        int reserve = t.Sp[i].Boss.Reserve(SeedReserve(t, i, l.Attack.Id));
        for (int a = 0; a < count; a++)
        {
            StrikeArea s = areas[a];
            // An empty seed area wakes an add from the reserve there, aimed at the boss's target.
            // Otherwise the damage is split among the players inside, at least 1 each; for
            // example, 90 split between 2 players is 45.
            int hit = Within(bodies, players, s.X0, s.Y0, s.Radius);
            if (hit == 0) WakeAdd(ctx, t, l.Row, reserve, s.X0, s.Y0, t.Target[i]);
            else Strike(ctx, self, l.Attack, s, IntMath.Max(1, l.Damage / hit));
        }
    }
    /// <summary>The reserve the seeds move for this attack wakes its adds from.</summary>
    private static string SeedReserve(BrainTable t, int i, AttackId id)
    {
        MonsterSpeciesDef sp = t.Sp[i];
        foreach (BossScriptMove m in sp.Script.Moves)
            if (m.Block == "rot_seeds" && sp.Move(m.RoleIndex).Id == id) return m.Reserve;
        // A seeds attack with no rot_seeds move in the script is treated as a broken definition
        // and throws.
        throw new InvalidOperationException($"monsters: {sp.Id} has no seeds move for {id}");
    }
    /// <summary>
    /// The burst lands: the meter stops, and every player not standing by a lit fire is
    /// struck in a circle; a heartrot burst also leaves a rot point under each of them.
    /// </summary>
    private static void LandBurst(SystemContext ctx, BrainTable t, IBodyView bodies, int i, EntityId self,
        in RoomLanding l, ReadOnlySpan<(int X, int Y, bool On)> fires, ReadOnlySpan<int> players)
    {
        // The meter stops as soon as the burst lands, whether or not the break was reached.
        l.Row.StopMeter();
        MonsterAttack a = l.Attack;
        bool keel = ScriptBlockOf(t, i, a.Id) == "heartrot";
        foreach (int p in players)
        {
            bool onFire = false;
            // A player within 3000 of any lit fire, edge included, is spared.
            for (int f = 0; f < fires.Length && !onFire; f++)
            {
                long lx = bodies.X[p] - fires[f].X, ly = bodies.Y[p] - fires[f].Y;
                onFire = fires[f].On && lx * lx + ly * ly <= 3000L * 3000;
            }
            if (onFire) continue;
            // The strike is a pool centred on the player with the attack's radius, so each player
            // is hit in their own circle.
            Strike(ctx, self, a, new StrikeArea(StrikeShape.Pool, bodies.X[p], bodies.Y[p],
                bodies.X[p], bodies.Y[p], a.RadiusMm), l.Damage);
            // Heartrot bursts also leave a heartrot pool hazard at each struck player's spot.
            if (keel)
            {
                SpawnHazardMessage hazard = Hazards.Spawn(HazardKind.HeartrotPool, bodies.X[p], bodies.Y[p],
                    t.Strike(i), a.Id, a.RadiusMm);
                ctx.Send(self, ref hazard);
            }
        }
    }
    /// <summary>
    /// A forced taunt from a live player makes an idle monster notice the caster and an
    /// engaged one switch its target to it; monsters that use hold are left out.
    /// </summary>
    private static void TauntReactions(SystemContext ctx, BrainTable t, IBodyView bodies)
    {
        var taunts = ctx.Messages<TauntMessage>();
        for (int k = 0; k < taunts.Count; k++)
        {
            Envelope<TauntMessage> e = taunts[k];
            // Only forced taunts are handled here.
            if (!t.Has(e.Entity) || !e.Payload.Force) continue;
            int i = (int)e.Entity.Index;
            int caster = (int)e.Payload.Caster.Index;
            // Rejects casters past the body slots, or whose slot now holds another entity, so
            // stale caster ids are dropped.
            if (t.Sp[i].UsesHold || caster >= bodies.SlotCount || bodies.EntityAt(caster) != e.Payload.Caster)
                continue;
            MonsterState s = t.StateCol[i];
            if (s == MonsterState.Idle) Notice(t, bodies, i, bodies.X[i], bodies.Y[i], e.Payload.Caster, ctx.Tick);
            else if (s is MonsterState.Chase or MonsterState.WindUp or MonsterState.Alert or MonsterState.Recover)
            {
                t.Target[i] = e.Payload.Caster;
                t.GiveUpAt[i] = ctx.Tick + t.Sp[i].GiveUpTicks;
            }
        }
    }
    /// <summary>
    /// A taunt with hold from a player adds that hold, raised by the caster's Stalwart
    /// passive, to the hold row of an engaged monster that uses hold.
    /// </summary>
    private static void TauntHold(SystemContext ctx, BrainTable t, IBodyView bodies, ITalentView? talents)
    {
        var taunts = ctx.Messages<TauntMessage>();
        for (int k = 0; k < taunts.Count; k++)
        {
            Envelope<TauntMessage> e = taunts[k];
            if (!t.Has(e.Entity) || e.Payload.Hold <= 0) continue;
            int i = (int)e.Entity.Index;
            // Needs an engaged monster with a hold row, and a caster that is a player.
            if (!t.UsesHold(i) || !InCombat(t.StateCol[i]) || t.HoldRowOf[i] < 0
                || !IsPlayer(bodies, e.Payload.Caster)) continue;
            // The Stalwart passive raises the hold. Without a talent view the raise is 0.
            long want = TalentPassives.More(e.Payload.Hold,
                talents?.Passive(e.Payload.Caster, TalentEffect.Stalwart) ?? 0);
            t.Hold.Add(t.HoldRowOf[i], e.Payload.Caster,
                want > 1_000_000_000 ? 1_000_000_000 : (int)want, ctx.Tick, true);
        }
    }
    /// <summary>A chill lasts the normal or the boss duration, by the monster's rank.</summary>
    private static void ChillReactions(SystemContext ctx, BrainTable t)
    {
        var chills = ctx.Messages<ChillMessage>();
        for (int k = 0; k < chills.Count; k++)
        {
            Envelope<ChillMessage> e = chills[k];
            if (!t.Has(e.Entity)) continue;
            int i = (int)e.Entity.Index;
            // A default rank uses the normal duration, and any other rank uses the boss duration.
            // Zero or negative durations are ignored.
            int ticks = t.Sp[i].Rank == default ? e.Payload.Ticks : e.Payload.BossTicks;
            if (ticks > 0) t.Chill(i, ctx.Tick + ticks, e.Payload.Rime);
        }
    }
    private static void RuneReactions(SystemContext ctx, BrainTable t)
    {
        // Chills are applied before rune holds in the same tick.
        ChillReactions(ctx, t);
        var holds = ctx.Messages<RuneHoldMessage>();
        long tick = ctx.Tick;
        for (int k = 0; k < holds.Count; k++)
        {
            Envelope<RuneHoldMessage> e = holds[k];
            if (!t.Has(e.Entity)) continue;
            int i = (int)e.Entity.Index;
            // Only chasing, winding-up or recovering monsters are held. Idle and other states
            // ignore the rune.
            if (t.StateCol[i] is not (MonsterState.Chase or MonsterState.WindUp
                or MonsterState.Recover)) continue;
            int ticks = t.Sp[i].Rank == default ? e.Payload.Ticks : e.Payload.BossTicks;
            if (ticks <= 0) continue;
            long until = tick + ticks;
            // A monster already recovering only has its end pushed later, never earlier. For
            // example, recovery until 1200 with a hold until 1100 keeps 1200, while other states
            // end at the hold's tick.
            if (t.StateCol[i] != MonsterState.Recover || t.StateUntil[i] < until) t.StateUntil[i] = until;
            // Frost freezes the monster until the same tick its stun ends.
            if (e.Payload.Frost) t.FrozenTill[i] = t.StateUntil[i];
            t.StateCol[i] = MonsterState.Recover;
            t.ActionCol[i] = MonsterAttacks.StunnedAction;
            t.WantVx[i] = 0;
            t.WantVy[i] = 0;
        }
    }
    /// <summary>
    /// The mother's three circles go in turn to its target and up to two players near it.
    /// </summary>
    private static void StartVolley(SystemContext ctx, BrainTable t, IBodyView bodies, IHealthView health,
        int i, int x, int y, in MonsterAttack volley)
    {
        long tick = ctx.Tick;
        MotherRow store = t.Mother(i);
        Span<int> near = stackalloc int[3];
        // Looks for up to 3 players within 7500 of the boss, passing the target's index along.
        int found = NearPlayers(ctx, bodies, health, i, x, y, 7500, (int)t.Target[i].Index, near);
        Span<EntityId> marks = stackalloc EntityId[3];
        marks[0] = t.Target[i];
        int three = 1;
        // The target takes the first mark, and nearby players fill the rest while room remains.
        for (int p = 0; p < found && three < marks.Length; p++) marks[three++] = bodies.EntityAt(near[p]);
        // Circles cycle through the marks. With only the target all three go to it, and with two
        // marks the order is target, other, target.
        for (int k = 0; k < 3; k++) store.Target[k] = marks[k % three];
        BossScript script = t.Sp[i].Script;
        // The telegraph length is kept in the mother row as well as passed to the windup.
        store.Telegraph = VariedWindUp(ctx, t, i, script.Moves[script.BlockMove("volley")].RoleIndex,
            volley.TelegraphTicks, volley.Big, out _);
        StartWindUp(t, i, x, y, t.Heading[i], volley, tick, store.Telegraph);
        store.VolleyStart = tick;
        store.VolleyNext = 0;
        // The first circle is aimed right away, and the volley clock starts at this tick.
        AimCircle(t, bodies, health, i, store, 0, tick);
    }
}
