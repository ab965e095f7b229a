/*
 * Tracks the party's lives for the current level. Commands add sparks (capped at 10), overwrite
 * the spark and Second Wind counts, or set an away standing. A fixed-phase system spends one life
 * for each run revive, then checks for a wipe. The check is skipped once a wipe is latched or
 * while the away standing is non-zero. A publish-phase system moves the table's journal onto the
 * bus; the wipe here and pot purchases in the shop both add to that journal.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Lives: the party's sparks and Second Winds, spent on revives, and the wipe check.
/// </summary>
internal sealed partial class DescentModule
{
    private void BuildLives(IModuleBuilder b)
    {
        b.Command<AddSparksCommand>("hg.add-sparks", ValidateAddSparks, ExecuteAddSparks,
            encode: static (w, c) => w.WriteInt32(c.Count),
            decode: static (ref SimReader r) => new AddSparksCommand(r.ReadInt32()));

        b.Command<RunLivesCommand>("hg.run-lives", ValidateLives, ExecuteLives,
            encode: static (w, c) => { w.WriteInt32(c.Sparks); w.WriteInt32(c.SecondWinds); },
            decode: static (ref SimReader r) => new RunLivesCommand(r.ReadInt32(), r.ReadInt32()));

        b.Command<RunAwayCommand>("hg.run-away", ValidateAway, ExecuteAway,
            encode: static (w, c) => w.WriteInt32(c.Standing),
            decode: static (ref SimReader r) => new RunAwayCommand(r.ReadInt32()));

        // Later descent systems, such as embers and the objective, order themselves after this one
        // by its name "descent/lives".
        b.System("lives", Phase.Fixed, Lives)
            .Reads<IBodyView>().Reads<IHealthView>().Writes<DescentTable>()
            .After("bodies/aftermath");
        b.System("publish", Phase.Publish, Publish).Writes<DescentTable>();
    }

    private CommandResult ValidateAddSparks(CommandReadContext ctx, AddSparksCommand command)
    {
        if (!_t.Active) return CommandResult.Reject("descent.no-level");
        if (!RunLevelRules.AddedSparksInRange(command.Count)) return CommandResult.Reject("descent.bad-lives");
        return CommandResult.Accept;
    }

    private void ExecuteAddSparks(CommandContext ctx, AddSparksCommand c)
        => _t.CopySparks = IntMath.Min(10, _t.CopySparks + c.Count);

    private CommandResult ValidateLives(CommandReadContext ctx, RunLivesCommand command)
    {
        if (!_t.Active) return CommandResult.Reject("descent.bad-level");
        if (!RunLevelRules.SparksInRange(command.Sparks))
            return CommandResult.Reject("descent.bad-lives");
        if (!RunLevelRules.SecondWindsInRange(command.SecondWinds))
            return CommandResult.Reject("descent.bad-lives");
        return CommandResult.Accept;
    }

    private void ExecuteLives(CommandContext ctx, RunLivesCommand c)
    {
        // Both counts are replaced outright, with no cap, so the range checks in ValidateLives are
        // their only bound.
        _t.CopySparks = c.Sparks;
        _t.CopySecondWinds = c.SecondWinds;
    }

    private CommandResult ValidateAway(CommandReadContext ctx, RunAwayCommand c)
    {
        if (!_t.Active) return CommandResult.Reject("descent.bad-level");
        // Standing must be 0 to 4; only 0 lets the wipe check run in Lives.
        if (c.Standing is < 0 or > 4) return CommandResult.Reject("descent.bad-level");
        return CommandResult.Accept;
    }

    private void ExecuteAway(CommandContext ctx, RunAwayCommand c) => _t.CopyAwayStanding = c.Standing;

    /// <summary>
    /// Spends a spark, or a Second Wind for a revive with no helpers, on each run revive
    /// this tick, then the wipe check over the players still down.
    /// </summary>
    private static void Lives(SystemContext ctx)
    {
        var t = ctx.Write<DescentTable>();
        if (!t.Active) return;

        var revived = ctx.Messages<RevivedMessage>();
        for (int i = 0; i < revived.Count; i++)
        {
            // Revives not flagged as run revives cost nothing here.
            if (!revived[i].Payload.Run) continue;
            // A revive with no helpers spends a Second Wind, any other run revive spends a spark.
            // Both floor at zero, so a revive with none left leaves the count at 0.
            if (revived[i].Payload.Helpers == 0) t.CopySecondWinds = IntMath.Max(0, t.CopySecondWinds - 1);
            else t.CopySparks = IntMath.Max(0, t.CopySparks - 1);
        }

        if (!t.CopyWiped && t.CopyAwayStanding == 0) CheckWipe(ctx, t);
    }

    /// <summary>
    /// The wipe: once every player is down with no Second Wind open, records a wipe naming
    /// the player with the latest rise tick. Latches so it is told once.
    /// </summary>
    private static void CheckWipe(SystemContext ctx, DescentTable t)
    {
        var bodies = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        var kinds = bodies.Kind;
        var risen = health.RiseAtTick;
        int downed = 0, standing = -1;
        for (int i = 0; i < kinds.Length; i++)
        {
            if (kinds[i] != BodyKind.Player) continue;
            // Any player who is up, or who still has a Second Wind open, ends the check with no
            // wipe.
            if (!health.IsDown(i, ctx.Tick)) return;
            if (RunDownRules.SecondWindOpen(bodies, health, t.CopySecondWinds, i, ctx.Tick)) return;
            downed++;
            // The first downed player is taken, then replaced only by a strictly later rise tick,
            // so ties keep the lower index. Players past the rise array never replace it.
            if (standing < 0 || (i < risen.Length && risen[i] > risen[standing])) standing = i;
        }

        // With no players at all there is nothing to wipe.
        if (downed == 0) return;
        // The latch is set before the event is journaled, so Lives never checks again this level.
        t.CopyWiped = true;
        t.Journal.Add(new RunWipedEvent(bodies.PlayerAt(standing), downed));
    }

    /// <summary>Moves the journal onto the bus, in order.</summary>
    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<DescentTable>();
        for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        // Clearing after publishing means each event goes out once, on the tick it was journaled.
        t.Journal.Clear();
    }
}
