using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

// Objective pacing. One table (DESIGN §4.7). The system watches the objective's progress,
// pays it out when it is done, and meanwhile asks for the waves and creeps it needs and
// marks where the party should head.
internal static class ObjectiveSystem
{
    /// <summary>
    /// Runs once per tick. The wanted list and the ping count are reset before the early return, so
    /// an absent or finished objective asks for nothing and points nowhere.
    /// </summary>
    public static void Step(SystemContext ctx)
    {
        var t = ctx.Write<DescentTable>();
        var o = t.Objective;
        o.WantedList.Clear(); o.PingCount = 0;
        if (o.Kind == ObjectiveKind.None || o.Done) return;

        var dungeon = ctx.Read<IDungeonView>();
        var bodies = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        long now = ctx.Tick;

        switch (o.Kind)
        {
            case ObjectiveKind.Clear: case ObjectiveKind.Boss: case ObjectiveKind.Hunt:
                // A duplicate slot in Targets is counted once per entry.
                o.ProgressValue = Cleared(o, dungeon);
                break;
            case ObjectiveKind.Light:
                Channels(o, bodies, health, dungeon, ctx.Entities, now);
                break;
            case ObjectiveKind.Hold:
                Hold(o, bodies, health, dungeon, now);
                break;
        }

        // Hold may have added wanted parts earlier in this tick; they are dropped again when the
        // objective pays out.
        if (o.ProgressValue >= o.Total)
        {
            o.DoneAt = now;
            t.PayObjective(o.UnderPar);
            o.WantedList.Clear();
        }
        else
        {
            Creep(o, bodies, health, dungeon, now);
            Pings(o, bodies, dungeon, ctx.Read<IBrainView>());
        }
    }

    static bool Live(IDungeonView dungeon, uint slot) =>
        dungeon.Slot(dungeon.Data.SlotIndex(slot)) == EncounterSlotState.Live;

    static int Cleared(ObjectiveState o, IDungeonView dungeon)
    {
        int n = 0;
        foreach (uint s in o.Targets)
            if (dungeon.Slot(dungeon.Data.SlotIndex(s)) == EncounterSlotState.Cleared) n++;
        return n;
    }

    static void Channels(
        ObjectiveState o, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, IEntityView entities, long tick)
    {
        int lit = 0;
        for (int k = 0; k < o.Lanterns.Length; k++)
        {
            // Lantern k's guard is target k, so Targets must be at least as long as Lanterns.
            o.GuardLive[k] = Live(dungeon, o.Targets[k]);
            EntityId c = o.Channeler[k];
            if (!c.IsNone)
            {
                // A broken channel only loses its channeler. Lit[k] is never reset here, so a lit
                // lantern stays lit.
                if (ChannelBroken(o, k, bodies, health, entities, tick))
                    o.Channeler[k] = EntityId.None;
                else if (tick >= o.ChannelEnd[k])
                {
                    o.Lit[k] = true;
                    o.Channeler[k] = EntityId.None;
                }
            }
            if (o.Lit[k]) lit++;
        }
        o.ProgressValue = lit;
    }

    // What it costs to step away from a lantern (DESIGN §4.7.1). Any one breaks the
    // channel, to be restarted from zero.
    static bool ChannelBroken(
        ObjectiveState o, int k, IBodyView bodies, IHealthView health,
        IEntityView entities, long tick)
    {
        EntityId c = o.Channeler[k];
        // Checked first so that a dead id's index is never used as a body slot.
        if (!entities.IsAlive(c)) return true;

        int i = (int)c.Index; // the body slot is the id's index
        if (ObjectiveRules.DownAndNoWisp(health, i, tick)) return true;
        if (health.Hp[i] < o.ChannelHp[k]) return true;

        // 10000 is a squared distance: moving more than 100 units from where the channel started
        // breaks it.
        return IntGeometry.DistSq(bodies.X[i], bodies.Y[i], o.ChannelX[k], o.ChannelY[k]) > 10000L;
    }

    static bool Held(ObjectiveState o, IBodyView bodies, IHealthView health, long tick)
    {
        // Squared in long so that large radii cannot overflow; with radius 300, r2 is 90000. A
        // player exactly on the edge counts as holding.
        long r2 = (long)o.Radius * o.Radius;
        foreach (int i in bodies.PlayerIndices)
        {
            if (health.IsDown(i, tick)) continue;
            long dx = bodies.X[i] - o.Point.X;
            long dy = bodies.Y[i] - o.Point.Y;
            if (dx * dx + dy * dy <= r2) return true;
        }
        return false;
    }

    static void Hold(
        ObjectiveState o, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, long tick)
    {
        o.HoldingNow = Held(o, bodies, health, tick);
        if (o.HoldingNow) o.LastHeld = tick;
        o.StalledNow = o.StalledAt(tick);

        int wave = o.ProgressValue; // the wave the party is at, and the next one on offer
        // Wave w uses size slots starting at Targets[w] and wrapping. With n = 5, wave 3 and size
        // 3, that is slots 3, 4 and 0.
        int size = o.WaveParts[wave], n = o.Targets.Length;

        // Waves call ON the point (DESIGN §4.7): stand on it, they come.
        if (o.Phase == HoldPhase.Waiting && o.HoldingNow && tick >= o.NextWaveAt)
        {
            o.Phase = HoldPhase.Calling; o.PartsUp = 0;
        }

        if (o.Phase == HoldPhase.Calling)
        {
            // A part is up once its slot stands; until then it is asked for.
            for (int p = 0; p < size; p++)
            {
                uint slot = o.Targets[(wave + p) % n];
                // PartsUp is a bitmask with one bit per part, so size must stay below 32. A part
                // that has stood once stays counted even if it is killed before the rest arrive.
                if ((o.PartsUp & (1 << p)) != 0) continue;
                if (Live(dungeon, slot)) { o.PartsUp |= 1 << p; continue; }
                o.WantedList.Add(new(slot, ObjectiveWave.Hold, wave, p, size));
            }
            // All parts are up when the mask is full; for size 3 that is 0b111.
            if (o.PartsUp == (1 << size) - 1) o.Phase = HoldPhase.Fighting;
        }
        else if (o.Phase == HoldPhase.Fighting)
        {
            for (int p = 0; p < size; p++)
                if (Live(dungeon, o.Targets[(wave + p) % n])) return; // killing your way out

            // A wave that ends while the hold is stalled does not count, so the same wave is
            // offered again after the break.
            if (!o.StalledNow) o.ProgressValue++;
            o.Phase = HoldPhase.Waiting; o.PartsUp = 0;
            o.NextWaveAt = tick + o.GapTicks; // the break
        }
    }

    static void Creep(
        ObjectiveState o, IBodyView bodies, IHealthView health,
        IDungeonView dungeon, long tick)
    {
        // Creep slot id 0 means nothing is pending, so a real slot must never have id 0.
        if (o.CreepSlots.Length == 0 || tick < o.NextCreepAt) return;

        if (o.CreepPending != 0u && Live(dungeon, o.CreepPending))
        {
            // The pending creep stands: count it and schedule the next one.
            o.CreepCount++; o.NextCreepAt = tick + o.CreepEvery; o.CreepPending = 0u;
            return;
        }
        if (o.CreepPending == 0u)
        {
            if (!Party(bodies, health, tick, out int px, out int py)) return;
            o.CreepPending = Nearest(o.CreepSlots, dungeon, px, py);
        }
        // The same pending slot is asked for on every tick until it stands.
        if (o.CreepPending != 0u)
            o.WantedList.Add(new(o.CreepPending, ObjectiveWave.Creep, o.CreepCount, 0, 1));
    }

    // The party's centre, among the standing; false when nobody is standing.
    static bool Party(IBodyView bodies, IHealthView health, long tick, out int x, out int y)
    {
        long sx = 0, sy = 0; int n = 0;
        foreach (int i in bodies.PlayerIndices)
        {
            if (health.IsDown(i, tick)) continue;
            sx += bodies.X[i]; sy += bodies.Y[i]; n++;
        }
        // Sums are kept in long. Integer division truncates, so x values of 10 and 15 give 12.
        x = n == 0 ? 0 : (int)(sx / n);
        y = n == 0 ? 0 : (int)(sy / n);
        return n > 0;
    }

    static uint Nearest(uint[] slots, IDungeonView dungeon, int x, int y)
    {
        uint best = 0;
        long bestD = long.MaxValue;
        foreach (uint slot in slots)
        {
            int v = dungeon.Data.SlotIndex(slot);
            if (dungeon.Slot(v) == EncounterSlotState.Live) continue; // standing somewhere already
            var def = dungeon.Data.Slots[v];
            long d = IntGeometry.DistSq(def.X, def.Y, x, y);
            // Strict less-than means a tie keeps the earlier slot. Returns 0 when every slot is
            // already live or the list is empty.
            if (d < bestD) { bestD = d; best = slot; }
        }
        return best;
    }

    // Where to point the party (DESIGN §4.7.3): a hold pings its point while it stalls;
    // the other objectives ping what is left once two or fewer parts remain.
    static void Pings(ObjectiveState o, IBodyView bodies, IDungeonView dungeon, IBrainView brain)
    {
        if (o.Kind == ObjectiveKind.Hold)
        {
            // On the point — and only while the hold stalls.
            if (o.StalledNow) o.PingBuf[o.PingCount++] = o.Point;
            return;
        }
        // With Total 5 this starts at progress 3. PingBuf must be large enough for every remaining
        // target or lantern.
        if (o.Total - o.ProgressValue > 2) return;
        switch (o.Kind)
        {
            case ObjectiveKind.Clear: case ObjectiveKind.Boss: case ObjectiveKind.Hunt:
                foreach (uint s in o.Targets)
                    if (dungeon.Slot(dungeon.Data.SlotIndex(s)) != EncounterSlotState.Cleared)
                        o.PingBuf[o.PingCount++] = PackAt(s, bodies, dungeon, brain);
                break;
            case ObjectiveKind.Light:
                for (int k = 0; k < o.Lanterns.Length; k++)
                    if (!o.Lit[k]) o.PingBuf[o.PingCount++] = o.Lanterns[k];
                break;
        }
    }

    // A kill objective has no point: ping the centre of the living monsters whose clear
    // group is the slot's (the negated slot), and fall back to the slot's own point when
    // none are left.
    static ObjectivePoint PackAt(uint slot, IBodyView bodies, IDungeonView dungeon, IBrainView brain)
    {
        // Negated in long, because negating the uint directly would wrap.
        long group = -(long)slot;
        long sx = 0, sy = 0; int n = 0;
        var s = brain.State;
        // Bounded by both arrays, because the body and brain views can differ in length.
        for (int i = 0; i < bodies.SlotCount && i < s.Length; i++)
        {
            if (bodies.Kind[i] != BodyKind.Monster || s[i] == MonsterState.Dead) continue;
            if (brain.ClearGroupOf(i) != group) continue;
            sx += bodies.X[i]; sy += bodies.Y[i]; n++;
        }
        if (n > 0) return new((int)(sx / n), (int)(sy / n));

        var def = dungeon.Data.Slots[dungeon.Data.SlotIndex(slot)];
        return new(def.X, def.Y);
    }
}
