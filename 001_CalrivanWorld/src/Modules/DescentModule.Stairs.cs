/*
 * Handles the stairs that end a level. The stair pair and its leader can be set only once an
 * objective exists. A route command, accepted once per level, sets the route's embers, free
 * rerolls and, optionally, the objective's creep timing. StepStairs runs each fixed tick after the
 * objective, embers and camp. It clears the vote counts and voter list, marks the rise tick once
 * the objective is done, counts the players standing at each stair, and picks a stair once. The
 * chosen value stays -1 until a choice is made, and after that the step no longer decides.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The stairs: setting the pair and its leader, the route's embers, rerolls and creep
/// timing, and the vote each tick over which stair the party takes.
/// </summary>
internal sealed partial class DescentModule
{
    private void BuildStairs(IModuleBuilder b)
    {
        b.View<IStairsView, DescentTable>(_t.Stairs);

        // Nine integers go out, and decode reads them back in the same order: two points, radius,
        // rise, pull, unmodified, then leader.
        b.Command<SetStairsCommand>("hg.run-stairs", ValidateStairs, ExecuteStairs,
            encode: static (w, c) =>
            {
                w.WriteInt32(c.First.X);
                w.WriteInt32(c.First.Y);
                w.WriteInt32(c.Second.X);
                w.WriteInt32(c.Second.Y);
                w.WriteInt32(c.RadiusMm);
                w.WriteInt32(c.RiseTicks);
                w.WriteInt32(c.PullTicks);
                w.WriteInt32(c.Unmodified);
                w.WriteInt32(c.Leader);
            },
            decode: static (ref SimReader r) => new SetStairsCommand(
                new ObjectivePoint(r.ReadInt32(), r.ReadInt32()),
                new ObjectivePoint(r.ReadInt32(), r.ReadInt32()),
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));
        b.Command<SetStairLeaderCommand>("hg.run-stair-leader", ValidateStairLeader, ExecuteStairLeader,
            encode: static (w, c) => w.WriteInt32(c.Leader),
            decode: static (ref SimReader r) => new SetStairLeaderCommand(r.ReadInt32()));
        b.Command<RunRouteCommand>("hg.run-route", ValidateRoute, ExecuteRoute,
            encode: static (w, c) =>
            {
                w.WriteInt32(c.Embers);
                w.WriteInt32(c.FreeRerolls);
                w.WriteInt32(c.CreepAfterTicks);
                w.WriteInt32(c.CreepEveryTicks);
            },
            decode: static (ref SimReader r) => new RunRouteCommand(
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32()));

        b.System("stairs", Phase.Fixed, StepStairs)
            .Reads<IBodyView>().Reads<IHealthView>().Writes<DescentTable>()
            .After("descent/objective").After("descent/embers").After("descent/camp");
    }

    private CommandResult ValidateStairLeader(CommandReadContext ctx, SetStairLeaderCommand command)
    {
        if (!_t.Stairs.IsSet) return CommandResult.Reject("descent.bad-stairs");
        // Any non-negative leader is accepted here; nothing else bounds it.
        if (command.Leader < 0)
            return CommandResult.Reject("descent.bad-stairs");
        return CommandResult.Accept;
    }

    private void ExecuteStairLeader(CommandContext ctx, SetStairLeaderCommand c) => _t.Stairs.LeaderValue = c.Leader;

    private CommandResult ValidateStairs(CommandReadContext ctx, SetStairsCommand command)
    {
        if (!_t.Active) return CommandResult.Reject("descent.no-level");
        // The stairs are set once, and only after an objective exists.
        if (_t.Stairs.IsSet) return CommandResult.Reject("descent.stairs-set");
        if (_t.Objective.Kind == ObjectiveKind.None) return CommandResult.Reject("descent.no-objective");
        if (!StairRules.Valid(command.RadiusMm, command.RiseTicks, command.PullTicks,
                command.Unmodified, command.Leader))
            return CommandResult.Reject("descent.bad-stairs");
        return CommandResult.Accept;
    }

    private void ExecuteStairs(CommandContext ctx, SetStairsCommand c) => _t.Stairs.Apply(c);

    private CommandResult ValidateRoute(CommandReadContext ctx, RunRouteCommand command)
    {
        if (!_t.Active) return CommandResult.Reject("descent.no-level");
        if (_t.RouteSet) return CommandResult.Reject("descent.route-set");
        if (!StairRules.RouteEmbersInRange(command.Embers))
            return CommandResult.Reject("descent.bad-route");
        if (!StairRules.FreeRerollsInRange(command.FreeRerolls))
            return CommandResult.Reject("descent.bad-route");
        if (!StairRules.CreepAfterInRange(command.CreepAfterTicks))
            return CommandResult.Reject("descent.bad-route");
        if (!StairRules.CreepEveryInRange(command.CreepEveryTicks))
            return CommandResult.Reject("descent.bad-route");
        // A route that leaves the creep timing alone is accepted without objective checks. One
        // that changes it needs an objective and no creep counted yet.
        if (!StairRules.ChangesCreep(command)) return CommandResult.Accept;
        if (_t.Objective.Kind == ObjectiveKind.None)
            return CommandResult.Reject("descent.no-objective");
        if (_t.Objective.CreepCount != 0)
            return CommandResult.Reject("descent.creep-running");
        return CommandResult.Accept;
    }

    private void ExecuteRoute(CommandContext ctx, RunRouteCommand c)
    {
        _t.RouteSet = true;
        _t.RouteEmbers = c.Embers;
        _t.FreeRerolls = c.FreeRerolls;
        var o = _t.Objective;
        // A negative "after" or a non-positive "every" keeps that timing unchanged.
        if (c.CreepAfterTicks >= 0) o.CreepAfter = c.CreepAfterTicks;
        if (c.CreepEveryTicks > 0) o.CreepEvery = c.CreepEveryTicks;

        // A set objective reschedules its next creep from the new timing.
        if (o.Kind != ObjectiveKind.None) o.NextCreepAt = o.CreepFromTick;
    }

    /// <summary>
    /// Once the objective is done, counts the living players standing at each stair, and
    /// decides once every living player stands at one or the pull time since the first
    /// vote has passed.
    /// </summary>
    private static void StepStairs(SystemContext ctx)
    {
        var t = ctx.Write<DescentTable>();
        var s = t.Stairs;
        var now = ctx.Tick;
        // Counts, the voter list and the current tick are reset every tick, even before stairs are
        // set, so the view never shows stale votes.
        s.Count[0] = 0;
        s.Count[1] = 0;
        s.VoterCount = 0;
        s.Now = now;
        if (!s.IsSet) return;

        // RiseAt stays -1 until the first tick the objective is seen done, and that tick is
        // recorded.
        if (s.RiseAt == -1)
        {
            if (!t.Objective.Done) return;
            s.RiseAt = now;
        }

        var bodies = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        bool risen = s.Risen;
        int living = 0;
        foreach (int idx in bodies.PlayerIndices)
        {
            bool up = !health.IsDown(idx, now);
            // Down players never vote. Before the stairs have risen, nobody has a side, though
            // living players are still counted.
            int side = risen && up ? s.At(bodies.X[idx], bodies.Y[idx]) : -1;
            if (up) living++;
            if (side != -1) s.Count[side]++;
            // The voter buffer has a fixed length; players past it are still counted but not
            // listed.
            if (s.VoterCount < s.VoterBuf.Length)
                s.VoterBuf[s.VoterCount++] = new StairVoter(bodies.EntityAt(idx), side, up);
        }

        if (!risen || s.ChosenValue != -1) return;
        int voters = s.Count[0] + s.Count[1];
        // FirstVoteAt is set on the first tick that has any voter and is not reset here when
        // voters leave.
        if (voters > 0 && s.FirstVoteAt == -1) s.FirstVoteAt = now;
        // Every living player must stand at a stair, so with 3 living players all 3 must be
        // voting.
        bool majority = living > 0 && voters == living;
        // With a first vote at tick 200 and a pull of 90, the choice is forced from tick 290 on,
        // provided someone is voting that tick.
        bool pull = voters > 0 && s.FirstVoteAt != -1 && now >= s.FirstVoteAt + s.Pull;
        if (!majority && !pull) return;
        // Once ChosenValue is set, later ticks return at the check above, so the choice is made
        // only once.
        s.ChosenValue = StairRules.Decide(s, bodies);
        s.ChosenAt = now;
    }
}
