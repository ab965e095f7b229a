/*
 * Holds the current level's run state in a single DescentTable that every part of this partial
 * class shares. Build registers that table, its views, the level and run-body commands and a
 * commit-phase import, then each part's own commands and systems, and finally a save section. A
 * level command is refused while a level is active, and it also checks and issues a nested downs
 * command. Run bodies come either from the run-body command or from character sections imported at
 * commit. Bodies that join while a camp is open get the shop at once.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Owns the current level's run state: depth and lives, the run bodies and their
/// modifiers, the camp shop, the embers, the objective and the stairs.
/// </summary>
internal sealed partial class DescentModule : IModule
{
    public const string Id = "descent";

    private readonly DescentTable _t = new();

    public ModuleManifest Manifest { get; } = new ModuleManifest(
        Id, 1, (string[])["bodies", "combat", "dungeon", "monsters", "tuning"]);

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IDescentView, DescentTable>(_t);
        b.View<IDescentSection, DescentTable>(_t);

        b.Command<RunLevelCommand>("hg.run-level",
            validate: ValidateLevel, execute: ExecuteLevel,
            encode: static (w, c) =>
            {
                w.WriteInt32(c.Act);
                w.WriteInt32(c.Depth);
                w.WriteInt32(c.LastDepth);
                w.WriteInt32(c.Sparks);
                w.WriteInt32(c.SecondWinds);
                w.WriteInt32(c.Downs.BleedOutTicks);
                w.WriteInt32(c.Downs.StandPercent);
            },
            decode: static (ref SimReader r) => new RunLevelCommand(
                r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(),
                new RunDownRules(r.ReadInt32(), r.ReadInt32())));

        b.Command<MakeRunBodyCommand>("hg.run-body",
            validate: ValidateBody, execute: ExecuteBody,
            encode: static (w, c) => { w.WriteEntity(c.Entity); w.WriteByte(c.Seat); },
            decode: static (ref SimReader r) => new MakeRunBodyCommand(r.ReadEntity(), r.ReadByte()));

        b.System("import", Phase.Commit, Import).Writes<DescentTable>();

        BuildEmbers(b);
        BuildShop(b);
        BuildLives(b);
        BuildObjective(b);
        BuildStairs(b);

        // Save section 6 writes the whole table and reads it back, passing the read version on to
        // the table.
        b.SaveSection(6,
            write: w => _t.Write(w),
            read: (ref r, v) => _t.Read(ref r, v));
    }

    private CommandResult ValidateLevel(CommandReadContext ctx, RunLevelCommand command)
    {
        if (_t.Active) return CommandResult.Reject("descent.level-set");
        if (!RunLevelRules.ActInRange(command.Act)) return CommandResult.Reject("descent.bad-level");
        if (!RunLevelRules.DepthsInRange(command.Depth, command.LastDepth))
            return CommandResult.Reject("descent.bad-level");
        if (!RunLevelRules.SparksInRange(command.Sparks)) return CommandResult.Reject("descent.bad-lives");
        if (!RunLevelRules.SecondWindsInRange(command.SecondWinds))
            return CommandResult.Reject("descent.bad-lives");
        if (!command.Downs.Valid) return CommandResult.Reject("descent.bad-downs");
        // A level passes only if the downs command that ExecuteLevel later issues would also pass.
        return ctx.Check(new RunDownsCommand(command.Downs));
    }

    private void ExecuteLevel(CommandContext ctx, RunLevelCommand c)
    {
        _t.CopyAct = c.Act;
        _t.CopyDepth = c.Depth;
        _t.CopyLastDepth = c.LastDepth;
        _t.CopySparks = c.Sparks;
        _t.CopySecondWinds = c.SecondWinds;
        // The down rules are applied by issuing their own command rather than being stored here.
        ctx.Issue(new RunDownsCommand(c.Downs));
    }

    private CommandResult ValidateBody(CommandReadContext ctx, MakeRunBodyCommand command)
    {
        // A preview skips the alive check, so an entity that does not exist yet can still be
        // checked.
        if (!ctx.IsPreview && !ctx.IsAlive(command.Entity)) return CommandResult.Reject("body.no-entity");
        if (!IsPlayerBody(ctx.View<IBodyView>(), command.Entity)) return CommandResult.Reject("descent.not-run-body");
        if (_t.IsRunBody(command.Entity)) return CommandResult.Reject("descent.already-run-body");
        // The seat is a byte, so only 0 to 3 are valid.
        if (command.Seat >= 4) return CommandResult.Reject("descent.bad-seat");
        return CommandResult.Accept;
    }

    private static bool IsPlayerBody(IBodyView bodies, EntityId entity)
    {
        int i = (int)entity.Index;
        // An index beyond the body arrays counts as not a player.
        return i < bodies.Kind.Length && bodies.Kind[i] == BodyKind.Player;
    }

    private void ExecuteBody(CommandContext ctx, MakeRunBodyCommand c)
    {
        _t.Bodies.Set(c.Entity, new RunBodyRow { Seat = c.Seat });
        if (_t.CampOpen) _t.OpenShop(c.Entity);
    }

    /// <summary>
    /// Imports each joiner's carried run state from its character section. A section for
    /// an entity that is no longer alive is dropped.
    /// </summary>
    private static void Import(SystemContext ctx)
    {
        var t = ctx.Write<DescentTable>();

        // Departed bodies and dead rows are pruned before any section is imported this tick.
        t.LeaveGone(ctx.Entities);
        t.Bodies.PruneDead(ctx.Entities);

        var msgs = ctx.Messages<CharacterSectionMessage>();
        for (int i = 0; i < msgs.Count; i++)
        {
            var m = msgs[i];
            // Only section 20 carries run state, and sections for dead entities are skipped.
            if (m.Payload.Section != 20) continue;
            if (!ctx.Entities.IsAlive(m.Entity)) continue;

            var (row, countAtImport) = DescentTable.Import(m.Payload.Bytes);
            t.Bodies.Set(m.Entity, row);
            // When a camp is open, the shop resumes from the count saved with the imported row.
            if (t.CampOpen) t.ResumeShop(m.Entity, countAtImport);

            // The imported modifiers are sent to the joiner so its totals match the row.
            if (t.Modifiers(m.Entity, out var msg)) ctx.Send(m.Entity, msg);
        }
    }
}
