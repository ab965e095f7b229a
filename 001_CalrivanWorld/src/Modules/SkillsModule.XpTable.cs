/*
 * Keeps each character's skill xp and the systems that maintain it. Xp rises through AddXp, called
 * by a direct grant command, a test command that sets a value, and the gather and fishing code;
 * each change journals the new total and level. Update merges skill letters into the table and
 * then drops rows whose entity is gone. Watch ends gathers that can no longer go on and then
 * respawns nodes, and Publish sends the tick's journal out and empties it.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules
{
    /// <summary>
    /// XP, its two commands, and the update/watch/publish systems — as a
    /// partial of the skills module, beside its spawn and strike-clock halves.
    /// </summary>
    internal sealed partial class SkillsModule : IModule
    {
        /// <summary>
        /// Adds xp to one skill of a row, clamped at int.MaxValue rather than
        /// wrapping, and journals the new total and level.
        /// </summary>
        private void AddXp(int player, EntityId me, int i, int skill, int amount)
        {
            int n = _t.Defs.Length;
            // Rows are strided by the skill def count, so row i's skill s sits at i * n + s. The
            // sum is taken in long so it cannot wrap: 2,147,483,000 + 1,000 gives 2,147,484,000,
            // which is then stored as int.MaxValue.
            long grown = (long)_t.XpCol[i * n + skill] + amount;
            _t.XpCol[i * n + skill] = grown > int.MaxValue ? int.MaxValue : (int)grown;
            int xp = _t.XpCol[i * n + skill];
            _t.Journal.Add(new SkillXpEvent(player, me, _t.Defs[skill].Hash, xp,
                _t.Defs[skill].LevelOf(xp)));
        }

        /// <summary>The grant path that credits a character directly.</summary>
        private CommandResult ValidateAddXp(CommandReadContext ctx, AddSkillXpCommand c)
        {
            // The entity must be a joined player's current body.
            IBodyView ch = ctx.View<IBodyView>();
            // The index is bounded before PlayerAt is asked, and the player's current body must
            // equal the whole entity id, so an id with an old generation is refused.
            if ((int)c.Entity.Index >= ch.SlotCount
                || !ch.TryGetPlayer(ch.PlayerAt((int)c.Entity.Index), out EntityId mine) || mine != c.Entity)
                return CommandResult.Reject("body.not-joined");
            // A negative amount is refused, so this path only raises xp.
            return _t.SkillIndex(c.Skill) < 0 || c.Xp < 0
                ? CommandResult.Reject("skills.bad-skill") : CommandResult.Accept;
        }

        private void ExecuteAddXp(CommandContext ctx, AddSkillXpCommand c) =>
            AddXp(ctx.View<IBodyView>().PlayerAt((int)c.Entity.Index), c.Entity,
                _t.Ensure(c.Entity), _t.SkillIndex(c.Skill), c.Xp);

        /// <summary>The test grant path: sets one player's skill xp, gated
        /// by the tuning's test hooks.</summary>
        private CommandResult ValidateTestXp(CommandReadContext ctx, TestSkillXpCommand c)
        {
            if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
            return ctx.View<IBodyView>().TryGetPlayer(c.Player, out _)
                ? (uint)c.Skill < _t.Defs.Length && c.Xp >= 0
                    ? CommandResult.Accept : CommandResult.Reject("skills.bad-skill")
                : CommandResult.Reject("body.not-joined");
        }

        private void ExecuteTestXp(CommandContext ctx, TestSkillXpCommand c)
        {
            ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
            int i = _t.Ensure(me);
            // Zeroing first makes the command set xp to exactly c.Xp instead of adding to it,
            // while AddXp still journals the resulting level.
            _t.XpCol[i * _t.Defs.Length + c.Skill] = 0;
            AddXp(c.Player, me, i, c.Skill, c.Xp);
        }

        /// <summary>The test hooks' node for one player: the nearest node
        /// within reach, or -1.</summary>
        private int TestNode(CommandReadContext ctx, int player)
        {
            if (!ctx.View<IBodyView>().TryGetPlayer(player, out EntityId me) || !_t.Spawned) return -1;
            int i = (int)me.Index;
            IBodyView ch = ctx.View<IBodyView>();
            return NodePick.Nearest(ctx.View<IZoneView>().Zone.Nodes, _ => 1, ch.X[i], ch.Y[i], TestReachMm);
        }

        private CommandResult ValidateTestCharges(CommandReadContext ctx, TestNodeChargesCommand c)
        {
            if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
            // Charges from 0 to 9 are accepted, and only when some node lies within TestReachMm of
            // the player.
            return c.Charges is < 0 or > 9
                ? CommandResult.Reject("skills.bad-skill")
                : TestNode(ctx, c.Player) < 0 ? CommandResult.Reject("skills.no-node") : CommandResult.Accept;
        }

        private void ExecuteTestCharges(CommandContext ctx, TestNodeChargesCommand c)
        {
            ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
            int i = (int)me.Index;
            ReadOnlySpan<ZoneNode> nodes = ctx.View<IZoneView>().Zone.Nodes;
            // The same nearest-node pick as TestNode, so execution lands on the node that
            // validation found.
            int node = NodePick.Nearest(nodes, _ => 1,
                ctx.View<IBodyView>().X[i], ctx.View<IBodyView>().Y[i], TestReachMm);
            // Zero sets one charge and takes it through TakeCharge, the call a completed gather
            // makes; any other count is written directly and RespawnAt is cleared.
            if (c.Charges == 0) { _t.ChargesCol[node] = 1; _t.TakeCharge(ctx.Tick, node); }
            else { _t.ChargesCol[node] = c.Charges; _t.RespawnAt[node] = 0L; }
        }

        private static void Update(SystemContext ctx)
        {
            SkillsTable table = ctx.Write<SkillsTable>();
            // Import first, then the away sweep: a departing character's
            // delayed letter must land in the merged table before that
            // character's rows go.
            var letters = ctx.Messages<CharacterSectionMessage>();
            for (int n = 0; n < letters.Count; n++)
            {
                Envelope<CharacterSectionMessage> env = letters[n];
                if (env.Payload.Section != 9 || !ctx.Entities.IsAlive(env.Entity)) continue;
                table.Import(table.Ensure(env.Entity), env.Payload.Version, env.Payload.Bytes);
            }

            for (int i = 0; i < table.Slots; i++)
            {
                // A generation of 0 marks a free slot; otherwise the slot index and stored
                // generation rebuild the id that is checked for life.
                if (table.Gen[i] == 0) continue;
                if (!ctx.Entities.IsAlive(new EntityId((uint)i, table.Gen[i]))) table.Remove(i);
            }
        }

        private static void Watch(SystemContext ctx)
        {
            SkillsTable t = ctx.Write<SkillsTable>();
            IBodyView bodies = ctx.Read<IBodyView>();
            IHealthView health = ctx.Read<IHealthView>();
            long tick = ctx.Tick;
            for (int i = 0; i < t.Slots; i++)
            {
                // Only rows with a gather under way, and only slots the body view also holds.
                if (t.Gen[i] == 0 || t.GNode[i] < 0 || i >= bodies.SlotCount) continue;
                // A nudge moves the anchor with the body, so being pushed does not read as walking
                // off.
                if (bodies.Nudged(i, tick, out int nx, out int ny)) { t.GX[i] += nx; t.GY[i] += ny; }
                long cx = bodies.X[i] - t.GX[i], cy = bodies.Y[i] - t.GY[i];
                // The first matching cause wins: down, then moved, then depleted, then idle. Moved
                // compares squared distances, so offsets of 200 and 250 mm give 102,500, past
                // 90,000, and stop the gather.
                GatherStop? why =
                    health.IsDown(i, tick) ? GatherStop.Down
                    : cx * cx + cy * cy > 300L * 300L ? GatherStop.Moved
                    : t.ChargesCol[t.GNode[i]] <= 0 ? GatherStop.Depleted
                    : tick >= t.GUntil[i] ? GatherStop.Idle
                    : null;
                if (why is not { } stop) continue;
                t.StopRow(i);
                t.Journal.Add(new GatherStoppedEvent(bodies.PlayerAt(i), new EntityId((uint)i, t.Gen[i]), stop));
            }
            // Respawn runs after every stop check of the tick.
            t.Respawn(tick);
        }

        private static void Publish(SystemContext ctx)
        {
            SkillsTable t = ctx.Write<SkillsTable>();
            // Events leave in the order they were journaled, and clearing afterwards sends each
            // one only once.
            for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
            t.Journal.Clear();
        }
    }
}
