using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules
{
    /// <summary>
    /// Skills: XP, levels, the character's skill section, tool gathering, and
    /// the fishing branch that shares their swing meter and their lilt.
    ///
    /// Host-only. Gathering and fishing are the player's own clicks: the host
    /// judges the click against the rewind clock, grants the drop, and the
    /// result event names whether it was flawless. The command carries the
    /// client's observed time, validated like a strike. Everything else this
    /// module does is server authority — the catch, the chance of a bite —
    /// and a command only ever asks.
    /// </summary>
    internal sealed partial class SkillsModule : IModule
    {
        public const string Id = "skills";
        /// <summary>How near a test hook's player must stand to a node.</summary>
        private const int TestReachMm = 5000;
        /// <summary>Rare fish draw on their own stream beside bite, reel and snap.</summary>
        private const uint RareStream = 0x8000_0000;
        /// <summary>The treasure draw, on the bite's stream.</summary>
        private const uint TreasureStream = 0x4000_0000;
        /// <summary>Which entry of that draw, on its own, apart from whether.</summary>
        private const uint TreasureEntryStream = 0xC000_0000;
        /// <summary>A chance in 1000, the unit of content chances.</summary>
        private const int PerMille = 1000;

        private readonly SkillsTable _t = new();
        private readonly FishTable _f;
        public ModuleManifest Manifest { get; } = new(Id, 1, ["bodies", "combat", "inventory", "loadout", "monsters", "tuning", "zone"]);

        public SkillsModule()
        {
            // Order matters: the fish table is built on the skills table, and the log on the fish
            // table.
            _f = new FishTable(_t);
            _log = new FishLogTable(_f);
        }

        public void Build(IModuleBuilder b)
        {
            b.DefType("skill", new DefParser<SkillDef>(SkillDef.Parse));
            b.DefType("node_kind", new DefParser<NodeKindDef>(NodeKindDef.Parse));
            // Defs reach the table before it is registered, since its stride is the def count.
            _t.SetDefs(b.Defs);
            b.Table(_t);
            b.View<ISkillsView, SkillsTable>(_t);
            // The character sheet reads skills all day; it never orders one.
            b.View<ISkillsSection, SkillsTable>(_t);

            // The spawn command has no payload; the nodes come from the zone.
            b.Command<SpawnNodesCommand>("hg.nodes.spawn", ValidateSpawn, ExecuteSpawn,
                (_, _) => { },
                (ref SimReader _) => new SpawnNodesCommand());
            b.Command<GatherStartCommand>("hg.gather-start", ValidateStart, ExecuteStart,
                (w, c) => w.WriteInt32(c.Node),
                (ref SimReader r) => new GatherStartCommand(r.ReadInt32()));
            b.Command<GatherSwingCommand>("hg.gather-swing", ValidateSwing, ExecuteSwing,
                (w, c) => w.WriteInt64(c.ViewMs),
                (ref SimReader r) => new GatherSwingCommand { ViewMs = r.ReadInt64() });
            // The entity goes on the wire as index and generation, so ValidateAddXp can refuse a
            // body that has since been replaced.
            b.Command<AddSkillXpCommand>("hg.skill-xp", ValidateAddXp, ExecuteAddXp,
                (w, c) => { w.WriteUInt32(c.Entity.Index); w.WriteUInt32(c.Entity.Generation); w.WriteUInt32(c.Skill); w.WriteInt32(c.Xp); },
                (ref SimReader r) => new AddSkillXpCommand(
                    new EntityId(r.ReadUInt32(), r.ReadUInt32()), r.ReadUInt32(), r.ReadInt32()));
            b.Command<TestSkillXpCommand>("hg.test-skill-xp", ValidateTestXp, ExecuteTestXp,
                (w, c) => { w.WriteInt32(c.Skill); w.WriteInt32(c.Xp); },
                (ref SimReader r) => new TestSkillXpCommand(r.ReadInt32(), r.ReadInt32()));
            b.Command<TestNodeChargesCommand>("hg.test-node-charges", ValidateTestCharges, ExecuteTestCharges,
                (w, c) => w.WriteInt32(c.Charges),
                (ref SimReader r) => new TestNodeChargesCommand(r.ReadInt32()));

            b.System("update", Phase.Update, Update)
                .Writes<SkillsTable>()
                // Letters first, then the away sweep: the delayed letter of a
                // departing character must land in the merged table before
                // that character's rows go.
                .After("combat/import-character");
            // Ordered after bodies/aftermath, because the stop checks read body positions and
            // nudges.
            b.System("watch", Phase.Integrate, Watch)
                .Reads<IBodyView>()
                .Reads<IHealthView>()
                .Writes<SkillsTable>()
                .After("bodies/aftermath");
            b.System("publish", Phase.Publish, Publish)
                .Writes<SkillsTable>();

            BuildFishing(b);

            // Section 4 holds the skills rows, the fishing rows and the log together.
            b.SaveSection(4, Save, Load);
        }

        /// <summary>
        /// The module's save section: the skill rows, the fishing rows and
        /// the fish log, in that order.
        /// </summary>
        private void Save(SimWriter w)
        {
            // Save and Load must keep the same order: skills, fishing rows, then the log.
            _t.Write(w);
            _f.Write(w);
            _log.Write(w);
        }

        private void Load(ref SimReader r, int v)
        {
            _t.Read(ref r, v);
            _f.Read(ref r, v);
            _log.Read(ref r, v);
        }

        /// <summary>
        /// Content checks for skills and gathering. A sibling of
        /// <see cref="CheckFish"/>: the gathering content (node kinds, the
        /// skill set) is cross-checked against the loadout's items.
        /// </summary>
        internal static void CheckDefs(DefDb defs)
        {
            HgContent.CheckType<SkillDef>(defs, Id, "skill", d => d.Hash);
            HgContent.CheckType<NodeKindDef>(defs, Id, "node kind", d => d.Hash);
            // A set, so a duplicated skill id counts once toward the limit of 32.
            var skillIds = new HashSet<string>();
            foreach (SkillDef d in defs.All<SkillDef>(Id)) skillIds.Add(d.Id);
            // The table's stride IS the def count and its snapshot rows are one
            // byte per skill: more than that is a snapshot only its own build
            // can write, and that build dies where this one would refuse to
            // boot.
            if (skillIds.Count > 32)
                throw new SimFormatException($"content: {skillIds.Count} skills, at most 32");
            // Items are the loadout module's defs under ordinal keys. CheckFish reuses the same
            // map.
            var items = new SortedDictionary<string, ItemDef>(StringComparer.Ordinal);
            foreach (ItemDef d in defs.All<ItemDef>("loadout")) items[d.Id] = d;
            foreach (NodeKindDef d in defs.All<NodeKindDef>(Id))
            {
                if (!skillIds.Contains(d.Skill))
                    throw new SimFormatException($"content: node kind '{d.Id}' trains unknown skill '{d.Skill}'");
                // An empty tool means the node needs none.
                if (d.Tool.Length > 0 && !items.ContainsKey(d.Tool))
                    throw new SimFormatException($"content: node kind '{d.Id}' needs unknown tool '{d.Tool}'");
                foreach (NodeDrop drop in d.Drops)
                {
                    if (!items.TryGetValue(drop.ItemId, out ItemDef item))
                        throw new SimFormatException($"content: node kind '{d.Id}' drops unknown item '{drop.ItemId}'");
                    // A gathered drop grants through the inventory's stack
                    // rule: a max the item cannot stack to would refuse every
                    // strike forever, swings burn, nothing lands.
                    if (drop.Max > item.StackMax)
                        throw new SimFormatException($"content: node kind '{d.Id}' drops more '{drop.ItemId}' than one stack");
                }
            }
            CheckFish(defs, items);
        }
    }
}
