/*
 * Runs the rune layer of the simulation: players spend and earn focus, cast runes from their worn
 * weapons' sockets, move runes between bag and sockets for a coin fee, and receive mends and
 * talent heals paid out in installments. Build must run first, because it fills the rune book and
 * the item index and registers the shared RuneTable (_t) as a table, two views and a save section.
 * Commands check their rules in a Validate method and apply them in an Execute method, which often
 * issues commands to other modules. Each tick the systems import saved rune sections, pay out
 * mends and heals, grant, cap and drain focus, and finally publish the event journal that the
 * commands and systems filled during the tick.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Runes: socketing them into worn weapons, casting them for focus, and the talent heals that focus pays for.</summary>
internal sealed class RunesModule : IModule
{
    /// <summary>
    /// Serves both as the module id and as the namespace under which Build gathers the rune
    /// definitions.
    /// </summary>
    public const string Id = "runes";

    public ModuleManifest Manifest { get; } = new(Id, 1,
        new[] { "bodies", "combat", "inventory", "loadout", "stats", "tuning", "wallet" });

    /// <summary>The Ember Mend starter rune's hash.</summary>
    private static readonly uint EmberMend = ContentId.Hash("base:rune_ember_mend");

    /// <summary>
    /// Holds the per-entity rows (focus, the three socket ready ticks, LastFight and the mend
    /// fields), the running talent heals and the event journal, all changed by the commands and
    /// systems below.
    /// </summary>
    readonly RuneTable _t = new RuneTable();
    /// <summary>
    /// Replaced in Build by a book of this module's rune defs; every lookup of a rune by hash goes
    /// through it.
    /// </summary>
    RuneBook _book = RuneBook.Empty;
    /// <summary>
    /// Resolved after Build, so it may stay unset; Passive checks for null and then counts every
    /// passive effect as 0.
    /// </summary>
    ViewHandle<ITalentView> _talents;

    /// <summary>Item definitions by hash, for the socket checks.</summary>
    readonly Dictionary<uint, ItemDef> _items = new Dictionary<uint, ItemDef>();

    /// <inheritdoc />
    public void Build(IModuleBuilder b)
    {
        // The parser for "rune" defs is registered before the next line gathers all rune defs
        // under this module's Id.
        b.DefType<RuneDef>("rune", RuneDef.Parse);
        _book = new RuneBook(b.Defs.All<RuneDef>(Id));
        // Indexes the loadout items by hash so that SocketReady can read RuneSlots and Family; a
        // repeated hash keeps the last item seen.
        foreach (var item in b.Defs.All<ItemDef>("loadout")) _items[item.Hash] = item;
        b.Table(_t);
        // The same table instance backs both views, so readers of either view see the rows that
        // this module writes.
        b.View<IRuneView, RuneTable>(_t);
        b.View<IFocusSection, RuneTable>(_t);
        _talents = b.ViewLater<ITalentView>();
        // The writer and reader lambdas must use the same field order: socket byte, ViewMs, Aim,
        // then AimMm.
        b.Command<RuneCastCommand>("hg.rune-cast", ValidateCast, ExecuteCast,
            (w, c) => { w.WriteByte(c.Socket); w.WriteInt64(c.ViewMs); c.Aim.Write(w); w.WriteInt32(c.AimMm); },
            (ref SimReader r) => new RuneCastCommand(r.ReadByte())
            { ViewMs = r.ReadInt64(), Aim = CastAim.Read(ref r), AimMm = r.ReadInt32() });
        BuildCharge(b);
        // The wire order is entity, caster, rune, cost, rank, aim; Rank and Aim travel after the
        // constructor's four values.
        b.FollowUpCommand<TalentFocusCommand>("hg.talent-focus", ValidateTalentFocus, ExecuteTalentFocus,
            (w, c) => { w.WriteEntity(c.Entity); w.WriteInt32(c.Caster); w.WriteUInt32(c.Rune); w.WriteInt32(c.Cost); w.WriteByte(c.Rank); c.Aim.Write(w); },
            (ref SimReader r) => new TalentFocusCommand(r.ReadEntity(), r.ReadInt32(), r.ReadUInt32(), r.ReadInt32()) { Rank = r.ReadByte(), Aim = CastAim.Read(ref r) });
        // Socketing and unsocketing share the same three-byte layout: weapon slot, socket, bag
        // slot.
        b.Command<RuneSocketCommand>("hg.rune-socket", ValidateSocket, ExecuteSocket,
            (w, c) => { w.WriteByte(c.Weapon); w.WriteByte(c.Socket); w.WriteByte(c.BagSlot); },
            (ref SimReader r) => new RuneSocketCommand(r.ReadByte(), r.ReadByte(), r.ReadByte()));
        b.Command<RuneUnsocketCommand>("hg.rune-unsocket", ValidateUnsocket, ExecuteUnsocket,
            (w, c) => { w.WriteByte(c.Weapon); w.WriteByte(c.Socket); w.WriteByte(c.BagSlot); },
            (ref SimReader r) => new RuneUnsocketCommand(r.ReadByte(), r.ReadByte(), r.ReadByte()));
        b.Command<StarterRuneCommand>("hg.rune-starter", ValidateStarter, ExecuteStarter,
            (w, c) => w.WriteEntity(c.Entity),
            (ref SimReader r) => new StarterRuneCommand(r.ReadEntity()));
        // Both test commands are refused unless the tuning flag TestHooks is set (see TestPlayer).
        b.Command<TestFocusCommand>("hg.test-focus", ValidateTestFocus, ExecuteTestFocus,
            (w, c) => w.WriteInt32(c.Focus), (ref SimReader r) => new TestFocusCommand(r.ReadInt32()));
        b.Command<TestSocketCommand>("hg.test-socket", ValidateTestSocket, ExecuteTestSocket,
            (w, c) => { w.WriteByte(c.Weapon); w.WriteByte(c.Socket); w.WriteUInt32(c.Rune); },
            (ref SimReader r) => new TestSocketCommand(r.ReadByte(), r.ReadByte(), r.ReadUInt32()));
        // Ordered after the stats update, because Import clamps imported focus to the FocusCap
        // taken from the stat view.
        b.System("import", Phase.Changes, Import).Reads<IStatView>().Writes<RuneTable>().After("stats/update");
        b.System("mend", Phase.Send, Mend).Reads<IHealthView>().Reads<IBodyView>().Writes<RuneTable>();
        // Runs after the bodies aftermath and stats gear systems, whose results Gains reads
        // through the body and stat views.
        b.System("gains", Phase.Events, Gains)
            .Reads<IBodyView>().Reads<ITalentView>().Reads<IStatView>().Reads<IHealthView>().Writes<RuneTable>()
            .After("bodies/aftermath").After("stats/gear");
        // Runs in the last phase, so events journaled by commands and earlier systems in this tick
        // are all published together.
        b.System("publish", Phase.Present, Publish).Writes<RuneTable>();

        // The whole rune table is saved and loaded as section 4 through the table's own Write and
        // Read.
        b.SaveSection(4, _t.Write, _t.Read);
    }

    /// <summary>The rune in a socket of whatever weapon is worn, by definition; empty handed counts nothing — the caster hand's weapon decides the family.</summary>
    RuneDef InHand(ILoadoutView loadouts, EntityId e, in ActionState a, int socket)
        => socket < 0 || socket >= 3 ? null : _book.Of(loadouts.WornAt(e, RuneRules.WeaponSlot(a.Weapon)).Rune(socket));

    /// <summary>
    /// All cast rules come from PlayerActions.RuneRefusal; this method only gathers the action
    /// state, the dodge flag, the rune state and the rune in hand.
    /// </summary>
    CommandResult ValidateCast(CommandReadContext ctx, RuneCastCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        var health = ctx.View<IHealthView>(); var i = (int)e.Index;
        // A slot past the end of the health arrays, or one with zero max HP, has no health to act
        // with.
        if (i >= health.MaxHp.Length || health.MaxHp[i] == 0) return CommandResult.Reject("combat.no-health");
        var a = health.Actions(i, ctx.Tick);
        // The bounds check keeps slots past the end of the dodge array from counting as dodging.
        var dodging = i < bodies.DodgeUntilTick.Length && bodies.DodgeUntilTick[i] > ctx.Tick;
        var s = _t.StateOf(e);
        // InHand returns null for a socket outside 0–2, and RuneRefusal then decides what to
        // return; a null refusal means the cast is accepted.
        var refusal = PlayerActions.RuneRefusal(in a, in s, ctx.Tick, c.Socket, InHand(ctx.View<ILoadoutView>(), e, in a, c.Socket), dodging);
        return refusal == null ? CommandResult.Accept : CommandResult.Reject(refusal);
    }

    /// <summary>
    /// Repeats the lookups that ValidateCast made without checking them again, then applies the
    /// cast to the row and issues the start and work commands.
    /// </summary>
    void ExecuteCast(CommandContext ctx, RuneCastCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out var e);
        var health = ctx.View<IHealthView>(); var i = (int)e.Index;
        var a = health.Actions(i, ctx.Tick);
        var def = InHand(ctx.View<ILoadoutView>(), e, in a, c.Socket);
        var idx = _t.Ensure(e);
        var s = _t.StateOf(e);
        // StartRune works on local copies; only the rune state's focus and ready ticks are copied
        // back into the table on the next line.
        PlayerActions.StartRune(ref a, ref s, ctx.Tick, c.Socket, def);
        _t.SetFocus(idx, s.Focus); _t.Row(idx).Ready0 = s.ReadyAt0; _t.Row(idx).Ready1 = s.ReadyAt1; _t.Row(idx).Ready2 = s.ReadyAt2;
        _t.Row(idx).LastFight = ctx.Tick;          // casting is fighting: the standstill clock starts now
        if (def.Effect == RuneEffect.Mend)
        {
            // The Coal Mend passive sweetens only the starter rune's mend.
            var left = (int)TalentPassives.More(IntMath.Max(1, health.MaxHp[i] * def.HealPercent / 100),
                def.Id == "base:rune_ember_mend" ? Passive(e, TalentEffect.CoalMend) : 0);
            // Steps are HealTicks split into 25-tick installments, at least one; for example,
            // HealTicks 100 gives 4 installments.
            _t.Row(idx).MendLeft = left; _t.Row(idx).MendSteps = IntMath.Max(1, def.HealTicks / 25);
            // A nonzero MendRune marks the mend as running; the Mend system pays its first
            // installment 25 ticks from now.
            _t.Row(idx).MendNext = ctx.Tick + 25; _t.Row(idx).MendRune = def.Hash;
        }
        // The event records where the caster stood and faced at this tick's state time; Publish
        // sends it out in the present phase.
        _t.Journal.Add(new RuneEvent(c.Player, e, RuneEventKind.Cast, def.Hash, bodies.X[i], bodies.Y[i],
            bodies.Facing[i], Rewind.StateMs(ctx.Tick)) { Socket = c.Socket, Aim = c.Aim, AimMm = c.AimMm });
        ctx.Issue(new RuneStartCommand(e, c.Player, def.Hash, c.ViewMs) { Aim = c.Aim, AimMm = c.AimMm });
        // Sets the caster's work to Rune until CastTicks after this tick.
        ctx.Issue(new SetWorkCommand(e, WorkKind.Rune, ctx.Tick + def.CastTicks));
    }

    // -------------------------------------------------------- Source charges

    void BuildCharge(IModuleBuilder b)
        => b.FollowUpCommand<ChargeFocusCommand>("hg.charge-focus", ValidateChargeFocus, ExecuteChargeFocus,
            (w, c) => { w.WriteEntity(c.Entity); w.WriteInt32(c.Cost); },
            (ref SimReader r) => new ChargeFocusCommand(r.ReadEntity(), r.ReadInt32()));

    /// <summary>Refused while the entity lacks the focus to pay the cost.</summary>
    CommandResult ValidateChargeFocus(CommandReadContext ctx, ChargeFocusCommand c)
        => _t.StateOf(c.Entity).Focus >= c.Cost ? CommandResult.Accept : CommandResult.Reject("rune.no-focus");

    /// <summary>
    /// Focus was checked against the cost at validation; paying it also restarts the standstill
    /// clock that delays the drain in Gains.
    /// </summary>
    void ExecuteChargeFocus(CommandContext ctx, ChargeFocusCommand c)
    {
        var idx = _t.Ensure(c.Entity);
        _t.SetFocus(idx, _t.Row(idx).Focus - c.Cost);
        _t.Row(idx).LastFight = ctx.Tick;
    }

    /// <summary>Refused while the caster lacks the focus to pay the cost.</summary>
    CommandResult ValidateTalentFocus(CommandReadContext ctx, TalentFocusCommand c)
        => _t.StateOf(c.Entity).Focus >= c.Cost ? CommandResult.Accept : CommandResult.Reject("rune.no-focus");

    void ExecuteTalentFocus(CommandContext ctx, TalentFocusCommand c)
    {
        // The entity's index addresses the body arrays directly when the event's position is read.
        var bodies = ctx.View<IBodyView>(); var idx = _t.Ensure(c.Entity); var i = (int)c.Entity.Index;
        _t.SetFocus(idx, _t.Row(idx).Focus - c.Cost);
        _t.Row(idx).LastFight = ctx.Tick;     // work: the window opens after the standstill
        // 255 lies outside the socket range 0–2 that casts use, so this event carries no real
        // socket.
        _t.Journal.Add(new RuneEvent(c.Caster, c.Entity, RuneEventKind.Cast, c.Rune, bodies.X[i], bodies.Y[i],
            bodies.Facing[i], Rewind.StateMs(ctx.Tick)) { Socket = 255, Aim = c.Aim });
        // Heals shape themselves by rank here; every other kind pays its scaling where it lands.
        var def = _book.Of(c.Rune);
        // An unknown rune hash or a rune that does not heal still costs the focus, but no heal
        // starts.
        if (def != null && def.Heals) StartHeal(ctx, c.Entity, def, c.Rank);
    }

    // -------------------------------------------------------- Socketing

    /// <summary>The common refusals: the weapon's worn, free, and it carries a socket the item has.</summary>
    string SocketReady(CommandReadContext ctx, int player, byte weapon, byte socket,
        out EntityId e, out ItemStack worn, out ItemDef def)
    {
        // The outs are set first so that every early return leaves them definitely assigned.
        e = default; worn = default; def = null;
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out e)) return "body.not-joined";
        var health = ctx.View<IHealthView>(); var i = (int)e.Index;
        if (i >= health.MaxHp.Length || health.MaxHp[i] == 0) return "combat.no-health";
        if (health.IsDown(i, ctx.Tick)) return "combat.down";
        var a = health.Actions(i, ctx.Tick);
        // Any attack or bow cooldown still running, a draw, or a guard still up makes the gear
        // busy.
        if (a.AttackReadyAt > ctx.Tick || a.Drawing || a.GuardUntil > ctx.Tick || a.BowReadyAt > ctx.Tick) return "gear.busy";
        // Sockets are worked outside a fight: the halo after the last blow refuses.
        if (_t.Has(i, e.Generation) && ctx.Tick < _t.Row(i).LastFight + 500) return "rune.in-fight";
        if (weapon != (byte)ItemSlot.MainHand && weapon != (byte)ItemSlot.OffHand) return "gear.wrong-slot";
        worn = ctx.View<ILoadoutView>().WornAt(e, (ItemSlot)weapon);
        if (worn.IsEmpty || !_items.TryGetValue(worn.Def, out def)) return "inventory.empty-slot";
        // The socket must exist on the item (below RuneSlots) and within the fixed three sockets.
        return socket >= def.RuneSlots || socket >= 3 ? "rune.socket" : null;
    }

    /// <summary>
    /// The checks run in order: shared readiness, empty socket, bag slot, rune and family, then dry
    /// runs of the fee and the bag take that ExecuteSocket will issue.
    /// </summary>
    CommandResult ValidateSocket(CommandReadContext ctx, RuneSocketCommand c)
    {
        var refusal = SocketReady(ctx, c.Player, c.Weapon, c.Socket, out var e, out var worn, out var def);
        if (refusal != null) return CommandResult.Reject(refusal);
        // A rune hash of 0 marks an empty socket, so an occupied socket is refused.
        if (worn.Rune(c.Socket) != 0) return CommandResult.Reject("rune.socket");
        // Only bag slots 0–23 are accepted.
        if (c.BagSlot >= 24) return CommandResult.Reject("inventory.foreign-slot");
        var stack = ctx.View<IInventoryView>().At(e, c.BagSlot);
        if (stack.IsEmpty) return CommandResult.Reject("inventory.empty-slot");
        var gift = _book.Of(stack.Def);
        if (gift == null) return CommandResult.Reject("rune.none");
        // The rune must fit the family of the weapon item it goes into.
        if (!gift.Fits(def.Family)) return CommandResult.Reject("rune.family");
        // ctx.Check runs the coin module's own validation for the 10-coin fee without applying it.
        var take = ctx.Check(new CoinsTakeCommand(e, 10, CoinReason.RuneSocket, gift.Hash));
        if (!take.Ok) return take;
        return ctx.Check(new TakeBagItemCommand(e, c.BagSlot, stack.Def, stack.ItemId, 1, ItemSource.Rune));
    }

    /// <summary>
    /// Issues the fee, the removal from the bag, and finally the socket write, which stores the bag
    /// item's def hash.
    /// </summary>
    static void ExecuteSocket(CommandContext ctx, RuneSocketCommand c)
    {
        var bodies = ctx.View<IBodyView>(); bodies.TryGetPlayer(c.Player, out var e);
        var stack = ctx.View<IInventoryView>().At(e, c.BagSlot);
        ctx.Issue(new CoinsTakeCommand(e, 10, CoinReason.RuneSocket, stack.Def));
        ctx.Issue(new TakeBagItemCommand(e, c.BagSlot, stack.Def, stack.ItemId, 1, ItemSource.Rune));
        ctx.Issue(new SetSocketCommand(e, (ItemSlot)c.Weapon, c.Socket, stack.Def));
    }

    /// <summary>
    /// Mirrors ValidateSocket: the socket must hold a rune, the chosen bag slot must be empty, and
    /// the fee and the grant must both pass their own checks.
    /// </summary>
    CommandResult ValidateUnsocket(CommandReadContext ctx, RuneUnsocketCommand c)
    {
        var refusal = SocketReady(ctx, c.Player, c.Weapon, c.Socket, out var e, out var worn, out _);
        if (refusal != null) return CommandResult.Reject(refusal);
        var rune = worn.Rune(c.Socket);
        if (rune == 0) return CommandResult.Reject("rune.socket");
        if (c.BagSlot >= 24) return CommandResult.Reject("inventory.foreign-slot");
        if (!ctx.View<IInventoryView>().At(e, c.BagSlot).IsEmpty) return CommandResult.Reject("inventory.slot-taken");
        var fee = ctx.Check(new CoinsTakeCommand(e, 10, CoinReason.RuneSocket, rune));
        if (!fee.Ok) return fee;
        return ctx.Check(new GrantItemCommand(e, rune, 1, ItemSource.Rune, 0));
    }

    /// <summary>
    /// Reads the rune into a local before the socket is cleared, so the grant gives back the same
    /// hash that the socket held.
    /// </summary>
    static void ExecuteUnsocket(CommandContext ctx, RuneUnsocketCommand c)
    {
        var bodies = ctx.View<IBodyView>(); bodies.TryGetPlayer(c.Player, out var e);
        var rune = ctx.View<ILoadoutView>().WornAt(e, (ItemSlot)c.Weapon).Rune(c.Socket);
        ctx.Issue(new CoinsTakeCommand(e, 10, CoinReason.RuneSocket, rune));
        ctx.Issue(new SetSocketCommand(e, (ItemSlot)c.Weapon, c.Socket, 0));
        ctx.Issue(new GrantItemCommand(e, rune, 1, ItemSource.Rune, 0));
    }

    /// <summary>
    /// The starter rune goes only into socket 0 of the main-hand weapon, and only if that socket is
    /// empty and Ember Mend is defined.
    /// </summary>
    CommandResult ValidateStarter(CommandReadContext ctx, StarterRuneCommand c)
    {
        if (_book.Of(EmberMend) == null) return CommandResult.Reject("rune.none");
        // In preview the entity is not required to be alive yet.
        if (!ctx.IsPreview && !ctx.IsAlive(c.Entity)) return CommandResult.Reject("body.no-entity");
        var weapon = ctx.View<ILoadoutView>().WornAt(c.Entity, ItemSlot.MainHand);
        // The main-hand stack must report IsUnique; any other stack is refused as an empty slot.
        if (!weapon.IsUnique) return CommandResult.Reject("inventory.empty-slot");
        if (weapon.Rune(0) != 0) return CommandResult.Reject("rune.socket");
        return ctx.Check(new SetSocketCommand(c.Entity, ItemSlot.MainHand, 0, EmberMend));
    }

    static void ExecuteStarter(CommandContext ctx, StarterRuneCommand c)
        => ctx.Issue(new SetSocketCommand(c.Entity, ItemSlot.MainHand, 0, EmberMend));

    // -------------------------------------------------------- Test hooks

    static CommandResult TestPlayer(CommandReadContext ctx, int player, out EntityId e)
    {
        // The rejection code reused here comes from the monsters namespace.
        e = default;
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        return ctx.View<IBodyView>().TryGetPlayer(player, out e) ? CommandResult.Accept : CommandResult.Reject("body.not-joined");
    }
    static CommandResult ValidateTestFocus(CommandReadContext ctx, TestFocusCommand c) => TestPlayer(ctx, c.Player, out _);

    void ExecuteTestFocus(CommandContext ctx, TestFocusCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        var idx = _t.Ensure(e);
        var cap = ctx.View<IStatView>().At((int)e.Index, e.Generation).FocusCap;
        // Clamps the requested focus to the range 0 to the cap; with a cap of 100, a request of
        // 150 sets 100 and a request of −5 sets 0.
        _t.SetFocus(idx, c.Focus < 0 ? 0 : c.Focus > cap ? cap : c.Focus);
    }

    CommandResult ValidateTestSocket(CommandReadContext ctx, TestSocketCommand c)
    {
        var refusal = TestPlayer(ctx, c.Player, out var e);
        if (!refusal.Ok) return refusal;
        // Rune 0 is allowed and clears the socket; any other hash must be a known rune.
        if (c.Rune != 0 && _book.Of(c.Rune) == null) return CommandResult.Reject("rune.none");
        // Unlike SocketReady, this checks neither the item's RuneSlots nor the fight halo.
        if ((c.Weapon != (byte)ItemSlot.MainHand && c.Weapon != (byte)ItemSlot.OffHand) || c.Socket >= 3) return CommandResult.Reject("rune.socket");
        return ctx.Check(new SetSocketCommand(e, (ItemSlot)c.Weapon, c.Socket, c.Rune));
    }

    static void ExecuteTestSocket(CommandContext ctx, TestSocketCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        ctx.Issue(new SetSocketCommand(e, (ItemSlot)c.Weapon, c.Socket, c.Rune));
    }

    // -------------------------------------------------------- Systems

    static void Import(SystemContext ctx)
    {
        var t = ctx.Write<RuneTable>(); var stats = ctx.Read<IStatView>();
        var messages = ctx.Messages<CharacterSectionMessage>();
        for (int k = 0; k < messages.Count; k++)
        {
            var m = messages[k];
            // Only section 12 payloads for living entities are imported; other sections belong to
            // other readers.
            if (m.Payload.Section != 12 || !ctx.Entities.IsAlive(m.Entity)) continue;
            var cap = stats.At((int)m.Entity.Index, m.Entity.Generation).FocusCap;
            // The table decodes the payload by its version and clamps the imported focus to the
            // current cap.
            t.Import(t.Ensure(m.Entity), m.Payload.Version, m.Payload.Bytes, ctx.Tick, cap);
        }
        // Once the imports are done, rows whose entities have died are dropped.
        t.Rows.PruneDead(ctx.Entities);
    }

    static void Mend(SystemContext ctx)
    {
        var t = ctx.Write<RuneTable>(); var health = ctx.Read<IHealthView>(); var bodies = ctx.Read<IBodyView>(); var tick = ctx.Tick;
        foreach (var e in t.Rows)
        {
            int i = (int)e.Index;
            // Rows with no running mend, or whose next installment is not yet due, are skipped.
            if (t.Row(i).MendRune == 0 || tick < t.Row(i).MendNext) continue;
            // A downed player loses the rest of the mend with no MendDone event.
            if (health.IsDown(i, tick)) { t.StopMend(i); continue; }
            // Each installment is the rest divided by the steps left, so the last one pays the
            // remainder: 30 over 4 steps pays 7, 7, 8, 8.
            int step = t.Row(i).MendLeft / IntMath.Max(1, t.Row(i).MendSteps);
            t.Row(i).MendLeft -= step; t.Row(i).MendSteps--;
            t.Row(i).MendNext = tick + 25;
            // Small rests can pay nothing early; 2 over 4 steps pays 0, 0, 1, 1, yet every step
            // still counts down.
            if (step > 0) ctx.Send(e, new RuneHealMessage(step));
            if (t.Row(i).MendSteps > 0) continue;
            // A mend that runs all its steps ends with a MendDone event; a broken mend ends in
            // Gains with MendBroken instead.
            t.Journal.Add(new RuneEvent(bodies.PlayerAt(i), e, RuneEventKind.MendDone, t.Row(i).MendRune, bodies.X[i], bodies.Y[i], bodies.Facing[i], Rewind.StateMs(tick)));
            t.StopMend(i);
        }
        // Talent heals are paid out in the same system, after the rune mends.
        TalentHeals(ctx, t, health, bodies);
    }

    void Gains(SystemContext ctx)
    {
        var t = ctx.Write<RuneTable>(); var bodies = ctx.Read<IBodyView>(); var stats = ctx.Read<IStatView>(); var tick = ctx.Tick;
        var guarded = ctx.Messages<GuardedBlowMessage>();
        // Every guarded blow restarts the fight clock, but only a perfect guard gives focus: 25
        // plus the Banked Coals passive.
        for (int k = 0; k < guarded.Count; k++) Gain(t, bodies, stats, guarded[k].Payload.Player, guarded[k].Payload.Perfect ? 25 + Passive(guarded[k].Payload.Player, TalentEffect.BankedCoals) : 0, tick);
        var codes = AttackCodes.For(ctx.Defs);
        var hurt = ctx.Messages<HurtMessage>();
        // HitGain gives 3 for a player arrow, 0 for a cast attack and 5 for any other attack; a
        // paid hit gives 0 but still restarts the clock.
        for (int k = 0; k < hurt.Count; k++) Gain(t, bodies, stats, hurt[k].Payload.Attacker, hurt[k].Payload.Paid ? 0 : HitGain(codes, hurt[k].Payload.Attack), tick);
        var died = ctx.Messages<DiedMessage>();
        // Only monster deaths reward the killer.
        for (int k = 0; k < died.Count; k++)
            if (died[k].Payload.Kind == BodyKind.Monster) Gain(t, bodies, stats, died[k].Payload.Killer, died[k].Payload.Paid ? 0 : HitGain(codes, died[k].Payload.Attack), tick);
        var gains = ctx.Messages<FocusGainMessage>();
        // Direct focus grants from other modules pass through the same cap and clock as every
        // other gain.
        for (int k = 0; k < gains.Count; k++) Gain(t, bodies, stats, gains[k].Payload.Player, gains[k].Payload.Amount, tick);
        var landed = ctx.Messages<MonsterLandedMessage>();
        for (int k = 0; k < landed.Count; k++)
        {
            var player = landed[k].Payload.Player; int i = (int)player.Index;
            // Messages for a stale or non-player entity in the slot are ignored.
            if (player.Generation == 0 || i >= bodies.SlotCount || bodies.EntityAt(i) != player || bodies.Kind[i] != BodyKind.Player) continue;
            t.Ensure(player); t.Row(i).LastFight = tick;   // a landed blow is the fight restarting inside the halo
            // A landed blow breaks a running mend and journals MendBroken.
            if (t.Row(i).MendRune == 0) continue;
            t.Journal.Add(new RuneEvent(bodies.PlayerAt(i), player, RuneEventKind.MendBroken, t.Row(i).MendRune, bodies.X[i], bodies.Y[i], bodies.Facing[i], Rewind.StateMs(tick)));
            t.StopMend(i);
        }
        // Focus is held to the cap; once the halo after the last fight has passed, it drains one point every 50 ticks.
        foreach (var e in t.Rows)
        {
            int i = (int)e.Index;
            // Rows at zero focus are skipped, so the drain never goes below zero.
            if (t.Row(i).Focus == 0) continue;
            int cap = stats.At(i, e.Generation).FocusCap;
            if (t.Row(i).Focus > cap) t.SetFocus(i, cap);
            // With LastFight 1000, idle is tick − 1500; nothing drains at tick 1500, then one
            // point drains at each of ticks 1550, 1600 and so on.
            long idle = tick - t.Row(i).LastFight - 500;
            if (idle > 0 && idle % 50 == 0) t.SetFocus(i, t.Row(i).Focus - 1);
        }
    }

    /// <summary>
    /// A player arrow is checked first, so it gives 3 even if the attack codes would class it as a
    /// cast.
    /// </summary>
    static int HitGain(AttackCodes codes, AttackId attack)
        => attack == AttackId.PlayerArrow ? 3 : codes.IsCast(attack) ? 0 : 5;

    static void Gain(RuneTable t, IBodyView bodies, IStatView stats, EntityId player, int amount, long tick)
    {
        int i = (int)player.Index;
        // Generation 0, an out-of-range slot, a different entity in the slot, or a non-player body
        // means no gain and no clock change.
        if (player.Generation == 0 || i >= bodies.SlotCount || bodies.EntityAt(i) != player || bodies.Kind[i] != BodyKind.Player) return;
        int idx = t.Ensure(player);
        t.Row(idx).LastFight = tick;               // a fight ending restarts the wait, kill blows and all
        // A gain of zero or less still restarts the fight clock.
        if (amount <= 0) return;
        int cap = stats.At(i, player.Generation).FocusCap;
        int next = t.Row(idx).Focus + amount;
        // A gain above the cap sets the focus to the cap, which also lowers focus that was already
        // above it.
        t.SetFocus(idx, next > cap ? cap : next);
    }

    static void Publish(SystemContext ctx)
    {
        // Stores the following tick number on the table.
        var t = ctx.Write<RuneTable>(); t.Tick = ctx.Tick + 1;
        // Every journaled event is published once and then the journal is cleared for the next
        // tick.
        for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        t.Journal.Clear();
    }

    /// <summary>A talent heal begins: a circle around the caster, or the most hurt soul in reach with its one-time share paid up front.</summary>
    void StartHeal(CommandContext ctx, EntityId caster, RuneDef def, int rank)
    {
        var bodies = ctx.View<IBodyView>(); var health = ctx.View<IHealthView>(); int ci = (int)caster.Index;
        // The same 25-tick installment split as rune mends, with at least one step.
        int steps = IntMath.Max(1, def.HealTicks / 25);
        // Rank counts as at least 1; the Warm Hands passive then raises the heal's per-mille
        // share.
        int perMille = (int)TalentPassives.More(def.HealPerMille(IntMath.Max(1, rank)), Passive(caster, TalentEffect.WarmHands));
        // The circle stays centered where the caster stood at the start, even if the caster moves
        // later.
        var h = new TalentHeal { Rune = def.Hash, Steps = steps, Next = ctx.Tick + 25,
            X = bodies.X[ci], Y = bodies.Y[ci], ReachMm = def.ReachMm, Tend = Passive(caster, TalentEffect.Tend) };
        // A circle heal splits its share across steps; 120 per mille over 4 steps gives 30 per
        // mille each time. Its PerMille is always at least 1, and that is what marks it as a
        // circle.
        if (def.Effect == RuneEffect.HealCircle) h.PerMille = IntMath.Max(1, perMille / steps);
        else
        {
            // Targeted heals leave PerMille at 0; their total is fixed now from the most hurt
            // target's max HP.
            int t = TalentTargets.MostHurt(bodies, health, ci, def.ReachMm, ctx.Tick);
            h.Target = bodies.EntityAt(t);
            // With max HP 300 and 150 per mille the target receives 45 in all, computed in long to
            // avoid overflow.
            h.Left = IntMath.Max(1, (int)((long)health.MaxHp[t] * perMille / 1000));
            SteadyHands(ctx, health, caster, ref h, ctx.Tick);       // the one-time share, paid up front
        }
        // Runs after Steady Hands has taken its share, and once per heal rather than once per
        // installment.
        HealedOthers(ctx, bodies, health, caster, in h);
        _t.AddHeal(in h);
    }

    /// <summary>Every running talent heal that is due pays its next installment; finished ones drop out.</summary>
    static void TalentHeals(SystemContext ctx, RuneTable t, IHealthView health, IBodyView bodies)
    {
        if (t.HealCount == 0) return;
        long tick = ctx.Tick;
        // Kept heals are packed in place to the front of the array in their original order; write
        // counts them.
        int write = 0;
        for (int k = 0; k < t.HealCount; k++)
        {
            var h = t.Heals[k];
            // A heal that is not yet due is kept unchanged.
            if (tick < h.Next) { t.Heals[write++] = h; continue; }
            bool done;
            // Circle heals never end early; they run until their steps are used up.
            if (h.PerMille > 0) { HealCircle(ctx, health, bodies, in h, tick); done = false; }
            else done = !HealOne(ctx, health, bodies, ref h, tick);
            // A targeted heal whose target is gone or down is dropped without paying.
            if (!done)
            {
                h.Steps--;
                h.Next = tick + 25;
                if (h.Steps > 0) t.Heals[write++] = h;
            }
        }
        // Entries past the new count are left as they were and no longer counted.
        t.HealCount = write;
    }

    /// <summary>One installment of a targeted heal; false when the target is gone or down.</summary>
    static bool HealOne(SystemContext ctx, IHealthView health, IBodyView bodies, ref TalentHeal h, long tick)
    {
        int i = (int)h.Target.Index;
        if (i >= bodies.SlotCount || bodies.EntityAt(i) != h.Target || health.IsDown(i, tick)) return false;
        // Steps still counts this installment, because TalentHeals decrements it only after this
        // call; the last installment pays all that is left.
        int step = h.Left / IntMath.Max(1, h.Steps);
        h.Left -= step;
        // Tend is checked on each installment against the target's health at that moment.
        if (step > 0) ctx.Send(h.Target, new RuneHealMessage(Tended(health, i, step, h.Tend)));
        return true;
    }

    /// <summary>One installment of a circle heal: every living player in reach gets a share of their own maximum health.</summary>
    static void HealCircle(SystemContext ctx, IHealthView health, IBodyView bodies, in TalentHeal h, long tick)
    {
        // Distances are compared squared in long, which avoids both a square root and overflow.
        long reach2 = (long)h.ReachMm * h.ReachMm;
        var kind = bodies.Kind;
        for (int i = 0; i < bodies.SlotCount; i++)
        {
            // The caster's own slot is not excluded, so a caster in the circle is healed too.
            if (kind[i] != BodyKind.Player || i >= health.MaxHp.Length || health.MaxHp[i] == 0 || health.IsDown(i, tick)) continue;
            long dx = bodies.X[i] - h.X, dy = bodies.Y[i] - h.Y;
            if (dx * dx + dy * dy > reach2) continue;
            // Each player's share comes from their own max HP; 200 max HP at 30 per mille gives 6,
            // and never less than 1.
            int total = IntMath.Max(1, (int)((long)health.MaxHp[i] * h.PerMille / 1000));
            ctx.Send(bodies.EntityAt(i), new RuneHealMessage(Tended(health, i, total, h.Tend)));
        }
    }

    /// <summary>A caster's resolved passive effect, nought while no talent view is present — the talent module is an add-on.</summary>
    int Passive(EntityId e, TalentEffect effect)
    { var v = _talents?.Value; return v == null ? 0 : v.Passive(e, effect); }

    /// <summary>Tend: a heal landing on a soul below half health is raised by the passive; otherwise it pours true.</summary>
    static int Tended(IHealthView health, int i, int amount, int tend)
        => tend <= 0 || i >= health.Hp.Length || health.Hp[i] * 2L >= health.MaxHp[i] ? amount : (int)TalentPassives.More(amount, tend);

    /// <summary>Steady Hands: a per-mille share of the targeted heal lands at once instead of over time.</summary>
    void SteadyHands(CommandContext ctx, IHealthView health, EntityId caster, ref TalentHeal h, long tick)
    {
        int steady = Passive(caster, TalentEffect.SteadyHands);
        int t = (int)h.Target.Index;
        // Nothing is paid up front without the passive or while the target is down.
        if (steady <= 0 || health.IsDown(t, tick)) return;
        // For example, 45 left with 200 per mille pays 9 now and leaves 36 for the installments.
        int pair = (int)((long)h.Left * steady / 1000);
        if (pair <= 0) return;
        h.Left -= pair;
        ctx.Send(h.Target, new RuneHealMessage(Tended(health, t, pair, h.Tend)));
    }

    /// <summary>Second Breath grants stamina to every other soul the heal reaches; Kindred grants the caster focus when the heal reaches anyone else.</summary>
    void HealedOthers(CommandContext ctx, IBodyView bodies, IHealthView health, EntityId caster, in TalentHeal h)
    {
        int stamina = TalentPassives.SecondBreathStamina(Passive(caster, TalentEffect.SecondBreath));
        int coin = Passive(caster, TalentEffect.Kindred);
        // Without Second Breath stamina or Kindred focus there is nothing to grant.
        if (stamina <= 0 && coin <= 0) return;
        bool other = false;
        if (h.PerMille == 0)
        {
            // A targeted heal counts as reaching someone else only if its target is not the
            // caster.
            other = h.Target != caster;
            if (other && stamina > 0) ctx.Send(h.Target, new TalentStaminaMessage(stamina));
        }
        else
        {
            long reach2 = (long)h.ReachMm * h.ReachMm;
            // Uses the same reach and player filters as HealCircle but skips the caster; stamina
            // is sent once, when the heal starts.
            for (int i = 0; i < bodies.SlotCount; i++)
            {
                if (bodies.Kind[i] != BodyKind.Player || i == (int)caster.Index || i >= health.MaxHp.Length || health.MaxHp[i] == 0 || health.IsDown(i, ctx.Tick)) continue;
                long dx = bodies.X[i] - h.X, dy = bodies.Y[i] - h.Y;
                if (dx * dx + dy * dy > reach2) continue;
                other = true;
                if (stamina > 0) ctx.Send(bodies.EntityAt(i), new TalentStaminaMessage(stamina));
            }
        }
        // Kindred pays once per heal, however many others it reaches.
        if (!other || coin <= 0) return;
        int idx = _t.Ensure(caster);
        int cap = ctx.View<IStatView>().At((int)caster.Index, caster.Generation).FocusCap;
        // The Kindred gain is clamped to the cap; 95 focus plus 10 with a cap of 100 gives 100.
        _t.SetFocus(idx, IntMath.Min(cap, _t.Row(idx).Focus + coin));
    }
}
