using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules
{
    /// <summary>
    /// The per-character fish log, as a partial of the skills module.
    ///
    /// One row per catalogued fish, keyed entity x fish def like the skill
    /// levels; its rows ride the skills save section. Counts, bests and
    /// pity ride character files from the catch onward.
    /// </summary>
    internal sealed partial class SkillsModule : IModule
    {
        private readonly FishLogTable _log;

        private void BuildFishLog(IModuleBuilder b)
        {
            b.Table(_log);
            b.View<IFishingSection, FishLogTable>(_log);
            b.System("fish-log", Phase.Update, ImportFishLogs)
                .Reads<IBodyView>()
                .Writes<FishLogTable>()
                .Writes<SkillsTable>()
                .After("skills/update").After("bodies/integrate");
        }

        /// <summary>
        /// The character's letter carries its own section: the same delayed
        /// mail as skills, and a journal event that arrives already visible
        /// through the character view.
        /// </summary>
        private static void ImportFishLogs(SystemContext ctx)
        {
            FishLogTable log = ctx.Write<FishLogTable>();
            SkillsTable journal = ctx.Write<SkillsTable>();
            IBodyView bodies = ctx.Read<IBodyView>();
            var letters = ctx.Messages<CharacterSectionMessage>();
            for (int n = 0; n < letters.Count; n++)
            {
                Envelope<CharacterSectionMessage> env = letters[n];
                // Section 18 is the fish log's own. A letter for an entity that died before it
                // arrived is dropped rather than making a row.
                if (env.Payload.Section != 18 || !ctx.Entities.IsAlive(env.Entity)) continue;
                log.Import(env.Entity, env.Payload.Version, env.Payload.Bytes);
                // The event names a player, so it is journaled only for an entity that still has a
                // body slot.
                if (env.Entity.Index < bodies.SlotCount)
                    journal.Journal.Add(new FishLogEvent(bodies.PlayerAt((int)env.Entity.Index), env.Entity));
            }
            // Then the away sweep.
            log.Rows.PruneDead(ctx.Entities);
        }

        /// <summary>Counts the catch, keeps the personal best, counts a
        /// perfect catch, and clears the pity.</summary>
        private void LogCatch(int player, EntityId me, int fish, int sizeCm, bool perfect)
        {
            ref FishLogEntry entry = ref _log.At(me, fish);
            // A catch adds one to the count, keeps the larger size, counts a perfect catch, marks
            // the fish seen and sets its pity back to zero.
            entry = new FishLogEntry(entry.Count + 1, IntMath.Max(entry.BestCm, sizeCm), entry.Perfects + (perfect ? 1 : 0), true, 0);
            _t.Journal.Add(new FishLogEvent(player, me));
        }
    }
}
