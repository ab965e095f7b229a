using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
///     The hazards module: a <see cref="HazardTable"/>, its <see cref="IHazardView"/>, the
///     test-hook command that spawns one for smoke tests, and three systems.
/// </summary>
/// <remarks>
///     It requires only <c>bodies</c> and <c>tuning</c>. Damage goes out as a
///     <see cref="HazardPulseMessage"/> to the hazard's owner.
/// </remarks>
internal sealed class HazardsModule : IModule
{
    public const string Id = "hazards";

    private readonly HazardTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, 1,
        new[] { "bodies", "tuning" });

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IHazardView, HazardTable>(_t);
        b.Command("hg.test-hazard", ValidateTest, ExecuteTest,
            (w, c) =>
            {
                w.WriteByte((byte)c.Kind);
                w.WriteInt32(c.Damage);
            },
            (ref SimReader r) => new TestHazardCommand((HazardKind)r.ReadByte(), r.ReadInt32()));
        //  Expire runs last, so a lifetime of one tick is one pulse and the next spawn sees the slot
        //  free again.
        b.System("pulse", Phase.Send, Pulse).Writes<HazardTable>();
        b.System("spawn", Phase.Reactions, Spawn).Writes<HazardTable>();
        b.System("expire", Phase.CleanUp, Expire).Writes<HazardTable>();
        b.SaveSection(1, w => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v));
    }

    /// <summary>
    ///     Every hazard whose pulse boundary falls <b>on</b> this tick sends one message to its
    ///     owner. A zero-damage pulse is no message at all.
    /// </summary>
    private static void Pulse(SystemContext ctx)
    {
        var t = ctx.Write<HazardTable>();
        var tick = ctx.Tick;
        for (var i = 0; i < t.Count; i++)
        {
            ref readonly var h = ref t.Rows[i];
            // A hazard whose next pulse falls on a later tick waits, and negative damage is
            // skipped just like zero.
            if (Hazards.NextPulse(h, tick) != tick || h.Damage <= 0)
                continue;
            ctx.Send(h.Owner, new HazardPulseMessage(h.Id, h.Kind, h.X, h.Y, h.RadiusMm, h.Damage,
                h.Cause));
        }
    }

    /// <summary>
    ///     Clears first and adds after, so a clear and a spawn that share a tick leave the new
    ///     hazard standing.
    /// </summary>
    private static void Spawn(SystemContext ctx)
    {
        var t = ctx.Write<HazardTable>();
        foreach (var e in ctx.Messages<ClearHazardsMessage>())
            if (!e.Entity.IsNone)
                t.Remove(e.Entity, 0);
        foreach (var e in ctx.Messages<SpawnHazardMessage>())
        {
            // A spawn of kind None adds nothing.
            if (e.Payload.Kind == HazardKind.None)
                continue;
            t.Add(e.Entity, e.Payload, ctx.Tick);
        }
    }

    private static void Expire(SystemContext ctx)
    {
        var t = ctx.Write<HazardTable>();
        // An empty table skips the removal call altogether.
        if (t.Count > 0)
            t.Remove(EntityId.None, ctx.Tick + 1);
    }

    private static CommandResult ValidateTest(CommandReadContext ctx, TestHazardCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        // Unknown kinds and negative damage are refused, while zero damage is accepted and never
        // pulses.
        if (!Hazards.Of(c.Kind).HasValue || c.Damage < 0)
            return CommandResult.Reject("monsters.test-hooks-off");
        return ctx.View<IBodyView>().TryGetPlayer(c.Player, out _)
            ? CommandResult.Accept
            : CommandResult.Reject("body.not-joined");
    }

    private void ExecuteTest(CommandContext ctx, TestHazardCommand c)
    {
        var body = ctx.View<IBodyView>();
        // The result goes unchecked because ValidateTest accepts only a joined player.
        body.TryGetPlayer(c.Player, out var e);
        var i = (int)e.Index;
        // The hazard lands at the player's position, and the command's damage replaces the kind's
        // own.
        _t.Add(e, Hazards.Spawn(c.Kind, body.X[i], body.Y[i], 1, AttackId.None) with { Damage = c.Damage },
            ctx.Tick);
    }
}
