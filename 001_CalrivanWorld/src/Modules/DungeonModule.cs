using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The dungeon: a brand to take, lanterns and hearths to light and vents
/// to turn. Every step checks the simulation's own table, never the
/// client's word that it happened.
///
/// It publishes <see cref="IDungeonView"/>.
/// </summary>
internal sealed partial class DungeonModule(DungeonData layout) : IModule
{
    /// <summary>Peers link against this. Any change here is a protocol change.</summary>
    public const string Id = "dungeon";

    /// <summary>
    /// The dungeon module declares bodies, combat and tuning as its dependencies.
    /// </summary>
    public ModuleManifest Manifest { get; } =
        new(Id, 1, ["bodies", "combat", "tuning"]);

    private readonly DungeonTable _t = new(layout);

    public void Build(IModuleBuilder b)
    {
        BuildTiers(b);
        b.Table(_t);
        b.View<IDungeonView, DungeonTable>(_t);

        b.Command<TakeBrandCommand>(
            "hg.dungeon.take-brand",
            ValidateTakeBrand, ExecuteTakeBrand,
            static (w, c) => w.WriteUInt32(c.Hearth),
            static (ref SimReader r) => new TakeBrandCommand(r.ReadUInt32()));
        b.Command<LightLanternCommand>(
            "hg.dungeon.light-lantern",
            ValidateLightLantern, ExecuteLightLantern,
            static (w, c) => w.WriteUInt32(c.Lantern),
            static (ref SimReader r) => new LightLanternCommand(r.ReadUInt32()));
        b.Command<TurnVentCommand>(
            "hg.dungeon.turn-vent",
            ValidateTurnVent, ExecuteTurnVent,
            static (w, c) => w.WriteUInt32(c.Vent),
            static (ref SimReader r) => new TurnVentCommand(r.ReadUInt32()));
        b.Command<LightHearthCommand>(
            "hg.dungeon.light-hearth",
            ValidateLightHearth, ExecuteLightHearth,
            static (w, c) => w.WriteUInt32(c.Hearth),
            static (ref SimReader r) => new LightHearthCommand(r.ReadUInt32()));

        // What the world now holds of one encounter slot.
        b.Command<SetEncounterSlotCommand>(
            "hg.dungeon.slot",
            ValidateSlot, ExecuteSlot,
            static (w, c) => { w.WriteUInt32(c.Slot); w.WriteByte((byte)c.State); },
            static (ref SimReader r) =>
                new SetEncounterSlotCommand(r.ReadUInt32(), (EncounterSlotState)r.ReadByte()));

        // Test-only commands, refused unless the tuning's test hooks are on.
        b.Command<TestDouseLanternCommand>(
            "hg.dungeon.test-douse",
            ValidateDouse, ExecuteDouse,
            static (w, c) => w.WriteUInt32(c.Lantern),
            static (ref SimReader r) => new TestDouseLanternCommand(r.ReadUInt32()));
        b.Command<TestBrandCommand>(
            "hg.dungeon.test-brand",
            ValidateTestBrand, ExecuteTestBrand,
            static (w, c) => w.WriteByte(c.Carry ? (byte)1 : (byte)0),
            static (ref SimReader r) => new TestBrandCommand(r.ReadByte() != 0));
        // Which brazier lights or goes out, or the way back.
        b.Command<TestBraziersCommand>(
            "hg.dungeon.test-braziers",
            ValidateTestBraziers, ExecuteTestBraziers,
            static (w, c) => { w.WriteByte((byte)c.Op); w.WriteInt32(c.Brazier); },
            static (ref SimReader r) =>
                new TestBraziersCommand((TestBraziersOp)r.ReadByte(), r.ReadInt32()));
        // Which barrel spills, or the way back to the zone's spawn.
        b.Command<TestBarrelsCommand>(
            "hg.dungeon.test-barrels",
            ValidateTestBarrels, ExecuteTestBarrels,
            static (w, c) => { w.WriteByte((byte)c.Op); w.WriteInt32(c.Barrel); },
            static (ref SimReader r) =>
                new TestBarrelsCommand((TestBarrelsOp)r.ReadByte(), r.ReadInt32()));

        // This runs after bodies/aftermath and monsters/deaths, so it sees this tick's positions
        // and deaths.
        b.System("floor", Phase.Deliver, Floor)
            .Reads<IBodyView>().Reads<IHealthView>().Reads<IInventoryView>()
            .Writes<DungeonTable>().After("bodies/aftermath").After("monsters/deaths");

        // Section 5 must keep the layout that DungeonTable.Write and Read share.
        b.SaveSection(5, Write, Read);
    }

    private CommandResult Actor(CommandReadContext ctx, Command c, out int index,
        bool wisps = false)
    {
        // The out index is set before any reject, so every return path assigns it.
        index = -1;
        if (!_t.Active) return CommandResult.Reject("dungeon.none");
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var entity))
            return CommandResult.Reject("body.not-joined");
        index = (int)entity.Index;
        // A down player is refused, unless the caller lets wisps through.
        var h = ctx.View<IHealthView>();
        // Being down refuses the player unless wisps is set and the player is a wisp.
        return h.IsDown(index, ctx.Tick) && !(wisps && h.IsWisp(index))
            ? CommandResult.Reject("combat.down")
            : CommandResult.Accept;
    }

    /// <summary>Whether the speaker stands within reach of this object's point.</summary>
    private CommandResult Reach(CommandReadContext ctx, int index,
        DungeonPointKind kind, uint id, out int point)
    {
        const long InteractionReach = 2000;
        point = _t.Layout.PointIndex(kind, id);
        if (point < 0) return CommandResult.Reject("dungeon.no-such-object");
        var b = ctx.View<IBodyView>();
        var d = _t.Layout.Points[point];
        long dx = b.X[index] - d.X;
        long dy = b.Y[index] - d.Y;
        // Squared distances avoid a square root, and the long math keeps them from overflowing.
        // Reach 2000 compares against 4,000,000, so dx 1200 and dy 1600 is exactly in reach and
        // accepted.
        return dx * dx + dy * dy <= InteractionReach * InteractionReach
            ? CommandResult.Accept
            : CommandResult.Reject("dungeon.out-of-reach");
    }

    private CommandResult ValidateTakeBrand(CommandReadContext ctx, TakeBrandCommand c)
    {
        var a = Actor(ctx, c, out var i);
        if (!a.Ok) return a;
        var r = Reach(ctx, i, DungeonPointKind.BrandHearth, c.Hearth, out _);
        if (!r.Ok) return r;
        return _t.CarriesBrand(ctx.View<IBodyView>().EntityAt(i))
            ? CommandResult.Reject("dungeon.has-brand")
            : CommandResult.Accept;
    }

    private CommandResult ValidateLightLantern(CommandReadContext ctx, LightLanternCommand c)
    {
        // A wisp may light lanterns even while down.
        var a = Actor(ctx, c, out var i, wisps: true);
        if (!a.Ok) return a;
        var r = Reach(ctx, i, DungeonPointKind.Lantern, c.Lantern, out var slot);
        if (!r.Ok) return r;
        // The checks run in this order so each refusal carries its own code. A lit lantern reports
        // already-lit even if its point is also held.
        if (_t.On[slot]) return CommandResult.Reject("dungeon.already-lit");
        if (_t.Rotted[slot]) return CommandResult.Reject("dungeon.rotted");
        if (_t.PointHeld(slot)) return CommandResult.Reject("dungeon.packs-left");

        // A wisp lights the lantern without a brand; anyone else needs one.
        var wisp = ctx.View<IHealthView>().IsWisp(i);
        var brand = _t.CarriesBrand(ctx.View<IBodyView>().EntityAt(i));
        return wisp || brand ? CommandResult.Accept : CommandResult.Reject("dungeon.no-brand");
    }

    private CommandResult ValidateTurnVent(CommandReadContext ctx, TurnVentCommand c)
    {
        var a = Actor(ctx, c, out var i);
        return a.Ok ? Reach(ctx, i, DungeonPointKind.Vent, c.Vent, out _) : a;
    }

    /// <summary>
    /// Light a rest hearth within reach. One already lit, or one whose
    /// point is still held, is refused.
    /// </summary>
    private CommandResult ValidateLightHearth(CommandReadContext ctx, LightHearthCommand c)
    {
        var a = Actor(ctx, c, out var i);
        if (!a.Ok) return a;
        var r = Reach(ctx, i, DungeonPointKind.RestHearth, c.Hearth, out var slot);
        if (!r.Ok) return r;
        if (_t.On[slot]) return CommandResult.Reject("dungeon.already-lit");
        return _t.PointHeld(slot)
            ? CommandResult.Reject("dungeon.packs-left")
            : CommandResult.Accept;
    }

    /// <summary>
    /// Put out a lit lantern. Test-only, and so refused when the test
    /// hooks are off.
    /// </summary>
    private CommandResult ValidateDouse(CommandReadContext ctx, TestDouseLanternCommand c)
    {
        // With hooks off, every test command is refused first, whatever the dungeon state.
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        // Dousing does not go through Actor, so there is no player, down or reach check.
        if (!_t.Active) return CommandResult.Reject("dungeon.none");
        var slot = _t.Layout.PointIndex(DungeonPointKind.Lantern, c.Lantern);
        if (slot < 0) return CommandResult.Reject("dungeon.no-such-object");
        return _t.On[slot] ? CommandResult.Accept : CommandResult.Reject("dungeon.not-lit");
    }

    private void ExecuteTakeBrand(CommandContext ctx, TakeBrandCommand c)
    {
        // The result of TryGetPlayer is ignored because validation already found this player.
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var entity);
        _t.AddBrand(entity);
    }

    /// <summary>
    /// The point index is not checked here; ValidateLightLantern has already refused an unknown
    /// lantern.
    /// </summary>
    private void ExecuteLightLantern(CommandContext ctx, LightLanternCommand c) =>
        _t.On[_t.Layout.PointIndex(DungeonPointKind.Lantern, c.Lantern)] = true;

    private void ExecuteTurnVent(CommandContext ctx, TurnVentCommand c)
    {
        var slot = _t.Layout.PointIndex(DungeonPointKind.Vent, c.Vent);
        // Turning flips the vent, so two turns restore it.
        _t.On[slot] = !_t.On[slot];
    }

    private void ExecuteLightHearth(CommandContext ctx, LightHearthCommand c)
    {
        var slot = _t.Layout.PointIndex(DungeonPointKind.RestHearth, c.Hearth);
        _t.On[slot] = true;
        // Hearth holds only the last rest hearth lit; lighting another replaces it.
        _t.Hearth = slot;
    }

    private void ExecuteSlot(CommandContext ctx, SetEncounterSlotCommand c) =>
        _t.Slots[_t.Layout.SlotIndex(c.Slot)] = c.State;

    /// <summary>
    /// Give or take the brand. Test-only; asking for what already holds
    /// is refused.
    /// </summary>
    private CommandResult ValidateTestBrand(CommandReadContext ctx, TestBrandCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        var a = Actor(ctx, c, out var i);
        if (!a.Ok) return a;
        var carries = _t.CarriesBrand(ctx.View<IBodyView>().EntityAt(i));
        // A request for the state already held is refused with the code naming that state.
        return carries == c.Carry
            ? CommandResult.Reject(c.Carry ? "dungeon.has-brand" : "dungeon.no-brand")
            : CommandResult.Accept;
    }

    private void ExecuteTestBrand(CommandContext ctx, TestBrandCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var entity);
        // Validation has confirmed the player carries a brand before this removal.
        if (c.Carry) _t.AddBrand(entity);
        else _t.Brands.RemoveAt(_t.BrandAt(entity));
    }

    private void ExecuteDouse(CommandContext ctx, TestDouseLanternCommand c) =>
        _t.On[_t.Layout.PointIndex(DungeonPointKind.Lantern, c.Lantern)] = false;

    /// <summary>
    /// Which brazier lights or goes out, if any. Test-only. A Light needs a
    /// room beside the boss room, a Douse needs a lit brazier, and the way
    /// back is always taken.
    /// </summary>
    private CommandResult ValidateTestBraziers(CommandReadContext ctx, TestBraziersCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        var a = Actor(ctx, c, out _);
        if (!a.Ok) return a;
        var b = BossRoom();
        // Even Back is refused when the zone has no boss room.
        if (b < 0) return CommandResult.Reject("dungeon.no-such-object");

        switch (c.Op)
        {
            case TestBraziersOp.Back:
                return CommandResult.Accept;
            case TestBraziersOp.Light:
                // Only where the zone has a room beside its boss room.
                return RoomBeside(b) >= 0
                    ? CommandResult.Accept
                    : CommandResult.Reject("dungeon.no-such-object");
            case TestBraziersOp.Douse:
                // A brazier this zone has, and one that is lit.
                var d = BrazierPoint(b, c.Brazier);
                if (d < 0) return CommandResult.Reject("dungeon.no-such-object");
                return _t.On[d] ? CommandResult.Accept : CommandResult.Reject("dungeon.not-lit");
            default:
                return CommandResult.Reject("dungeon.no-such-object");
        }
    }

    /// <summary>
    /// Bring every player body of this zone to points around one spot,
    /// by a respawn message to each.
    /// </summary>
    private static void PlacePlayers(CommandContext ctx, ZoneData zone, int cx, int cy)
    {
        var bodies = ctx.View<IBodyView>();
        var kinds = bodies.Kind;
        var pits = 0;
        // The loop stops at whichever is shorter, the slot count or the kind array.
        for (var s = 0; s < bodies.SlotCount && s < kinds.Length; s++)
        {
            // Only player bodies move.
            if (kinds[s] != BodyKind.Player) continue;
            // Only players advance the counter, so the first player gets point 0 and the second
            // point 1, each at its own spot.
            zone.PointAround(cx, cy, pits++, out var px, out var py);
            ctx.Send(bodies.EntityAt(s),
                new RespawnedMessage(px, py));
        }
    }

    private CommandResult ValidateTestBarrels(CommandReadContext ctx, TestBarrelsCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        var a = Actor(ctx, c, out _);
        if (!a.Ok) return a;
        switch (c.Op)
        {
            case TestBarrelsOp.Back:
                return CommandResult.Accept;
            case TestBarrelsOp.Spill:
                // A barrel this zone has, and one not yet spilled.
                var i = BarrelPoint(c.Barrel);
                if (i < 0) return CommandResult.Reject("dungeon.no-such-object");
                // A spilled barrel is refused with the same code as an unknown one.
                return _t.On[i] ? CommandResult.Reject("dungeon.no-such-object") : CommandResult.Accept;
            default:
                return CommandResult.Reject("dungeon.no-such-object");
        }
    }

    private void ExecuteTestBarrels(CommandContext ctx, TestBarrelsCommand c)
    {
        var zone = ctx.View<IZoneView>().Zone;
        if (c.Op == TestBarrelsOp.Back)
        {
            PlacePlayers(ctx, zone, zone.SpawnX, zone.SpawnY);
            return;
        }
        // Spill: mark the barrel spilled and bring the players to it.
        var i = BarrelPoint(c.Barrel);
        var p = _t.Layout.Points[i];
        _t.On[i] = true;
        // The spill tick is recorded beside the flag.
        _t.Spilled[i] = ctx.Tick;
        PlacePlayers(ctx, zone, p.X, p.Y);
    }

    /// <summary>
    /// Send one experience award to every player.
    /// </summary>
    private static void PayAll(SystemContext ctx, in XpEarnedMessage xp)
    {
        var b = ctx.Read<IBodyView>();
        foreach (var player in b.PlayerIndices)
            ctx.Send(b.EntityAt(player), xp);
    }

    /// <summary>Whether a bag holds one definition at all.</summary>
    private static bool Holds(IInventoryView bag, EntityId e, uint def)
    {
        // All 24 bag slots are scanned; a single match is enough.
        for (var slot = 0; slot < 24; slot++)
            if (bag.At(e, slot).Def == def) return true;
        return false;
    }

    // ---- The floor and the portal ----------------------------------

    private static void Portals(SystemContext ctx, DungeonTable t)
    {
        // A new wipe discards every pass.
        var wipe = ctx.Read<IHealthView>().LastWipeTick;
        // Only a wipe newer than the last one seen clears passes. Storing it means one wipe clears
        // them once, not on every tick.
        if (wipe > t.PortalWipeSeen)
        {
            t.PortalWipeSeen = wipe;
            t.Passed.Clear();
        }

        // A pass stands only while its own fight is live.
        for (var i = t.Passed.Count - 1; i >= 0; i--)
            if (!t.FightLive(t.Passed[i].room))
                t.Passed.RemoveAt(i);

        var b = ctx.Read<IBodyView>();
        var h = ctx.Read<IHealthView>();

        for (var r = 0; r < t.Layout.Rooms.Length; r++)
        {
            var empty = t.EmptyAt(r);
            var has = false;
            // A room whose fight is not live keeps no empty mark, so a later fight starts with a
            // fresh clock.
            if (!t.FightLive(r))
            {
                if (empty >= 0) t.Empty.RemoveAt(empty);
                continue;
            }
            // Only players standing in this room and not down earn its pass.
            foreach (var player in b.PlayerIndices)
            {
                // Down players neither earn a pass nor keep the room from counting as empty.
                if (t.Layout.RoomOf(b.X[player], b.Y[player]) != r || h.IsDown(player, ctx.Tick))
                    continue;
                has = true;
                var e = b.EntityAt(player);
                if (!t.HasPassed(r, e)) t.AddPassed(r, e);
            }
            // Any standing player in the room ends its empty spell, so the 150-tick count restarts
            // from zero the next time the room empties.
            if (has) { if (empty >= 0) t.Empty.RemoveAt(empty); continue; }
            // The first tick the room is found empty only starts the clock; passes are never
            // dropped on that same tick.
            if (empty < 0) { t.AddEmpty(r, ctx.Tick); continue; }
            // Once a live room has had no standing player for 150 ticks, its passes are forgotten.
            // For example, a room left empty at tick 1000 forgets them at tick 1150. The unchecked
            // subtraction wraps rather than throwing if the tick counter has wrapped past the
            // stored tick.
            if (unchecked(ctx.Tick - t.Empty[empty].tick) >= 150)
                t.ForgetPasses(r);
        }
    }

    internal static void CheckDefs(DefDb defs)
    {
        HgContent.CheckType<DungeonTierDef>(defs, Id, "dungeon tier",
            d => d.Hash);

        // Sorted collections make the order of checks fixed, so the same content always fails with
        // the same message.
        var tierKeys = new SortedSet<ulong>();
        var hasNormal = new SortedSet<uint>();
        var owner = new SortedDictionary<uint, string>();
        // Quests come from another module's section; only their ids are compared.
        var quests = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var q in defs.All<QuestDef>("quests")) quests.Add(q.Id);

        foreach (var t in defs.All<DungeonTierDef>(Id))
        {
            // The hash is widened to ulong before the shift, so all 32 bits survive above the
            // tier's low 8 bits. For example, hash 0x12 with tier 3 gives the key 0x1203.
            if (!tierKeys.Add((ulong)t.DungeonHash << 8 | t.Tier))
                throw new SimFormatException(
                    $"content: dungeon '{t.Dungeon}' has two defs for tier {t.Tier}");

            // Every quest a tier requires must exist, or the tier could never open.
            foreach (var q in t.Requires)
                if (!quests.Contains(q))
                    throw new SimFormatException(
                        $"content: dungeon tier '{t.Id}' requires unknown quest '{q}'");
            // Tier 0 is the Normal tier that every dungeon with any tier must have.
            if (t.Tier == 0) hasNormal.Add(t.DungeonHash);
            // When several tiers share a hash, the last name read is the one reported.
            owner[t.DungeonHash] = t.Dungeon;
        }

        foreach (var (hash, dungeon) in owner)
            if (!hasNormal.Contains(hash))
                throw new SimFormatException(
                    $"content: dungeon '{dungeon}' has tiers but no Normal tier");
    }

    private static void BuildTiers(IModuleBuilder b) =>
        b.DefType("dungeon_tier", DungeonTierDef.Parse);

    private void Write(SimWriter w) => _t.Write(w);
    private void Read(ref SimReader r, int version) => _t.Read(ref r, version);
}
