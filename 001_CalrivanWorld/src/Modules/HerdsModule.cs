/*
 * Registers the herd defs and table, the pet command that starts a scratch on one cow, and a
 * clean-up system that cuts scratches short. ExecutePet relies on ValidatePet's checks: it draws
 * whether and when the cow licks and records where the hand started. Watch then tests the hand
 * against that spot on each tick.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
///     The herds module: the herd's plan, the pet command, and the watch that ends a scratch early.
/// </summary>
internal sealed class HerdsModule : IModule
{
    public const string Id = "herds";

    /// <summary>The lick's draws: whether, and when. Two streams, so neither reads the other's variate.</summary>
    private const uint LickDraw = 0;

    private const uint LickAtDraw = 1;

    private readonly HerdTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, HerdTable.SaveVersion,
        new[] { "bodies", "combat", "zone" });

    public void Build(IModuleBuilder b)
    {
        b.DefType("herd", HerdDef.Parse);
        _t.SetDefs(b.Defs);
        b.Table(_t);
        b.View<IHerdView, HerdTable>(_t);
        b.Command("hg.herds.pet", ValidatePet, ExecutePet,
            (w, c) => w.WriteInt32(c.Cow), (ref SimReader r) => new PetCowCommand(r.ReadInt32()));
        //  Ends a scratch early once its hand is gone, down or has moved away.
        b.System("watch", Phase.CleanUp, Watch).Reads<IBodyView>().Reads<IHealthView>()
            .Writes<HerdTable>().After("bodies/aftermath");
        b.SaveSection(1, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v));
    }

    private CommandResult ValidatePet(CommandReadContext ctx, PetCowCommand c)
    {
        var body = ctx.View<IBodyView>();
        if (!body.TryGetPlayer(c.Player, out var who))
            return CommandResult.Reject("body.not-joined");
        // The unsigned cast folds a negative index into the upper-bound check: -1 becomes
        // 4294967295 and fails it.
        if ((uint)c.Cow >= (uint)_t.Count || !_t.InZone(c.Cow, ctx.View<IZoneView>().Zone))
            return CommandResult.Reject("herd.no-cow");
        var tick = ctx.Tick;
        var i = (int)who.Index;
        // Busy means this cow is still being scratched, this player is already scratching some
        // cow, or the player is down.
        if (_t.Pets[c.Cow].UntilTick > tick || _t.ScratchedBy(who, tick) >= 0
            || ctx.View<IHealthView>().IsDown(i, tick))
            return CommandResult.Reject("herd.busy");
        var pose = _t.Pose(c.Cow, tick);
        long reach = _t.Plan.Cow(c.Cow).Def.PetReachMm;
        // A walking or turning cow can't be petted. Reach is compared squared in long, so a 1500
        // mm reach gives 2,250,000.
        if ((pose.Moving || pose.Clip == "turn")
            || IntGeometry.DistSq(body.X[i], body.Y[i], pose.Pos.X, pose.Pos.Z) > reach * reach)
            return CommandResult.Reject("herd.out-of-reach");
        return CommandResult.Accept;
    }

    private void ExecutePet(CommandContext ctx, PetCowCommand c)
    {
        var body = ctx.View<IBodyView>();
        body.TryGetPlayer(c.Player, out var who);
        var def = _t.Plan.Cow(c.Cow).Def;
        var tick = ctx.Tick;
        long lickTick = -1;
        // With LickPermille 250, 250 of the 1000 possible draws pass. The lick lands LickFromMs to
        // LickToMs after the pet, inclusive and truncated to 20 ms ticks, so 1000..3000 ms gives
        // 50..150 ticks.
        if (ctx.Rng.Below(who, LickDraw, 1000) < def.LickPermille)
            lickTick = tick + (def.LickFromMs
                               + (long)ctx.Rng.Below(who, LickAtDraw, (uint)(def.LickToMs - def.LickFromMs + 1))) / 20;
        var pet = _t.Pets[c.Cow];
        // HeldTicks adds the previous scratch's span, which Watch shortens to the tick it was cut.
        _t.Pets[c.Cow] = new CowPet(pet.HeldTicks + (pet.UntilTick - pet.FromTick), who, tick,
            tick + def.PetMs / 20, lickTick);
        _t.FromX[c.Cow] = body.X[(int)who.Index];
        _t.FromY[c.Cow] = body.Y[(int)who.Index];
        _t.Changes++;
    }

    /// <summary>
    ///     Ends a scratch early once its hand is gone, down or more than 300 mm from where it
    ///     started; a lick not yet due is dropped.
    /// </summary>
    private static void Watch(SystemContext ctx)
    {
        var t = ctx.Write<HerdTable>();
        var body = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        var tick = ctx.Tick;
        for (var cow = 0; cow < t.Pets.Length; cow++)
        {
            var pet = t.Pets[cow];
            if (pet.UntilTick <= tick)
                continue;
            var bi = (int)pet.By.Index;
            // The slot must still hold the same entity, so a freed or reused slot ends the
            // scratch. 300 mm squared is 90,000.
            var held = bi < body.SlotCount && body.EntityAt(bi) == pet.By && !health.IsDown(bi, tick) &&
                       IntGeometry.DistSq(body.X[bi], body.Y[bi], t.FromX[cow], t.FromY[cow]) <= (long)300 * 300;
            if (held)
                continue;
            // A lick due on this tick or later is cleared to -1, while one already past stays.
            t.Pets[cow] = pet with { UntilTick = tick, LickTick = pet.LickTick >= tick ? -1 : pet.LickTick };
            t.Changes++;
        }
    }
}
