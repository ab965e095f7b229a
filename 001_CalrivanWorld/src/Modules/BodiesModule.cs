using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.World.Modules;

/// <summary>
/// Bodies in the world (players, monsters and npcs) and the commands and systems that move them.
/// </summary>
internal sealed partial class BodiesModule : IModule
{
    public const string Id = "bodies";

    readonly BodyTable _t = new();
    public ModuleManifest Manifest { get; } = new("bodies", 1,
        ["combat", "dungeon", "herds", "loadout", "monsters", "surfaces", "tuning", "villagers", "zone"]);

    /// <summary>What NearBlockers reads: the live monsters, the npcs, the herds and the villagers.</summary>
    private readonly record struct BlockSources(ICellView Cells, IHealthView Health, IBrainView Brain,
        IHerdView Herds, ZoneData Zone, long Tick, VillageBodies Villagers, CombatTuning Tuning);

    /// <summary>Reaches wider than the widest contact plus the frame's travel.</summary>
    const long BlockReachMm = 2610;

    const int CellReachMm = 5210;
    const int MaxBlockers = 16;

    /// <summary>Everything standing near <paramref name="p"/> that can block the mover, as x,y,r.</summary>
    static int NearBlockers(BodyTable t, in BlockSources src, int p, Span<int> dest)
    {
        int x = t.XCol[p], y = t.YCol[p];
        ICellView cells = src.Cells;
        var hp = src.Health.Hp;
        int n = 0;
        // The cell query reaches further than BlockReachMm. The exact cut is the squared distance
        // check below.
        foreach (int o in CellGrid.Around(cells, x, y, CellReachMm, false))
        {
            // The cell view can name indices past this table's slots. A Gen of 0 marks an empty
            // slot.
            if (o >= t.Slots || t.Gen[o] == 0) continue;
            BodyKind k = t.KindCol[o];
            // Monsters block only while their hp is above zero, npcs always block, and every other
            // kind is ignored.
            if (k == BodyKind.Monster ? !(o < hp.Length && hp[o] > 0) : k != BodyKind.Npc) continue;
            // Past the reach, squared: this is the hot list - every moving player reads it each tick.
            long dx = t.XCol[o] - x, dy = t.YCol[o] - y;
            // dx and dy are long because positions run up to 2,047,999 and a square that size
            // overflows int. The bound is 2610 * 2610 = 6,812,100 mm².
            if (dx * dx + dy * dy > BlockReachMm * BlockReachMm) continue;
            // Each blocker takes three slots. When the span is full, the rest are dropped and cows
            // and villagers are not added.
            if (n + 3 > dest.Length) return n;
            dest[n++] = t.XCol[o];
            dest[n++] = t.YCol[o];
            // Npcs use a fixed 400 mm radius. Monsters use the radius their brain gives.
            dest[n++] = BodyBlock.Contact(k == BodyKind.Monster ? BodyBlock.RadiusOf(src.Brain, o) : 400);
        }

        // The herded cows stand in the world, but they move on the client from their own seed (design
        // note 07) rather than through these columns - so they reach a mover here the way a monster
        // does, off the shared presentation rule, without becoming any tick's state.
        n = BodyBlock.AddCows(src.Herds.Plan, src.Herds.Pets, src.Zone, src.Tick, x, y, BlockReachMm, dest, n, t.CowSpots);
        // With no villagers in the zone the count from the cows is kept.
        return src.Villagers?.AddBodies(src.Tick, src.Tuning.DayCycleMs, src.Tuning.DayOffsetMs, x, y, BlockReachMm, dest, n) ?? n;
    }

    void BuildCharacters(IModuleBuilder b)
    {
        b.View<IBodiesSection, BodyTable>(_t);
        b.Command<LoadCharacterCommand>("hg.load-character", ValidateLoadCharacter, ExecuteLoadCharacter,
            (w, c) => { w.WriteInt64(c.CharacterId); w.WriteBytes(c.Record); w.WriteInt32(c.X); w.WriteInt32(c.Y); },
            (ref SimReader r) => new LoadCharacterCommand(r.ReadInt64(), r.ReadBytes().ToArray(), r.ReadInt32(), r.ReadInt32()));
    }

    /// <summary>Shape guards the writer relies on, plus the placement check; the id comes back stamped.</summary>
    CommandResult ValidateLoadCharacter(CommandReadContext ctx, LoadCharacterCommand c)
    {
        // A player can own only one body, whether it came from a join or a load.
        if (_t.ByPlayer.ContainsKey(c.Player)) return CommandResult.Reject("body.already-joined");
        var slices = new List<CharacterSlice>();
        string? err = CharacterRecord.Read(c.Record, CharacterSections.Known, out long cid, out _, slices);
        if (err is not null) return CommandResult.Reject(err);
        if (cid != c.CharacterId) return CommandResult.Reject("character.bad-record");
        foreach (CharacterSlice s in slices)
        {
            string? sliceErr = CharacterSections.CheckSlice(s);
            if (sliceErr is not null) return CommandResult.Reject(sliceErr);
        }

        (int x, int y, _) = Placement(c, slices);
        if (!InMap(x, y)) return CommandResult.Reject("body.out-of-map");
        // This previews the health command that ExecuteLoadCharacter will issue. The entity does
        // not exist yet, hence EntityId.None, and the real amount comes from tuning.
        return ctx.Check(new AddHealthCommand(EntityId.None, 100));
    }

    void ExecuteLoadCharacter(CommandContext ctx, LoadCharacterCommand c)
    {
        var slices = new List<CharacterSlice>();
        // This record already passed ValidateLoadCharacter, so the returned error is not checked
        // again. The id sent with each section message is the second out value, not the first.
        CharacterRecord.Read(c.Record, CharacterSections.Known, out _, out long cid, slices);
        (int x, int y, byte facing) = Placement(c, slices);
        EntityId e = ctx.Entities.Create();
        ZoneData zone = ctx.View<IZoneView>().Zone;
        // The order matters: the zone's arrival rule first, then Resolve to push out of geometry,
        // then Confine. ExecuteJoin uses the same order.
        zone.Arrival(ref x, ref y);
        ZoneCollision col = zone.Collision;
        col.Resolve(ref x, ref y);
        col.Confine(ref x, ref y);
        _t.Add(e, BodyKind.Player, x, y, c.Player);
        // These column writes at e.Index are only valid after Add has claimed the slot.
        _t.CharacterCol[(int)e.Index] = c.CharacterId;
        _t.FacingCol[(int)e.Index] = facing;

        ctx.Issue(new AddHealthCommand(e, ctx.View<ITuningView>().Tuning.PlayerMaxHp));
        foreach (CharacterSlice slice in slices)
        {
            // Slice 1 is the body slice that Placement already consumed. It is not sent on to the
            // entity.
            if (slice.Id == 1) continue;
            var msg = new CharacterSectionMessage(slice.Id, slice.Version, slice.Bytes, cid);
            ctx.Send(e, ref msg);
        }
    }

    /// <summary>The command's spot when it lies on the map, else the saved body's; the facing always
    /// comes from the saved body.</summary>
    static (int x, int y, byte facing) Placement(LoadCharacterCommand c, List<CharacterSlice> slices)
    {
        (int x, int y, byte facing) body = (-1, -1, 0);
        // If several slices have id 1, the last one wins.
        foreach (CharacterSlice slice in slices) if (slice.Id == 1) body = BodiesSection.Read(slice.Bytes);
        // If the command's spot is off the map and no slice 1 exists, this returns (-1, -1). InMap
        // rejects that in ValidateLoadCharacter, so no body is placed there.
        return InMap(c.X, c.Y) ? (c.X, c.Y, body.facing) : body;
    }

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IBodyView, BodyTable>(_t);
        BuildCharacters(b);
        BuildDoors(b);

        b.Command<JoinCommand>("hg.join", ValidateJoin, ExecuteJoin,
            (w, c) => { w.WriteInt32(c.X); w.WriteInt32(c.Y); },
            (ref SimReader r) => new JoinCommand(r.ReadInt32(), r.ReadInt32()));
        b.Command<LeaveCommand>("hg.leave", ValidateLeave, ExecuteLeave,
            (w, c) => { }, (ref SimReader r) => new LeaveCommand());
        b.Command<UnstickCommand>("hg.unstick", ValidateUnstick, ExecuteUnstick,
            (w, c) => { }, (ref SimReader r) => new UnstickCommand());
        b.Command<WarpCommand>("hg.warp", ValidateWarp, ExecuteWarp,
            (w, c) => { w.WriteInt32(c.X); w.WriteInt32(c.Y); },
            (ref SimReader r) => new WarpCommand(r.ReadInt32(), r.ReadInt32()));
        b.Command<MoveCommand>("hg.move", ValidateMove, ExecuteMove,
            (w, c) => { w.WriteInt32(c.Vx); w.WriteInt32(c.Vy); w.WriteBool(c.Sprint); },
            (ref SimReader r) => new MoveCommand(r.ReadInt32(), r.ReadInt32()) { Sprint = r.ReadBool() });
        b.Command<DodgeCommand>("hg.dodge", ValidateDodge, ExecuteDodge,
            (w, c) => { w.WriteInt32(c.Dx); w.WriteInt32(c.Dy); w.WriteInt64(c.ViewMs); },
            (ref SimReader r) => new DodgeCommand(r.ReadInt32(), r.ReadInt32()) { ViewMs = r.ReadInt64() });
        b.Command<LagCommand>("hg.lag", ValidateLag, ExecuteLag,
            (w, c) => w.WriteInt32(c.BoundMs), (ref SimReader r) => new LagCommand(r.ReadInt32()));
        b.Command<TestDodgeKindCommand>("hg.test-dodge-kind", ValidateTestDodgeKind, ExecuteTestDodgeKind,
            (w, c) => w.WriteByte((byte)c.Kind), (ref SimReader r) => new TestDodgeKindCommand((DodgeKind)r.ReadByte()));

        b.FollowUpCommand<AddBodyCommand>("hg.add-body", ValidateAddBody, ExecuteAddBody,
            (w, c) => { w.WriteEntity(c.Entity); w.WriteByte((byte)c.Kind); w.WriteInt32(c.X); w.WriteInt32(c.Y); },
            (ref SimReader r) => new AddBodyCommand(r.ReadEntity(), (BodyKind)r.ReadByte(), r.ReadInt32(), r.ReadInt32()));
        // A command, not a peek at another module's aspirations: what a body is doing is its state now.
        b.Command<SetWorkCommand>("hg.set-work", ValidateSetWork, ExecuteSetWork,
            (w, c) => { w.WriteEntity(c.Entity); w.WriteByte((byte)c.Kind); w.WriteInt64(c.UntilTick); },
            (ref SimReader r) => new SetWorkCommand(r.ReadEntity(), (WorkKind)r.ReadByte(), r.ReadInt64()));

        b.System("integrate", Phase.Update, Integrate)
            .Reads<IBrainView>().Reads<IZoneView>().Reads<IHealthView>().Reads<IHerdView>().Reads<IVillagersView>()
            .Reads<ITuningView>().Reads<ILoadoutView>().Reads<ICellView>().Reads<IDungeonView>().Reads<ISurfaceView>()
            .Writes<BodyTable>()
            .After("monsters/think");
        // After deaths so the writes that travel, teleport, and clear a body's dash land against what the
        // rule killed.
        b.System("aftermath", Phase.Aftermath, Aftermath)
            .Reads<IBrainView>().Reads<IZoneView>().Reads<IDungeonView>().Reads<ISurfaceView>()
            .Writes<BodyTable>()
            .After("monsters/deaths");
        b.SaveSection(8, _t.Write, _t.Read);
    }

    /// <summary>
    /// The uint cast sends negative values to the rejecting side: -1 becomes 4,294,967,295.
    /// Accepted values run from 0 to 2,047,999, the same range StepMonster clamps to.
    /// </summary>
    static bool InMap(int x, int y) => (uint)x < 2048000u && (uint)y < 2048000u;

    static CommandResult ValidateAddBody(CommandReadContext ctx, AddBodyCommand c)
    {
        // In preview the entity may come from an earlier command in the same chain and not exist
        // yet. Aliveness is checked only on a real run.
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        return InMap(c.X, c.Y) ? CommandResult.Accept : CommandResult.Reject("body.out-of-map");
    }

    void ExecuteAddBody(CommandContext ctx, AddBodyCommand c) => _t.Add(c.Entity, c.Kind, c.X, c.Y, 0);

    CommandResult ValidateJoin(CommandReadContext ctx, JoinCommand c)
    {
        if (_t.ByPlayer.ContainsKey(c.Player)) return CommandResult.Reject("body.already-joined");
        if (!InMap(c.X, c.Y)) return CommandResult.Reject("body.out-of-map");
        return ctx.Check(new AddHealthCommand(EntityId.None, 100));
    }

    void ExecuteJoin(CommandContext ctx, JoinCommand c)
    {
        EntityId e = ctx.Entities.Create();
        // The join lands on the zone's arrival rule and is pushed off geometry at once.
        int x = c.X, y = c.Y;
        ctx.View<IZoneView>().Zone.Arrival(ref x, ref y);
        ZoneCollision col = ctx.View<IZoneView>().Zone.Collision;
        col.Resolve(ref x, ref y);
        col.Confine(ref x, ref y);
        _t.Add(e, BodyKind.Player, x, y, c.Player);
        ctx.Issue(new AddHealthCommand(e, ctx.View<ITuningView>().Tuning.PlayerMaxHp));
    }

    CommandResult ValidateLeave(CommandReadContext ctx, LeaveCommand c)
    {
        if (!_t.ByPlayer.TryGetValue(c.Player, out _)) return CommandResult.Reject("body.not-joined");
        return ctx.Check(new RemoveHealthCommand(_t.ByPlayer[c.Player]));
    }

    void ExecuteLeave(CommandContext ctx, LeaveCommand c)
    {
        EntityId e = _t.ByPlayer[c.Player];
        ctx.Issue(new RemoveHealthCommand(e));
        // Health is removed before the table row and the entity are destroyed. The entity id is
        // still alive when RemoveHealthCommand is issued.
        _t.Remove(e);
        ctx.Entities.Destroy(e);
    }

    CommandResult ValidateMove(CommandReadContext ctx, MoveCommand c)
    {
        if (!_t.ByPlayer.ContainsKey(c.Player)) return CommandResult.Reject("body.not-joined");
        return PlayerMotion.MoveAllowed(c.Vx, c.Vy, c.Sprint) ? CommandResult.Accept : CommandResult.Reject("body.speed-cap");
    }

    // Accepted commands are per tick and only the latest matters (runtime.md, commands).
    void ExecuteMove(CommandContext ctx, MoveCommand c)
    {
        int i = (int)_t.ByPlayer[c.Player].Index;
        // The intent stays until the next move command, and Place resets it.
        _t.IntentVx[i] = (short)c.Vx; _t.IntentVy[i] = (short)c.Vy;
        _t.SprintCol[i] = c.Sprint;
    }

    /// <summary>The guarded verb (design note 04): joined, standing, off cooldown and with the stamina
    /// to pay for it.</summary>
    CommandResult ValidateDodge(CommandReadContext ctx, DodgeCommand c)
    {
        if (!_t.ByPlayer.TryGetValue(c.Player, out var entity)) return CommandResult.Reject("body.not-joined");
        ActionState a = ctx.View<IHealthView>().Actions((int)entity.Index, ctx.Tick);
        if (a.Down) return CommandResult.Reject("combat.down");
        // The body's glide is the refusal's own truth, read here the way CanDodge reads it at the tick:
        // the same `>` the grant and the tick use, never a second copy of the bound.
        var m = _t.Motion((int)entity.Index);
        if (!PlayerMotion.CanDodge(in m, ctx.Tick)) return CommandResult.Reject("body.dodge-cooldown");
        // The bar's own debit, never a second copy of it.
        return PlayerActions.CanDodge(in a, ctx.Tick) ? CommandResult.Accept : CommandResult.Reject("combat.no-stamina");
    }

    void ExecuteDodge(CommandContext ctx, DodgeCommand c)
    {
        int i = (int)_t.ByPlayer[c.Player].Index;
        var m = _t.Motion(i);
        PlayerMotion.StartDodge(ref m, ctx.Tick, c.Dx, c.Dy);
        _t.SetMotion(i, in m);

        // design note 06: the hit is judged at the view time the body showed, within the lag bound the
        // client set and never before the dodge judged last.
        long now = Rewind.StateMs(ctx.Tick);
        CombatTuning t = ctx.View<ITuningView>().Tuning;
        _t.DodgeStart[i] = now;
        // JudgedMs takes the previous floor, and the floor then rises to the new judged time. A
        // later dodge can never be judged earlier than this one.
        _t.DodgeJudged[i] = Rewind.JudgedMs(t, now, c.ViewMs, _t.LagBound[i], _t.DodgeFloor[i]);
        _t.DodgeFloor[i] = _t.DodgeJudged[i];
    }

    CommandResult ValidateLag(CommandReadContext ctx, LagCommand c)
    {
        if (!_t.ByPlayer.ContainsKey(c.Player)) return CommandResult.Reject("body.not-joined");
        // The bound runs from 0 to 2000 ms, both ends included.
        return c.BoundMs is >= 0 and <= 2000 ? CommandResult.Accept : CommandResult.Reject("body.bad-lag");
    }

    void ExecuteLag(CommandContext ctx, LagCommand c) => _t.LagBound[(int)_t.ByPlayer[c.Player].Index] = c.BoundMs;

    /// <summary>Gated on the test hooks like the spawn it needs (module 14).</summary>
    CommandResult ValidateTestDodgeKind(CommandReadContext ctx, TestDodgeKindCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        if (!_t.ByPlayer.ContainsKey(c.Player)) return CommandResult.Reject("body.not-joined");
        // Only kinds 0 to 2 are accepted.
        return (byte)c.Kind <= 2 ? CommandResult.Accept : CommandResult.Reject("body.bad-dodge-kind");
    }

    void ExecuteTestDodgeKind(CommandContext ctx, TestDodgeKindCommand c) =>
        _t.DodgeKindCol[(int)_t.ByPlayer[c.Player].Index] = c.Kind;

    /// <summary>A free body speaks its state (design note 05): the work it is doing, gone when the
    /// clock runs out.</summary>
    CommandResult ValidateSetWork(CommandReadContext ctx, SetWorkCommand c)
    {
        // Accepted kinds run from 0 to 11. A past deadline gets the same rejection.
        if ((byte)c.Kind > 11) return CommandResult.Reject("work.bad-kind");
        // Only a clear has no deadline; every other kind must end after this tick.
        if (c.Kind != WorkKind.None && c.UntilTick <= ctx.Tick) return CommandResult.Reject("work.bad-kind");
        // As with AddBody, preview accepts before the entity exists.
        return ctx.IsPreview || _t.Has(c.Entity) ? CommandResult.Accept : CommandResult.Reject("body.no-entity");
    }

    void ExecuteSetWork(CommandContext ctx, SetWorkCommand c)
    {
        int i = (int)c.Entity.Index;
        _t.WorkCol[i] = c.Kind;
        // A cleared work is stored with a zero deadline whatever the command carried.
        _t.WorkUntil[i] = c.Kind == WorkKind.None ? 0 : c.UntilTick;
    }

    // The brains' intents and the players' commands become the next frame's step (design note 04).
    static void Integrate(SystemContext ctx)
    {
        BodyTable t = ctx.Write<BodyTable>();
        IBrainView brains = ctx.Read<IBrainView>();
        var desiredVx = brains.DesiredVx;
        var desiredVy = brains.DesiredVy;
        ZoneCollision col = ctx.Read<IZoneView>().Zone.Collision;
        SafeArea safe = ctx.Read<IZoneView>().Zone.Safe;
        IHealthView health = ctx.Read<IHealthView>();
        IDungeonView dungeon = ctx.Read<IDungeonView>();
        ISurfaceView surfaces = ctx.Read<ISurfaceView>();
        long tick = ctx.Tick;

        // The brain's staleness counter advances on the state that pays the chase (monsters.md, "no
        // pursuit blindness"). Done on the body's System, after think's last write, before the reads below.
        t.MarkChased(brains);

        ICellView cells = ctx.Read<ICellView>();
        ZoneData zone = ctx.Read<IZoneView>().Zone;
        var src = new BlockSources(cells, health, brains, ctx.Read<IHerdView>(), zone, tick,
            ctx.Read<IVillagersView>().In(zone), ctx.Read<ITuningView>().Tuning);

        // x, y, r for each blocker near the mover
        Span<int> near = stackalloc int[MaxBlockers * 3];

        for (int i = 0; i < t.Slots; i++)
        {
            if (t.Gen[i] == 0) continue;
            if (t.KindCol[i] == BodyKind.Player)
            {
                // The bodies the seated clients steer: they integrate toward the intent the last
                // command left - kept until the next one arrives.
                if (health.IsDown(i, tick) && !health.IsWisp(i)) continue;
                // A door's passenger on the client's fade (section 12 per-map rule): the body holds
                // still until the tick the warp rides.
                if (t.DoorUntil[i] > tick) continue;
                t.StepSprintLock(i, health, tick);
                ActionState a = health.Actions(i, tick);
                int n = NearBlockers(t, src, i, near);
                // A body with no intent, no dodge, no swing that moves it and no dash only moves when
                // something stands in it - then it is nudged out, and the nudge is recorded.
                bool nudged = (t.IntentVx[i] | t.IntentVy[i]) == 0 && t.DodgeUntil[i] <= tick
                           && !PlayerActions.SwingMovesBody(in a, tick) && !PlayerActions.Dashing(in a, tick);
                // An idle body that overlaps nothing is skipped entirely. Its motion is not
                // integrated and no nudge is recorded.
                if (nudged && !BodyBlock.Overlaps(t.XCol[i], t.YCol[i], near[..n])) continue;
                var m = t.Motion(i);
                int x0 = t.XCol[i], y0 = t.YCol[i];
                // The sprint is run, not idle haste: it begins only once the body already walks, and the
                // capability is the LoadoutSection's, read through the port (design note 05) - a client
                // flag without it integrates at walking speed.
                if (PlayerMotion.Sprints(in m, in a, tick)) t.SprintTick[i] = tick;
                // The surface type is read at the position before this step.
                PlayerMotion.Integrate(ref m, tick, col, in a, near[..n], surfaces.TypeAt(m.X, m.Y));
                // XCol and YCol still hold the start position here because SetMotion has not run
                // yet. A held step snaps back to that start.
                t.SetMotion(i, HeldByDoorways(dungeon, t.EntityAt(i), t.XCol[i], t.YCol[i], m));

                if (nudged)
                {
                    (t.NudgeTick[i], t.NudgeX[i], t.NudgeY[i]) = (tick, t.XCol[i] - x0, t.YCol[i] - y0);
                }
                continue;
            }

            // A monster or npc with no entry in the brain's arrays has no intent and stays put.
            if (i >= desiredVx.Length) continue;
            int dx = desiredVx[i], dy = desiredVy[i];
            // A surviving body can still have no motion because it has no brain rig. Do not touch its
            // cached facing; the brain/pose read model must keep last-known facing across those ticks.
            if ((dx | dy) == 0) continue;
            SurfaceType surface = surfaces.TypeAt(t.XCol[i], t.YCol[i]);
            if (surface == SurfaceType.Tar) // the tar's crawl, the body's slice of the rule (design note 09)
            {
                // Integer division truncates toward zero. For example, 250 becomes 150, -5 becomes
                // -3, and a step of 1 becomes 0, which skips the step below.
                dx = dx * 600 / 1000;
                dy = dy * 600 / 1000;
            }
            // The facing comes from the pre-slide direction, so sliding round players does not
            // turn the body.
            int desiredDx = dx, desiredDy = dy; // what the pose shows
            SlideRoundPlayers(t, cells, health, brains, i, ref dx, ref dy, tick);
            // The facing changes only when the step actually lands. A held or zeroed step keeps
            // the last octant.
            if ((dx | dy) != 0 && StepMonster(t, i, dx, dy, new MonsterGround(col, safe, dungeon, surfaces, brains)))
                t.FacingCol[i] = EntityColumns.Octant(desiredDx, desiredDy);
        }
    }

    /// <summary>What a move is tested against beyond the base geometry: the dungeon's walls, the
    /// safe area's, and the brains' slices of flame. One shape, because every step that moves a
    /// body reads the same three.</summary>
    readonly record struct MonsterGround(ZoneCollision Zone, SafeArea Safe, IDungeonView Dungeon,
        ISurfaceView Surfaces, IBrainView Brain);

    static void Aftermath(SystemContext ctx)
    {
        BodyTable t = ctx.Write<BodyTable>();
        // The knockback that travels: monsters are pushed, players are not.
        Shoves(ctx, t);
        var deaths = ctx.Messages<DiedMessage>();
        for (int i = 0; i < deaths.Count; i++)
        {
            var d = deaths[i];
            // Only players have their dodge cleared on death. Deaths of other kinds leave the
            // table untouched.
            if (d.Payload.Kind != BodyKind.Player || !t.Has(d.Entity)) continue;
            // A downed body's dash is off: it ends with its standing.
            t.DodgeUntil[(int)d.Entity.Index] = 0;
        }

        var respawned = ctx.Messages<RespawnedMessage>();
        for (int i = 0; i < respawned.Count; i++)
        {
            var r = respawned[i];
            if (!t.Has(r.Entity)) continue;
            // A respawn overwrites the position directly and drops any dash in progress.
            t.XCol[(int)r.Entity.Index] = r.Payload.X;
            t.YCol[(int)r.Entity.Index] = r.Payload.Y;
            t.DodgeUntil[(int)r.Entity.Index] = 0;
        }

        // The facings the other modules set this tick.
        var faces = ctx.Messages<FaceMessage>();
        for (int i = 0; i < faces.Count; i++)
        {
            var f = faces[i];
            if (t.Has(f.Entity)) t.FacingCol[(int)f.Entity.Index] = f.Payload.Octant;
        }

        // A fading body arrives at its destination on the tick its fade ends.
        LandWarps(t, ctx.Tick + 1);
        // This is recorded after every write of this phase, for the state of the next tick.
        t.Record(ctx.Tick + 1);
    }

    void BuildDoors(IModuleBuilder b)
    {
        // A map move that rode a fade: the fade's tick lands the warp.
        b.FollowUpCommand<TeleportBodyCommand>("hg.teleport-body", ValidateTeleport, ExecuteTeleport,
            static (w, c) => { w.WriteEntity(c.Entity); w.WriteInt32(c.X); w.WriteInt32(c.Y); w.WriteByte(c.Facing); w.WriteInt32(c.FadeTicks); },
            static (ref SimReader r) => new TeleportBodyCommand(r.ReadEntity(), r.ReadInt32(), r.ReadInt32(), r.ReadByte(), r.ReadInt32()));
    }

    /// <summary>The map's own bound (design note 07): the fade the client plays is the only place
    /// a body leaves its map while it can act, so a second door mid-fade is the teleport the per-map
    /// rule refuses - at the door, not after the warp has already taken the body away.</summary>
    CommandResult ValidateTeleport(CommandReadContext ctx, TeleportBodyCommand c)
    {
        // The facing must be an octant from 0 to 7, and the fade must last 0 to 250 ticks.
        if (!InMap(c.X, c.Y) || c.Facing > 7 || c.FadeTicks < 0 || c.FadeTicks > 250)
            return CommandResult.Reject("door.bad-teleport");
        // Everything after this needs a live entity, which a preview may not have.
        if (ctx.IsPreview) return CommandResult.Accept; // no entity yet
        if (!_t.Has(c.Entity)) return CommandResult.Reject("body.no-entity");
        // A second door during a fade is refused.
        return _t.InDoorFade((int)c.Entity.Index, ctx.Tick) ? CommandResult.Reject("door.busy") : CommandResult.Accept;
    }

    void ExecuteTeleport(CommandContext ctx, TeleportBodyCommand c)
    {
        int i = (int)c.Entity.Index;
        // A zero fade warps at once and never sets DoorUntil, so Integrate does not hold the body.
        if (c.FadeTicks == 0) { _t.Warp(i, c.X, c.Y, c.Facing); return; } // a city portal: the next frame opens there
        _t.DoorUntil[i] = ctx.Tick + c.FadeTicks; // the client's passenger window (section 12)
        _t.DoorX[i] = c.X; _t.DoorY[i] = c.Y; _t.DoorFacing[i] = c.Facing;
        // Clearing the dash here stops it carrying on while the body is held.
        _t.DodgeUntil[i] = 0; // the dash ends with the fade it rode
    }

    /// <summary>A fading body that has finished its fade, on the tick its warp rides.</summary>
    static void LandWarps(BodyTable t, long tick)
    {
        for (int i = 0; i < t.Slots; i++)
            if (t.Gen[i] != 0 && t.DoorUntil[i] != 0 && t.DoorUntil[i] <= tick)
                t.Warp(i, t.DoorX[i], t.DoorY[i], t.DoorFacing[i]);
    }

    /// <summary>The dungeon's own wall (monsters.md), while a dungeon is active.</summary>
    static bool Held(IDungeonView dungeon, int x0, int y0, int x1, int y1) => dungeon.Active && dungeon.Blocks(x0, y0, x1, y1);

    static MotionState HeldByDoorways(IDungeonView dungeon, EntityId who, int x0, int y0, MotionState m)
    {
        // The motion is returned unchanged unless a dungeon wall or a portal holds the step. If
        // either does, only X and Y go back to the start.
        if (!Held(dungeon, x0, y0, m.X, m.Y) && (!dungeon.Active || !dungeon.PortalHolds(who, x0, y0, m.X, m.Y))) return m;
        m.X = x0; m.Y = y0;
        return m;
    }

    /// <summary>One monster's read-model step (monsters.md, ground rules): clamped to the map, resolved
    /// against the zone and confined to it when it started inside, held by the dungeon's walls, kept
    /// out of a safe area it was outside, and kept out of fire it was not already standing in unless
    /// immune. Returns whether the body actually stepped - a held step leaves the facing unmoved.
    /// Called for intent steps and shoves alike.</summary>
    static bool StepMonster(BodyTable t, int i, int dx, int dy, in MonsterGround g)
    {
        int x0 = t.XCol[i], y0 = t.YCol[i];
        // Whether the body was inside is read before the step. Confine runs only for a body that
        // started inside, so one standing outside can still move.
        bool wasIn = g.Zone.Inside(x0, y0);
        // This clamp keeps the step inside the range InMap accepts.
        int x1 = IntMath.Clamp(x0 + dx, 0, 2047999);
        int y1 = IntMath.Clamp(y0 + dy, 0, 2047999);
        g.Zone.Resolve(ref x1, ref y1);
        if (wasIn) g.Zone.Confine(ref x1, ref y1);
        if (Held(g.Dungeon, x0, y0, x1, y1)) return false; // the dungeon's wall
        // kept out of a safe area it was outside
        if (g.Safe.Contains(x1, y1) && !g.Safe.Contains(x0, y0)) return false;
        // Fire blocks only entry. A body already standing in fire can step anywhere, including
        // deeper fire.
        if (g.Surfaces.TypeAt(x0, y0) != SurfaceType.Fire && g.Surfaces.TypeAt(x1, y1) == SurfaceType.Fire
            && !g.Brain.FireImmune(i)) return false; // only entry takes the state
        t.XCol[i] = x1;
        t.YCol[i] = y1;
        return true;
    }

    /// <summary>Landed shoves move monsters by the same step their intents take; a shove at any other
    /// body is dropped.</summary>
    static void Shoves(SystemContext ctx, BodyTable t)
    {
        var shoves = ctx.Messages<ShoveMessage>();
        // With no shoves this returns before building the ground reads.
        if (shoves.Count == 0) return;
        ZoneData zone = ctx.Read<IZoneView>().Zone;
        var g = new MonsterGround(zone.Collision, zone.Safe, ctx.Read<IDungeonView>(), ctx.Read<ISurfaceView>(), ctx.Read<IBrainView>());
        for (int i = 0; i < shoves.Count; i++) Shove(t, shoves[i].Entity, shoves[i].Payload, in g);
    }

    static void Shove(BodyTable t, EntityId e, ShoveMessage shove, in MonsterGround g)
    {
        // Only monsters move by shoves. Players and npcs ignore them.
        if (!t.Has(e) || t.KindCol[(int)e.Index] != BodyKind.Monster) return;
        StepMonster(t, (int)e.Index, shove.Dx, shove.Dy, in g);
    }

    CommandResult ValidateUnstick(CommandReadContext ctx, UnstickCommand c) => Movable(ctx, c.Player);

    CommandResult Movable(CommandReadContext ctx, int player)
    {
        if (!_t.ByPlayer.TryGetValue(player, out var entity)) return CommandResult.Reject("body.not-joined");
        // A downed body cannot be moved by its own command.
        return ctx.View<IHealthView>().IsDown((int)entity.Index, ctx.Tick) ? CommandResult.Reject("combat.down") : CommandResult.Accept;
    }

    void ExecuteUnstick(CommandContext ctx, UnstickCommand c)
    {
        int i = (int)_t.ByPlayer[c.Player].Index;
        ZoneData zone = ctx.View<IZoneView>().Zone;
        zone.PointAround(zone.SpawnX, zone.SpawnY, i, out int x, out int y);
        Place(i, x, y);
    }

    CommandResult ValidateWarp(CommandReadContext ctx, WarpCommand c)
    {
        // The map's own bounds: a relayed move on a client's map must never carry its body off it.
        if (!InMap(c.X, c.Y)) return CommandResult.Reject("body.out-of-map");
        return Movable(ctx, c.Player);
    }

    void ExecuteWarp(CommandContext ctx, WarpCommand c)
    {
        ZoneCollision col = ctx.View<IZoneView>().Zone.Collision;
        int x = c.X, y = c.Y;
        col.Resolve(ref x, ref y);
        // Resolve runs before Confine, the same order as on join.
        col.Confine(ref x, ref y); // the client's own places are confined too (map-gaps.md)
        Place((int)_t.ByPlayer[c.Player].Index, x, y);
    }

    // design note 08: the dash's clock belongs to the map it ends on - no slide into the new frame
    void Place(int i, int x, int y)
    {
        _t.XCol[i] = x;
        _t.YCol[i] = y;
        _t.DodgeUntil[i] = 0;
        _t.IntentVx[i] = _t.IntentVy[i] = 0;
        // The warp sequence is bumped on every placement, including unstick. Intent and dash are
        // reset, so the body stands until its next move command.
        _t.WarpSeqCol[i]++;
    }
}
