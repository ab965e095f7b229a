/*
 * Registers the village defs, four commands and two systems, and saves the village table as one
 * section. The host switches on every village of a zone. A player near a village's frame kindles
 * it, taking a brand and becoming a helper, then carries that brand to each unlit kiln within
 * reach. When the kiln mask equals AllKilns, the village is lit: living helpers get quest credit,
 * and the helpers and that village's brands are cleared. Tick cools villages whose lit time has
 * passed and drops brands that expired, or whose holder is dead or down. Publish then sends the
 * journal out and empties it.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;
using Calrivan.World.Village;

namespace Calrivan.World.Modules;

/// <summary>
/// Each village, each kiln, who helped and who bears its brand; and lighting it: the kilns lit, the helpers credited, the brands taken back.
/// The tick cools a village; the brand wears off; the journal tells the interface.
/// </summary>
internal sealed class VillagesModule : IModule
{
    public const string Id = "villages";
    private const string Kind = "village";
    /// <summary>
    /// Reach is the distance given to BodyRange.Within for both the frame check and the kiln check.
    /// </summary>
    private const int Reach = 3000;
    /// <summary>
    /// A brand taken at tick 1000 lasts until tick 5500, when Tick removes it because now &gt;=
    /// Until.
    /// </summary>
    private const long BrandTicks = 4500;

    private readonly VillageTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, 1, ["bodies", "combat", "tuning"]);

    public void Build(IModuleBuilder b)
    {
        b.DefType<VillageDef>(Kind, VillageDef.Parse);
        // Every column is sized from the defs here, before commands, systems or the save reader
        // touch the table.
        _t.SetDefs(b.Defs);
        b.Table(_t);
        b.View<IVillageView, VillageTable>(_t);

        b.Command<ActivateVillagesCommand>("hg.villages.activate", ValidateActivate, ExecuteActivate,
            static (w, c) => w.WriteUInt32(c.Zone), static (ref SimReader r) => new ActivateVillagesCommand(r.ReadUInt32()));
        b.Command<KindleCommand>("hg.kindle", ValidateKindle, ExecuteKindle,
            static (w, c) => w.WriteUInt32(c.Village), static (ref SimReader r) => new KindleCommand(r.ReadUInt32()));
        b.Command<CarryBrandCommand>("hg.carry-brand", ValidateCarry, ExecuteCarry,
            static (w, c) => { w.WriteUInt32(c.Village); w.WriteInt32(c.Kiln); }, static (ref SimReader r) => new CarryBrandCommand(r.ReadUInt32(), r.ReadInt32()));
        b.Command<TestVillageCommand>("hg.test-village", ValidateTest, ExecuteTest,
            static (w, c) => { w.WriteByte((byte)c.Op); w.WriteInt32(c.Index); }, static (ref SimReader r) => new TestVillageCommand((TestVillageOp)r.ReadByte(), r.ReadInt32()));

        // Tick reads health so it can drop the brands of holders who are down.
        b.System("tick", Phase.Simulate, Tick)
            .Reads<IHealthView>()
            .Writes<VillageTable>()
            .After("combat/import-character");
        b.System("publish", Phase.Publish, Publish).Writes<VillageTable>();

        // The village: whether it may be lit, whether it is lit, whether the kilns carry the brand, who helped, who bears a brand. One section.
        b.SaveSection(1, _t.Write, _t.Read);
    }

    // --- Who may light it: the host's will ---.

    private CommandResult ValidateActivate(CommandReadContext ctx, ActivateVillagesCommand c)
    {
        // Only player 0 may switch villages on.
        if (c.Player != 0) return CommandResult.Reject("quest.host-only");
        // One village already on in the zone rejects the whole command, even if others there are
        // off.
        for (var i = 0; i < _t.DefList.Length; i++)
            if (_t.DefList[i].ZoneHash == c.Zone && _t.On[i]) return CommandResult.Reject("village.active");
        return CommandResult.Accept;
    }

    private void ExecuteActivate(CommandContext ctx, ActivateVillagesCommand c)
    {
        // Only On changes; state, kilns and helpers stay as they were.
        for (var i = 0; i < _t.DefList.Length; i++)
            if (_t.DefList[i].ZoneHash == c.Zone) _t.On[i] = true;
    }

    // --- Who is at the fire ---.

    private string? Actor(CommandReadContext ctx, int player, uint village, out EntityId me, out int v)
    {
        // An unknown hash gives -1, and Active(-1) is false, so callers index DefList only after a
        // null result.
        v = _t.IndexOf(village);
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out me)) return "body.not-joined";
        if (!_t.Active(v)) return "village.unknown";
        return ctx.View<IHealthView>().IsDown((int)me.Index, ctx.Tick) ? "npc.busy" : null;
    }

    private CommandResult ValidateKindle(CommandReadContext ctx, KindleCommand c)
    {
        var reject = Actor(ctx, c.Player, c.Village, out var me, out var v);
        if (reject != null) return CommandResult.Reject(reject);
        var def = _t.DefList[v];
        if (!BodyRange.Within(ctx.View<IBodyView>(), (int)me.Index, def.FrameX, def.FrameY, Reach)) return CommandResult.Reject("village.out-of-range");
        // Kindling is refused only while the village is lit; partly lit kilns do not block it.
        if (_t.StateCol[v] == VillageState.Lit) return CommandResult.Reject("village.lit");
        // An entity holds one brand at a time, so a brand from any village blocks a new one.
        return _t.BrandOf(me) >= 0 ? CommandResult.Reject("village.has-brand") : CommandResult.Accept;
    }

    private void ExecuteKindle(CommandContext ctx, KindleCommand c)
    {
        // This relies on ValidateKindle having accepted, so neither the player lookup nor the
        // index is checked again.
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var v = _t.IndexOf(c.Village);
        _t.SetBrand(me, v, ctx.Tick + BrandTicks);
        _t.AddHelper(v, me);
        // The kindle work ends 100 ticks from now.
        ctx.Issue(new SetWorkCommand(me, WorkKind.Kindle, ctx.Tick + 100));
        ctx.Send(me, new QuestCreditMessage(QuestObjectiveKind.Kindle, c.Village, 1));
    }

    // --- Who carries it to a kiln ---.

    private CommandResult ValidateCarry(CommandReadContext ctx, CarryBrandCommand c)
    {
        var reject = Actor(ctx, c.Player, c.Village, out var me, out var v);
        if (reject != null) return CommandResult.Reject(reject);
        var def = _t.DefList[v];
        // The unsigned compare rejects a negative kiln as well as one past the last.
        if ((uint)c.Kiln >= (uint)def.Kilns.Count) return CommandResult.Reject("village.unknown");
        // The brand must belong to this same village.
        if (_t.BrandOf(me) != v) return CommandResult.Reject("village.no-brand");
        // With mask 0b101 and kiln 2, (5 >> 2) & 1 is 1, so the kiln counts as lit.
        if ((_t.Kilns[v] >> c.Kiln & 1) != 0) return CommandResult.Reject("village.kiln-lit");
        var (fx, fy) = def.Kilns[c.Kiln];
        return BodyRange.Within(ctx.View<IBodyView>(), (int)me.Index, fx, fy, Reach) ? CommandResult.Accept : CommandResult.Reject("village.out-of-range");
    }

    private void ExecuteCarry(CommandContext ctx, CarryBrandCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        var v = _t.IndexOf(c.Village);
        // The brand is not taken here, so its holder can carry it on to further kilns.
        _t.Kilns[v] |= 1 << c.Kiln;
        _t.AddHelper(v, me);
        // If AllKilns is 0b111, lighting kilns 0 and 2 leaves 0b101, and kiln 1 makes 0b111, which
        // lights the village.
        if (_t.Kilns[v] == _t.DefList[v].AllKilns) Light(ctx, v);
        _t.Journal.Add(new VillageChangedEvent(v));
    }

    private void Light(CommandContext ctx, int v)
    {
        _t.StateCol[v] = VillageState.Lit;
        // The mask is filled so that a test light with unlit kilns leaves the village fully
        // kindled.
        _t.Kilns[v] = _t.DefList[v].AllKilns;
        _t.LitUntil[v] = ctx.Tick + _t.DefList[v].LitTicks;
        // Only helpers still alive are credited, and the credit names the def hash.
        foreach (var id in _t.Helpers[v])
            if (ctx.Entities.IsAlive(id)) ctx.Send(id, new QuestCreditMessage(QuestObjectiveKind.VillageLit, _t.DefList[v].Hash, 1));
        _t.Helpers[v].Clear();
        // Taking back this village's brands lets their holders kindle again.
        foreach (var id in _t.Brands) if (_t.Brands.Get(id).Village == v) _t.Brands.Remove(id);
    }

    // --- Tests ---.

    private CommandResult ValidateTest(CommandReadContext ctx, TestVillageCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out _)) return CommandResult.Reject("body.not-joined");
        // Only the three named ops, on an active village, are accepted.
        return _t.Active(c.Index) && c.Op is TestVillageOp.Light or TestVillageOp.Cold or TestVillageOp.Brand
            ? CommandResult.Accept : CommandResult.Reject("village.unknown");
    }

    private void ExecuteTest(CommandContext ctx, TestVillageCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var me);
        switch (c.Op)
        {
            case TestVillageOp.Light: Light(ctx, c.Index); break;
            case TestVillageOp.Cold: GoCold(_t, c.Index); break;
            // This sets a brand without the has-brand check and without adding a helper.
            case TestVillageOp.Brand: _t.SetBrand(me, c.Index, ctx.Tick + BrandTicks); break;
        }
        // Every test op journals a change, whereas kindling adds no journal entry.
        _t.Journal.Add(new VillageChangedEvent(c.Index));
    }

    private static void GoCold(VillageTable t, int v)
    {
        t.StateCol[v] = VillageState.Cold;
        // GoCold leaves On and the brands untouched, so the village stays active and can be lit
        // again.
        t.LitUntil[v] = 0;
        t.Kilns[v] = 0;
        t.Helpers[v].Clear();
    }

    // --- Simulate: the day ---.

    private static void Tick(SystemContext ctx)
    {
        var t = ctx.Write<VillageTable>();
        var now = ctx.Tick;
        for (var v = 0; v < t.DefList.Length; v++)
        {
            // A village lit at tick 2000 with LitTicks 600 cools on the first tick where now
            // reaches 2600.
            if (t.StateCol[v] != VillageState.Lit || now < t.LitUntil[v]) continue;
            GoCold(t, v);
            t.Journal.Add(new VillageChangedEvent(v));
        }

        // With no brands, the health view is never fetched.
        if (t.Brands.Count == 0) return;
        var health = ctx.Read<IHealthView>();
        foreach (var id in t.Brands)
        {
            var dead = !ctx.Entities.IsAlive(id);
            // A brand goes when its holder is dead, when its time is up, or when its holder is
            // down at this tick.
            if (dead || now >= t.Brands.Get(id).Until || health.IsDown((int)id.Index, now)) t.Brands.Remove(id);
        }
    }

    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<VillageTable>();
        // Clearing after publishing sends each event exactly once.
        for (var i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        t.Journal.Clear();
    }
}
