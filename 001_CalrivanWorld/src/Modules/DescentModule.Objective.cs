/*
 * Manages the level objective. It exposes the objective state as a view, accepts one objective per
 * level, and lets a joined player start channelling a lantern. A test hook can mark the objective
 * done. Lighting does not finish a lantern: ExecuteLight only records who channels it, when the
 * channel ends, and that player's position and health at the start. ObjectiveSystem.Step then runs
 * each fixed tick after the floor, monster tokens and lives.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The level's objective: setting it, lighting its lanterns, a test hook to finish it,
/// and the system that steps it.
/// </summary>
internal sealed partial class DescentModule
{
    private void BuildObjective(IModuleBuilder b)
    {
        b.View<IObjectiveView, DescentTable>(_t.Objective);

        b.Command<SetObjectiveCommand>("hg.run-objective",
            ValidateObjective, ExecuteObjective, ObjectiveWire.Write, ObjectiveWire.Read);
        b.Command<LightObjectiveCommand>("hg.run-light",
            ValidateLight, ExecuteLight,
            encode: static (w, c) => w.WriteInt32(c.Lantern),
            decode: static (ref SimReader r) => new LightObjectiveCommand(r.ReadInt32()));
        b.Command<TestObjectiveDoneCommand>("hg.run-test-done",
            ValidateTestDone, ExecuteTestDone,
            encode: static (_, _) => { },
            decode: static (ref SimReader _) => new TestObjectiveDoneCommand());

        b.System("objective", Phase.Fixed, ObjectiveSystem.Step)
            .Reads<IBodyView>().Reads<IHealthView>().Reads<IDungeonView>().Reads<IBrainView>()
            .Writes<DescentTable>()
            .After("dungeon/floor").After("monsters/tokens").After("descent/lives");
    }

    private CommandResult ValidateObjective(CommandReadContext ctx, SetObjectiveCommand command)
    {
        if (!_t.Active) return CommandResult.Reject("descent.no-level");
        // Kind None means no objective yet; once one is set it cannot be replaced.
        if (_t.Objective.Kind != ObjectiveKind.None) return CommandResult.Reject("descent.objective-set");
        if (!ObjectiveRules.Valid(command, ctx.View<IDungeonView>()))
            return CommandResult.Reject("descent.bad-objective");
        return CommandResult.Accept;
    }

    private void ExecuteObjective(CommandContext ctx, SetObjectiveCommand c) => _t.Objective.Set(c, ctx.Tick);

    private CommandResult ValidateLight(CommandReadContext ctx, LightObjectiveCommand command)
    {
        var o = _t.Objective;
        // Cheap objective checks come before the player lookups. The lantern-ready test comes last
        // because it depends on whether the lantern's guard slot is live.
        if (o.Kind != ObjectiveKind.Light) return CommandResult.Reject("descent.not-light");
        if (o.Done) return CommandResult.Reject("descent.objective-done");
        if (!o.HasLantern(command.Lantern)) return CommandResult.Reject("descent.no-lantern");
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(command.Player, out var body)) return CommandResult.Reject("body.not-joined");
        int i = (int)body.Index;
        if (ObjectiveRules.DownAndNoWisp(ctx.View<IHealthView>(), i, ctx.Tick))
            return CommandResult.Reject("combat.down");
        if (!ObjectiveRules.InReach(bodies, i, o.Lanterns[command.Lantern]))
            return CommandResult.Reject("dungeon.out-of-reach");
        if (o.LanternOf(command.Lantern, GuardLive(ctx, o, command.Lantern)) != LanternState.Ready)
            return CommandResult.Reject("descent.lantern-not-ready");
        return CommandResult.Accept;
    }

    private static bool GuardLive(CommandReadContext ctx, ObjectiveState objective, int lantern)
    {
        var dungeon = ctx.View<IDungeonView>();
        // The lantern's target is mapped to its encounter slot in dungeon data, and the guard
        // counts as live only while that slot's state is Live.
        return dungeon.Slot(dungeon.Data.SlotIndex(objective.Targets[lantern]))
               == EncounterSlotState.Live;
    }

    private void ExecuteLight(CommandContext ctx, LightObjectiveCommand c)
    {
        // The player was found by ValidateLight, so the result of the lookup is not checked again.
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var body);
        int i = (int)body.Index;
        int n = c.Lantern;
        var o = _t.Objective;
        o.Channeler[n] = body;
        // The channel ends ChannelTicks after now, so starting at tick 100 with 30 channel ticks
        // gives 130.
        o.ChannelEnd[n] = ctx.Tick + o.ChannelTicks;
        // Position and hit points are taken at the moment the channel starts.
        o.ChannelX[n] = ctx.View<IBodyView>().X[i];
        o.ChannelY[n] = ctx.View<IBodyView>().Y[i];
        o.ChannelHp[n] = ctx.View<IHealthView>().Hp[i];
    }

    private CommandResult ValidateTestDone(CommandReadContext ctx, TestObjectiveDoneCommand command)
    {
        // Test hooks come from tuning; with them off, the finish command is always refused.
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        if (_t.Objective.Kind == ObjectiveKind.None) return CommandResult.Reject("descent.no-objective");
        if (_t.Objective.Done) return CommandResult.Reject("descent.objective-done");
        return CommandResult.Accept;
    }

    /// <summary>
    /// Setting DoneAt to the current tick is this command's whole effect.
    /// </summary>
    private void ExecuteTestDone(CommandContext ctx, TestObjectiveDoneCommand c) => _t.Objective.DoneAt = ctx.Tick;
}
