using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules
{
    /// <summary>
    /// Gathering's strike clock, as a partial of the skills module.
    ///
    /// A strike lands one swing after another, measured the way combat
    /// measures them, so a client that enters a swing early is judged by
    /// when the strike lands and not by when the click met the wire.
    /// </summary>
    internal sealed partial class SkillsModule : IModule
    {
        private static int IdleTicks => PlayerActions.TicksOfMs(6_000);

        /// <summary>The strike's judging clock: to the client the click was
        /// judged when it reached them; here it is judged on arrival, and a
        /// client may claim only the lag the wire showed recover for it.
        /// Mine or fish, one shared clock.</summary>
        private long Judged(CommandReadContext ctx, GatherSwingCommand c, int i, int mi)
            => SwingMeter.JudgedMs(ctx.View<ITuningView>().Tuning, Rewind.StateMs(ctx.Tick),
                c.ViewMs, ctx.View<IBodyView>().LagBoundMs[mi], _t.GFloorMs[i]);

        private long Judged(CommandContext ctx, GatherSwingCommand c, int i, int mi)
            => SwingMeter.JudgedMs(ctx.View<ITuningView>().Tuning, Rewind.StateMs(ctx.Tick),
                c.ViewMs, ctx.View<IBodyView>().LagBoundMs[mi], _t.GFloorMs[i]);

        private CommandResult ValidateSwing(CommandReadContext ctx, GatherSwingCommand c)
        {
            IBodyView ch = ctx.View<IBodyView>();
            if (!ch.TryGetPlayer(c.Player, out EntityId me))
                return CommandResult.Reject("body.not-joined");
            int i = (int)me.Index;
            if (!_t.HasRow(i, me.Generation) || _t.GNode[i] < 0)
                return CommandResult.Reject("skills.not-gathering");
            long judged = Judged(ctx, c, i, i);
            // One verdict per swing, the strike inherited from combat whole.
            if (SwingMeter.CycleOf(_t.GStartMs[i], judged) <= _t.GLastCycle[i])
                return CommandResult.Reject("skills.too-soon");
            SwingGrade g = SwingMeter.Grade(_t.GStartMs[i], judged);
            // Swings that do not fill the bar pass without touching the node or the bag.
            if (_t.GProgress[i] + SwingMeter.Progress(g) < 4)
                return CommandResult.Accept;
            int nodeIndex = _t.GNode[i];
            if (_t.ChargesCol[nodeIndex] <= 0)
                return CommandResult.Reject("skills.depleted");
            // The filling swing must fit the first drop's most, plus one for
            // a clean run that ends on a perfect swing.
            NodeDrop drop = _t.KindOf(_t.NodeKind[nodeIndex]).Drops[0];
            // Complete rolls Min to Max and adds one for a clean run. The run is still clean only
            // if this swing is perfect, because ExecuteSwing clears the flag otherwise.
            int count = drop.Max + (_t.GClean[i] && g == SwingGrade.Perfect ? 1 : 0);
            return ctx.Check(new GrantItemCommand(me, drop.Item, (ushort)count,
                ItemSource.Gather, _t.NodeKind[nodeIndex]));
        }

        private void ExecuteSwing(CommandContext ctx, GatherSwingCommand c)
        {
            IBodyView ch = ctx.View<IBodyView>();
            ch.TryGetPlayer(c.Player, out EntityId me);
            int i = (int)me.Index;
            long judged = Judged(ctx, c, i, i);
            SwingGrade g = SwingMeter.Grade(_t.GStartMs[i], judged);
            // Stored so a second swing in the same cycle is refused as too soon.
            _t.GLastCycle[i] = SwingMeter.CycleOf(_t.GStartMs[i], judged);
            _t.GFloorMs[i] = judged;
            _t.GProgress[i] += SwingMeter.Progress(g);
            if (g != SwingGrade.Perfect) _t.GClean[i] = false;
            _t.Journal.Add(new SwingJudgedEvent(c.Player, me, g, _t.GProgress[i], judged));

            int node = _t.GNode[i];
            NodeKindDef kind = _t.KindOf(_t.NodeKind[node]);
            if (_t.GProgress[i] < 4)
            {
                _t.GUntil[i] = ctx.Tick + IdleTicks;
                ctx.Issue(new SetWorkCommand(me, kind.Work, _t.GUntil[i]));
                return;
            }
            Complete(ctx, c.Player, me, i, node, kind);
        }

        /// <summary>The verdict that fills the bar: one charge off the node,
        /// each drop rolled on the node's own streams (one more of the first
        /// for a clean run), the xp at its grade, and the row is this
        /// character's again.</summary>
        private void Complete(CommandContext ctx, int player, EntityId me, int i, int node, NodeKindDef kind)
        {
            bool clean = _t.GClean[i];
            // The charge comes off before the drops. Watch stops any other gatherer on a node left
            // at zero.
            _t.TakeCharge(ctx.Tick, node);
            EntityId nodeEntity = _t.NodeEntityCol[node];
            for (int d = 0; d < kind.Drops.Count; d++)
            {
                NodeDrop drop = kind.Drops[d];
                // Each body index gets eight streams on the node, two per drop: one for whether it
                // drops, one for how many. Index 3, drop 1 uses 26 and 27.
                uint stream = me.Index * 8u + (uint)(d * 2);
                // A chance of 1000 or more drops without a roll.
                if (drop.ChancePerMille < PerMille
                    && ctx.Rng.Below(nodeEntity, stream, PerMille) >= (uint)drop.ChancePerMille) continue;
                int count = drop.Min + (int)ctx.Rng.Below(nodeEntity, stream + 1, (uint)(drop.Max - drop.Min + 1));
                if (d == 0 && clean) count++;
                GrantGathered(ctx, me, drop.Item, count, kind.Hash);
            }
            int skill = _t.SkillIndex(kind.SkillHash);
            if (skill >= 0) AddXp(player, me, i, skill, clean ? SwingMeter.FlawlessXp(kind.XpPerGather) : kind.XpPerGather);
            _t.Journal.Add(new GatheredEvent(player, me, node, kind.Hash, clean));
            _t.StopRow(i);
            _t.Journal.Add(new GatherStoppedEvent(player, me, GatherStop.Done));
            ctx.Issue(new SetWorkCommand(me, WorkKind.None, 0));
        }
    }
}
