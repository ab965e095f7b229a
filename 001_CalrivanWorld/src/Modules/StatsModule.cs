/*
 * Wires the stats module into the simulation kernel. It registers three def types, loads the
 * player stat rules into one StatTable, and exposes that table as the module's table and as three
 * views. A level-sync command and three systems then write to that same table. "update" imports
 * character sections and positive XP grants and prunes rows of dead entities; "gear" applies gear,
 * buff, attribute-point and party-sync changes; "earn" applies earned XP unless a descent is
 * active. The table's contents persist through save section 6.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed class StatsModule : IModule
{
    public const string Id = "stats";

    private readonly StatTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, 1, new[] { "descent" });

    public void Build(IModuleBuilder b)
    {
        b.DefType<StatRulesDef>("stat_rules", StatRulesDef.Parse);
        b.DefType<WeaponFamilyDef>("weapon_family", WeaponFamilyDef.Parse);
        b.DefType<AttackStepDef>("attack_step", AttackStepDef.Parse);
        // Rules are loaded while Build runs, so a DefDb that holds defs but no base:player entry
        // makes Build throw.
        _t.SetRules(RulesFrom(b.Defs));
        b.Table(_t);
        b.View<IStatView, StatTable>(_t);
        b.View<IStatsSection, StatTable>(_t);
        b.View<ILevelSyncView, StatTable>(_t);
        // Levels 0 to 50 inclusive are accepted, so 50 syncs while 51 or -1 is rejected. The
        // encoder and decoder each handle one Int32 and must change together.
        b.Command<SetLevelSyncCommand>(typeId: "hg.stats.sync",
            validate: static (ctx, c) => c.Level is >= 0 and <= 50
                ? CommandResult.Accept : CommandResult.Reject("dungeon.bad-tier"),
            execute: (_, c) => _t.Sync(c.Level),
            encode: static (w, c) => w.WriteInt32(c.Level),
            decode: static (ref SimReader r) => new SetLevelSyncCommand(r.ReadInt32()));
        b.System("update", Phase.Craft, static ctx =>
        {
            var t = ctx.Write<StatTable>();
            foreach (var m in ctx.Messages<CharacterSectionMessage>())
            {
                // Only section 3 is imported here; messages for other sections or for dead
                // entities are skipped.
                if (m.Payload.Section != 3 || !ctx.Entities.IsAlive(m.Entity)) continue;
                t.Import(t.Ensure(m.Entity), m.Payload.Version, m.Payload.Bytes, ctx.Tick);
            }
            foreach (var m in ctx.Messages<XpGrantedMessage>())
            {
                if (m.Payload.Amount <= 0 || !ctx.Entities.IsAlive(m.Entity)) continue;
                t.AddXp(t.Ensure(m.Entity), m.Payload.Amount);
            }
            // Refill runs only on ticks that are multiples of 50, e.g. 100 but not 125, while dead
            // entities' rows are dropped on every tick.
            bool tick = ctx.Tick % 50 == 0;
            foreach (var e in t.Rows)
                if (!ctx.Entities.IsAlive(e)) t.Rows.Remove(e);
                else if (tick) t.Refill((int)e.Index, ctx.Tick);
        }).Writes<StatTable>();
        b.System("gear", Phase.Statuses, static ctx =>
        {
            {
                var t = ctx.Write<StatTable>();
                foreach (var m in ctx.Messages<GearChangedMessage>())
                    if (ctx.Entities.IsAlive(m.Entity)) t.SetGear(t.Ensure(m.Entity), m.Payload.Gear);
                foreach (var m in ctx.Messages<BuffChangedMessage>())
                    if (ctx.Entities.IsAlive(m.Entity)) t.SetBuff(t.Ensure(m.Entity), m.Payload.Bonus);
                foreach (var m in ctx.Messages<AttributePointsMessage>())
                    if (ctx.Entities.IsAlive(m.Entity)) t.SetPoints(t.Ensure(m.Entity), m.Payload.Points);
                foreach (var m in ctx.Messages<PartySyncMessage>())
                    if (ctx.Entities.IsAlive(m.Entity)) t.SetPartySync(t.Ensure(m.Entity), m.Payload.Level);
            }
        }).Writes<StatTable>();
        // This system also reads the descent view and is ordered ahead of the descent module's
        // publish system.
        b.System("earn", Phase.Reactions, ctx => Earn(ctx, ctx.Write<StatTable>()))
         .Reads<IDescentView>().Writes<StatTable>().Before("descent/publish");
        b.SaveSection(6, w => _t.Write(w),
            (ref SimReader r, int v) => _t.Read(ref r, v), Array.Empty<SaveMigration>());
    }

    private static void Earn(SystemContext ctx, StatTable t)
    {
        // Nothing is earned while a descent is active
        if (ctx.Read<IDescentView>().Active) return;
        foreach (var m in ctx.Messages<XpEarnedMessage>())
            if (ctx.Entities.IsAlive(m.Entity)) t.Earn(t.Ensure(m.Entity), m.Payload, ctx.Tick);
    }

    /// <summary>
    /// The packs' <c>base:player</c> rules; flat rules when no packs are loaded.
    /// </summary>
    public static StatRulesDef RulesFrom(DefDb defs) =>
        defs.TryGet(Id, "base:player", out StatRulesDef rules) ? rules :
        defs.Count == 0 ? StatRulesDef.Flat : throw new InvalidOperationException(
            $"{Id}: the packs define no base:player");
}
