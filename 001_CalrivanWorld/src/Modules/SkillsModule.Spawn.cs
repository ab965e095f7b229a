using System;
using System.Buffers.Binary;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules
{
    /// <summary>
    /// Gathering's part of skills: the nodes' own lifetimes, and the strike
    /// clock that judges an entered swing.
    /// </summary>
    internal sealed partial class SkillsModule : IModule
    {
        /// <summary>
        /// Grants a gathered item and, when the grant lands, credits the
        /// gather quests.
        /// </summary>
        private static void GrantGathered(CommandContext ctx, EntityId me, uint item, int count, uint sourceDef)
        {
            // Quest credit follows only a grant that landed, and it counts what was asked.
            if (ctx.Issue(new GrantItemCommand(me, item, (ushort)count,
                ItemSource.Gather, sourceDef)).Ok)
                ctx.Send(me, new QuestCreditMessage(QuestObjectiveKind.Gather, item, count));
        }

        /// <summary>Host-only, once: every zone node needs a known kind and
        /// a body of its own.</summary>
        private CommandResult ValidateSpawn(CommandReadContext ctx, SpawnNodesCommand c)
        {
            // Only the host, as player 0, spawns nodes, and only once.
            if (c.Player != 0) return CommandResult.Reject("npc.host-only");
            if (_t.Spawned) return CommandResult.Reject("skills.nodes-spawned");
            foreach (ZoneNode n in ctx.View<IZoneView>().Zone.Nodes)
            {
                if (_t.KindOf(n.Kind) is null) return CommandResult.Reject("skills.no-node");
                // Each node rides the body table.
                CommandResult made = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Node, n.X, n.Y));
                // One body that cannot be made rejects the whole spawn.
                if (!made.Ok) return made;
            }
            return CommandResult.Accept;
        }

        private void ExecuteSpawn(CommandContext ctx, SpawnNodesCommand _)
        {
            IZoneView zone = ctx.View<IZoneView>();
            // The non-null assertion rests on ValidateSpawn having found every kind.
            _t.Spawn(ctx, i => _t.KindOf(zone.Zone.Nodes[i].Kind)!);
        }

        /// <summary>
        /// Starting: the node must exist and have charges, stand in reach,
        /// and the player must be free, levelled and carrying the tool.
        /// </summary>
        private CommandResult ValidateStart(CommandReadContext ctx, GatherStartCommand c)
        {
            IBodyView ch = ctx.View<IBodyView>();
            if (!ch.TryGetPlayer(c.Player, out EntityId me))
                return CommandResult.Reject("body.not-joined");
            // While the world is still empty there is nothing to gather yet.
            if (!_t.Spawned || (uint)c.Node >= (uint)_t.NodeKind.Length)
                return CommandResult.Reject("skills.no-node");
            int i = (int)me.Index;
            if ((_t.HasRow(i, me.Generation) && _t.GNode[i] >= 0) || _f.Casting(me))
                return CommandResult.Reject("skills.busy");
            if (_t.ChargesCol[c.Node] <= 0)
                return CommandResult.Reject("skills.depleted");
            ZoneNode node = ctx.View<IZoneView>().Zone.Nodes[c.Node];
            // Squares are taken in long so the distance cannot overflow int.
            long rx = node.X - ch.X[i], ry = node.Y - ch.Y[i];
            // 2.5 m: ore reads as reachable a metre before the hit lands,
            // the body sphere is 0.9 m and the client walks in up to a node.
            if (rx * rx + ry * ry > 2_500L * 2_500L)
                return CommandResult.Reject("skills.out-of-range");
            // A downed body and one a brain is chasing cannot swing.
            if (ctx.View<IHealthView>().IsDown(i, ctx.Tick)
                || TargetedBy(ctx.View<IBrainView>(), me))
                return CommandResult.Reject("skills.busy");
            NodeKindDef kind = _t.KindOf(node.Kind);
            int skill = _t.SkillIndex(kind.SkillHash);
            if (_t.Level(me, skill) < kind.Level)
                return CommandResult.Reject("skills.level");
            // A tool hash of zero means the node needs no tool.
            if (kind.ToolHash != 0 && !HasTool(ctx, me, kind.ToolHash))
                return CommandResult.Reject("skills.no-tool");
            return CommandResult.Accept;
        }

        /// <summary>Bag or main hand — a tool you hold and one you are wearing.</summary>
        private static bool HasTool(CommandReadContext ctx, EntityId me, uint tool)
        {
            IInventoryView bag = ctx.View<IInventoryView>();
            for (int s = 0; s < 24; s++)
                if (bag.At(me, s).Def == tool) return true;
            return ctx.View<ILoadoutView>().WornAt(me, ItemSlot.MainHand).Def == tool;
        }

        /// <summary>Targeted by any body tenant's chase brain.</summary>
        private static bool TargetedBy(IBrainView brain, EntityId me)
        {
            ReadOnlySpan<EntityId> targets = brain.Target;
            for (int t = 0; t < targets.Length; t++) if (targets[t] == me) return true;
            return false;
        }

        private void ExecuteStart(CommandContext ctx, GatherStartCommand c)
        {
            IBodyView ch = ctx.View<IBodyView>();
            ch.TryGetPlayer(c.Player, out EntityId me);
            int i = _t.Ensure(me);
            int modelIndex = (int)me.Index;
            NodeKindDef kind = _t.KindOf(_t.NodeKind[c.Node]);

            // The attempt starts on the shared clock.
            long attempt = Rewind.StateMs(ctx.Tick);

            _t.GNode[i] = c.Node;
            _t.GStartMs[i] = attempt;
            _t.GProgress[i] = 0;
            // -1 lets the first swing, in cycle 0, pass the too-soon check.
            _t.GLastCycle[i] = -1;
            // A floor far below any judged time, so the first swing is not held back by it.
            _t.GFloorMs[i] = long.MinValue / 4;
            _t.GClean[i] = true;
            _t.GX[i] = ch.X[modelIndex];
            _t.GY[i] = ch.Y[modelIndex];
            // Six seconds without a swing end the attempt in Watch.
            _t.GUntil[i] = ctx.Tick + IdleTicks;

            ctx.Issue(new SetWorkCommand(me, kind.Work, _t.GUntil[i]));
            _t.Journal.Add(new GatherStartedEvent(c.Player, me, c.Node, kind.Work, attempt));
        }
    }
}
