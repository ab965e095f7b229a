using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed class PartyModule : IModule
{
    public const string Id = "party";
    public ModuleManifest Manifest { get; } = new("party", 1);
    private readonly PartyTable _t = new();
    private LevelRegionDef[] _regions = System.Array.Empty<LevelRegionDef>();
    /// <summary>
    /// Scratch buffer of encoded members, kept across ticks and only grown; entries past the
    /// gathered count are stale.
    /// </summary>
    private long[] _members = System.Array.Empty<long>();

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<IPartyView, PartyTable>(_t);
        // Sets or clears an entity's party; rejected for an entity that is not alive.
        b.Command<SetPartyCommand>("hg.party.set", Validate,
            Execute, static (w, c) => { w.WriteEntity(c.Entity); w.WriteUInt32(c.PartyId); },
            static (ref SimReader r) => new SetPartyCommand(r.ReadEntity(), r.ReadUInt32()));
        // Leaving the world takes the membership.
        b.System("prune", Phase.Craft, Prune).Writes<PartyTable>();
        BuildSync(b);
        b.SaveSection(1, (w) => _t.Write(w), (ref SimReader r, int v) => _t.Read(ref r, v), System.Array.Empty<SaveMigration>());
    }

    private static CommandResult Validate(CommandReadContext ctx, SetPartyCommand c)
        => !ctx.IsPreview && !ctx.IsAlive(c.Entity) ? CommandResult.Reject("body.no-entity") : CommandResult.Accept;

    private void Execute(CommandContext ctx, SetPartyCommand c)
    {
        _t.Set(c.Entity, c.PartyId);
        // Leaving the party resets a nonzero sync to zero.
        if (c.PartyId == 0u && ctx.View<ILevelSyncView>().PartySyncOf((int)c.Entity.Index, c.Entity.Generation) != 0)
        {
            var message = new PartySyncMessage(0);
            ctx.Send(c.Entity, ref message);
        }
    }

    private static void Prune(SystemContext ctx)
    {
        ctx.Write<PartyTable>().Rows.PruneDead(ctx.Entities);
    }

    private void BuildSync(IModuleBuilder b)
    {
        // The level regions are defs of this module's collection.
        b.DefType("level_region", LevelRegionDef.Parse);
        _regions = LevelRegionDef.Ordered(b.Defs.All<LevelRegionDef>(Id));
        // Reads the clamped level, so it runs after the dead are pruned and the stats are updated;
        // in Craft, so stats/gear (Statuses) reads its message in the same tick.
        b.System("sync", Phase.Craft, Sync).Reads<PartyTable>().Reads<IBodyView>().Reads<IStatView>().Reads<ILevelSyncView>().After("party/prune").After("stats/update");
    }

    private void Sync(SystemContext ctx)
    {
        var view = ctx.Read<ILevelSyncView>();
        // Nothing is computed without level regions or while the view's sync level is nonzero.
        if (_regions.Length == 0 || view.SyncLevel != 0) return;
        var bodies = ctx.Read<IBodyView>();
        var n = Gather(ctx.Read<PartyTable>(), bodies);
        var stats = ctx.Read<IStatView>();
        int end;
        for (var g = 0; g < n; g = end)
        {
            // Rows are sorted on the encoded key with the party high, so each party is one run.
            var party = (uint)(_members[g] >> 32);
            end = g + 1;
            while (end < n && (uint)(_members[end] >> 32) == party) end++;
            for (var i = g; i < end; i++)
            {
                // The low 32 bits hold the index: party 5, index 3 encodes to 21474836483, which
                // casts back to 3.
                var index = (int)_members[i]; var gen = bodies.Generation[index];
                var level = stats.At(index, gen).Level;
                // Starts at the member's own level; the inner loop also meets the member itself,
                // so the result is the lowest level in range.
                var party_level = level;
                // Only members within the square around this body count toward the party level.
                for (var j = g; j < end; j++)
                {
                    var other = (int)_members[j];
                    // The check is per axis and inclusive, so a member exactly 96000 away on both
                    // axes still counts.
                    if (IntMath.Abs(bodies.X[other] - bodies.X[index]) > 96000 || IntMath.Abs(bodies.Y[other] - bodies.Y[index]) > 96000) continue;
                    party_level = IntMath.Min(party_level, stats.At(other, bodies.Generation[other]).Level);
                }
                var decision = PartySyncRules.Target(level, party_level, PartySyncRules.TopAt(_regions, bodies.X[index], bodies.Y[index]));
                // Only a changed decision is sent.
                if (decision != view.PartySyncOf(index, gen))
                {
                    var message = new PartySyncMessage(decision);
                    ctx.Send(new EntityId((uint)index, gen), ref message);
                }
            }
        }
    }

    // Collects the live player members as (party << 32 | index), sorted.
    private int Gather(PartyTable t, IBodyView bodies)
    {
        int n = 0;
        foreach (var e in t.Rows)
        {
            var i = (int)e.Index;
            // Skips rows whose slot is out of range, reused by a newer generation, or held by a
            // non-player body.
            if (i >= bodies.SlotCount || bodies.Generation[i] != e.Generation || bodies.Kind[i] != BodyKind.Player) continue;
            // Doubles the buffer, starting at 8 slots.
            if (n == _members.Length) System.Array.Resize(ref _members, IntMath.Max(8, n * 2));
            // Casting the index to uint keeps it from sign-extending into the party half.
            _members[n++] = ((long)t.Rows.GetOr(e, 0u) << 32) | (uint)i;
        }
        // Sorting only the used span keeps stale tail entries out of the runs Sync walks.
        var used = _members.AsSpan(0, n); used.Sort();
        return n;
    }
}
