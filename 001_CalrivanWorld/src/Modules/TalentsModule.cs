/*
 * Keeps one talent table per character and is the only code that changes it: ranks, attribute
 * points, the four-slot bar, casting bound talents, and switching between two builds. Each command
 * pairs a validator with an executor. The validator reads other modules' views and rejects with a
 * reason key. The executor looks the entity up again, indexes the table directly, and then issues
 * commands or sends messages onward. Executors record each change in a journal, and Publish
 * flushes it in the view phase. Update imports saved builds from character-section messages and
 * frees the rows of entities that are no longer alive.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The single place a player's build changes: spending and refunding ranks, spending and refunding
/// attribute points, binding the bar, casting talents from it, and switching between builds.
/// Everything else is a read of this table.</summary>
///
/// <remarks>
/// All of it goes through a command. Validation reads the views this module does not write; the executors are
/// then register writes to the table and commands or messages to other modules.
/// </remarks>
internal sealed class TalentsModule : IModule
{
    public const string Id = "talents";

    /// <summary>
    /// ExecuteBind stores (byte)c.Kind into BarKind, so these two values must equal the byte values
    /// of AbilityKind.Empty and AbilityKind.Talent for Bound and Unbind to recognise bars written
    /// by a bind.
    /// </summary>
    private const byte EmptyBar = 0;
    private const byte TalentBar = 1;
    /// <summary>
    /// Sentinel that ValidateSwitch compares against SwitchReadyTick to let a build that has never
    /// been switched through without a cooldown.
    /// </summary>
    private const long NeverSwitched = -2305843009213693952L;
    /// <summary>
    /// Update imports a CharacterSectionMessage only when its payload's Section equals this number;
    /// payloads from other sections are skipped.
    /// </summary>
    private const int CharacterSection = 16;
    /// <summary>
    /// Handed to SaveSection; Read receives the stored version as v and passes it to the table's
    /// reader.
    /// </summary>
    private const int SaveVersion = 2;

    public ModuleManifest Manifest { get; } = new(Id, Version: 1,
        DependsOn: new[] { "bodies", "combat", "dungeon", "monsters", "runes", "stats", "tuning", "wallet" });

    /// <summary>
    /// This one instance is registered as the table and as both views, and the command handlers use
    /// it through the field.
    /// </summary>
    private readonly TalentTable _t = new();

    public void Build(IModuleBuilder b)
    {
        b.DefType<TalentRulesDef>("talent_rules", TalentRulesDef.Parse);
        b.DefType<TalentTreeDef>("talent_tree", TalentTreeDef.Parse);
        // BuildCasts later sizes its per-node arrays from _t.NodeList, so the table is given the
        // defs here, before those arrays are made.
        _t.SetDefs(b.Defs);
        b.Table<TalentTable>(_t);
        b.View<ITalentView, TalentTable>(_t);
        b.View<ITalentsSection, TalentTable>(_t);

        // Each encode and its decode must write and read the same fields in the same order,
        // because the decoder rebuilds the command from that byte stream alone.
        b.Command<TalentRankCommand>(
            "hg.talent-rank",
            ValidateRank, ExecuteRank,
            encode: static (w, c) => w.WriteUInt32(c.Node),
            decode: static (ref SimReader r) => new TalentRankCommand(r.ReadUInt32()));

        b.Command<TalentRefundCommand>(
            "hg.talent-refund",
            ValidateRefund, ExecuteRefund,
            encode: static (w, c) => w.WriteUInt32(c.Node),
            decode: static (ref SimReader r) => new TalentRefundCommand(r.ReadUInt32()));

        b.Command<AttributeSpendCommand>(
            "hg.attribute-spend",
            ValidateSpend, ExecuteSpend,
            encode: static (w, c) => w.WriteByte((byte)c.Attribute),
            decode: static (ref SimReader r) => new AttributeSpendCommand((CoreAttribute)r.ReadByte()));

        b.Command<AttributeRefundCommand>(
            "hg.attribute-refund",
            ValidateAttrRefund, ExecuteAttrRefund,
            encode: static (w, c) => w.WriteByte((byte)c.Attribute),
            decode: static (ref SimReader r) => new AttributeRefundCommand((CoreAttribute)r.ReadByte()));

        b.Command<AbilityBindCommand>(
            "hg.ability-bind",
            ValidateBind, ExecuteBind,
            encode: static (w, c) => { w.WriteByte(c.BarSlot); w.WriteByte((byte)c.Kind); w.WriteUInt32(c.Value); },
            decode: static (ref SimReader r) => new AbilityBindCommand(r.ReadByte(), (AbilityKind)r.ReadByte(), r.ReadUInt32()));

        BuildCasts(b);

        b.Command<BuildSwitchCommand>(
            "hg.build-switch",
            ValidateSwitch, ExecuteSwitch,
            encode: static (w, c) => w.WriteByte(c.Slot),
            decode: static (ref SimReader r) => new BuildSwitchCommand(r.ReadByte()));

        b.Command<TestLevelCommand>("hg.test-level",
            ValidateTestLevel, ExecuteTestLevel,
            static (w, c) => w.WriteInt32(c.Level),
            static (ref SimReader r) => new TestLevelCommand(r.ReadInt32()));

        // The admin console's level command: the same RaiseLevel rule without the test-hook gate.
        b.Command<AdminLevelCommand>("hg.admin-level",
            ValidateAdminLevel, ExecuteAdminLevel,
            static (w, c) => w.WriteInt32(c.Level),
            static (ref SimReader r) => new AdminLevelCommand(r.ReadInt32()));

        // Runs after stats/update, so the level passed to Import is the one stats computed this
        // tick.
        b.System("update", Phase.Craft, Update).Reads<IStatView>().Writes<TalentTable>().After("stats/update");
        b.System("publish", Phase.View, Publish).Writes<TalentTable>();

        b.SaveSection(SaveVersion, Write, Read);
    }

    private void BuildCasts(IModuleBuilder b)
    {
        // Checks content when the module is built: every node with a Cast must name a usable rune,
        // or Build throws before any command runs.
        var book = new RuneBook(b.Defs.All<RuneDef>("runes"));
        // Both arrays run parallel to NodeList and are indexed by node index. CastOf stays null
        // for a node with no Cast, which Bound treats as not castable.
        _t.CastOf = new RuneDef[_t.NodeList.Length];
        _t.CastWeapon = new string[_t.NodeList.Length];
        var weapons = CastWeapons(b.Defs);
        for (int n = 0; n < _t.NodeList.Length; n++)
        {
            // weapons is indexed by trees sorted by ordinal Id, so TreeIndex must number the trees
            // in that same order. A node marked AnyWeapon gets null, which skips the weapon check.
            _t.CastWeapon[n] = _t.NodeList[n].Def.AnyWeapon ? null : weapons[_t.NodeList[n].TreeIndex];
            var cast = _t.NodeList[n].Def.Cast;
            if (cast == null) continue;
            var rune = book.Of(ContentId.Hash(cast));
            if (rune == null || !rune.TalentCastable || rune.Family != "any")
                throw new InvalidOperationException(
                    $"talents: node {_t.NodeList[n].Def.Id} casts {cast}, which is no landing or healing rune of family any");
            _t.CastOf[n] = rune;
        }

        b.Command<TalentCastCommand>(
            "hg.talent-cast",
            ValidateCast, ExecuteCast,
            encode: static (w, c) => { w.WriteByte(c.BarSlot); w.WriteInt64(c.ViewMs); c.Aim.Write(w); },
            decode: static (ref SimReader r) => new TalentCastCommand(r.ReadByte()) { ViewMs = r.ReadInt64(), Aim = CastAim.Read(ref r) });
    }

    private static string?[] CastWeapons(DefDb defs)
    {
        var trees = new List<TalentTreeDef>(defs.All<TalentTreeDef>(Id));
        // Ordinal sorting makes each tree's index independent of the order the def database
        // enumerates them in.
        trees.Sort(static (x, y) => string.CompareOrdinal(x.Id, y.Id));
        var families = defs.All<WeaponFamilyDef>("stats");
        var weapons = new string?[trees.Count];
        for (int i = 0; i < trees.Count; i++)
        {
            var weapon = trees[i].CastWeapon;
            weapons[i] = weapon;
            if (weapon == null) continue;
            bool found = false;
            // The loop keeps scanning after a match; one family with the same Id and a non-null
            // Moveset is enough.
            foreach (var family in families) found |= family.Id == weapon && family.Moveset != null;
            if (!found)
                throw new InvalidOperationException(
                    $"talents: tree {trees[i].Id} is cast with {weapon}, which is no weapon family with a moveset");
        }
        return weapons;
    }

    /// <summary>
    /// Returns the node index bound at a bar of the active build, or -1 with rank 0. Failing cases
    /// are a bar outside 0..3, no row, a bar that is not a talent, an unknown or non-castable node,
    /// or rank 0.
    /// </summary>
    private int Bound(EntityId e, int bar, out int rank)
    {
        rank = 0;
        int i = (int)e.Index;
        // Casting to uint makes a negative bar fail the same >= 4 test.
        if ((uint)bar >= 4u || !_t.Has(i, e.Generation)) return -1;
        int s = _t.ActiveCol[i];
        int r = TalentTable.BarAt(i, s, bar);
        if (_t.BarKind[r] != TalentBar) return -1;
        int n = _t.NodeIndex(_t.BarValue[r]);
        if (n < 0 || _t.CastOf[n] == null) return -1;
        rank = _t.RankCol[_t.RankAt(i, s, n)];
        return rank > 0 ? n : -1;
    }

    private CommandResult ValidateCast(CommandReadContext ctx, TalentCastCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var e)) return CommandResult.Reject("body.not-joined");
        var hp = ctx.View<IHealthView>();
        int i = (int)e.Index;
        if (i >= hp.MaxHp.Length || hp.MaxHp[i] == 0) return CommandResult.Reject("combat.no-health");

        int n = Bound(e, c.BarSlot, out _);
        if (n < 0) return CommandResult.Reject("talent.unbound");
        // ReadyCol is flat, entity index times node count plus node. It has no build slot, so a
        // node's cooldown is shared by both builds.
        if (ctx.Tick < _t.ReadyCol[i * _t.NodeList.Length + n]) return CommandResult.Reject("talent.cast-cooldown");

        var actions = hp.Actions(i, ctx.Tick);
        if (!TalentTreeDef.CastWeaponFits(_t.CastWeapon[n], in actions)) return CommandResult.Reject("talent.weapon");

        bool dodging = i < bodies.DodgeUntilTick.Length && bodies.DodgeUntilTick[i] > ctx.Tick;
        var rune = _t.CastOf[n];
        // A Lifeline rune is only castable when TalentTargets finds a downed character within the
        // rune's reach.
        if (rune.Effect == RuneEffect.Lifeline && TalentTargets.NearestDowned(bodies, hp, i, rune.ReachMm, ctx.Tick) < 0)
            return CommandResult.Reject("talent.no-target");

        // Only Focus is copied from the rune module's state; the other RuneState fields keep their
        // defaults for the refusal check.
        var state = new RuneState { Focus = ctx.View<IRuneView>().StateOf(e).Focus };
        var refusal = PlayerActions.RuneRefusal(in actions, in state, ctx.Tick, 0, rune, dodging);
        return refusal == null ? CommandResult.Accept : CommandResult.Reject(refusal);
    }

    private void ExecuteCast(CommandContext ctx, TalentCastCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        // Bound is run again because the validator's result is not kept; after acceptance it
        // returns a valid node and its current rank.
        int n = Bound(e, c.BarSlot, out var rank);
        var rune = _t.CastOf[n];
        // For example, a cast at tick 1000 with CooldownTicks 60 stamps 1060, so ValidateCast
        // rejects this node until the tick reaches 1060.
        _t.ReadyCol[(int)e.Index * _t.NodeList.Length + n] = ctx.Tick + rune.CooldownTicks;
        // The focus cost, the rune start and the work lock are handed to other modules as
        // commands, each carrying the rank at cast time.
        ctx.Issue(new TalentFocusCommand(e, c.Player, rune.Hash, rune.FocusCost) { Rank = (byte)rank, Aim = c.Aim });
        ctx.Issue(new RuneStartCommand(e, c.Player, rune.Hash, c.ViewMs) { Rank = (byte)rank, Aim = c.Aim });
        ctx.Issue(new SetWorkCommand(e, WorkKind.Rune, ctx.Tick + rune.CastTicks));
    }

    private static CommandResult ValidateTestLevel(CommandReadContext ctx, TestLevelCommand c)
        => ctx.View<ITuningView>().Tuning.TestHooks
            ? ValidateLevel(ctx, c.Player, c.Level) : CommandResult.Reject("monsters.test-hooks-off");

    private static void ExecuteTestLevel(CommandContext ctx, TestLevelCommand c) => RaiseLevel(ctx, c.Player, c.Level);

    private static CommandResult ValidateAdminLevel(CommandReadContext ctx, AdminLevelCommand c)
        => ValidateLevel(ctx, c.Player, c.Level);

    private static void ExecuteAdminLevel(CommandContext ctx, AdminLevelCommand c) => RaiseLevel(ctx, c.Player, c.Level);

    private static CommandResult ValidateLevel(CommandReadContext ctx, int player, int level)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out _))
            return CommandResult.Reject("body.not-joined");
        // Subtracting one and comparing as uint accepts levels 1 through 50. Level 0 and negative
        // levels wrap to large values and are rejected.
        return (uint)(level - 1) < 50u ? CommandResult.Accept : CommandResult.Reject("talent.bad");
    }

    /// <summary>Level a character up to <paramref name="level"/> by sending it the XP that buys it.</summary>
    /// <remarks>Sends only the shortfall; a character already at or past the level gets nothing.</remarks>
    private static void RaiseLevel(CommandContext ctx, int player, int level)
    {
        ctx.View<IBodyView>().TryGetPlayer(player, out var e);
        var stats = ctx.View<IStatView>();
        var b = stats.At((int)e.Index, e.Generation);
        // For example, at level 3 with 40 XP, a target of 5 gives -40 + XpToNext(3) + XpToNext(4).
        // When the target is at or below the current level, the loop adds nothing and due stays at
        // -Xp.
        var due = -b.Xp;
        for (int l = b.Level; l < level; l++) due += stats.XpToNext(l);
        if (due > 0) ctx.Send(e, new XpGrantedMessage(due, 0));
    }

    /// <summary>
    /// Returns null when the build may be edited, otherwise the first reason key that applies. The
    /// checks run in order: not joined, no health, down, dungeon active, in fight or targeted.
    /// </summary>
    private static string? Editable(CommandReadContext ctx, int player, out EntityId e)
    {
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out e)) return "body.not-joined";
        var hp = ctx.View<IHealthView>();
        var s = (int)e.Index;
        if (s >= hp.MaxHp.Length || hp.MaxHp[s] == 0) return "combat.no-health";
        if (hp.IsDown(s, ctx.Tick)) return "combat.down";

        // The two states a build must not be edited in, and the two ways either of them shows.
        var d = ctx.View<IDungeonView>();
        if (d.Active) return "talent.in-dungeon";
        var runes = ctx.View<IRuneView>();
        // Being the target of any brain counts as being in a fight, even when the rune module does
        // not report one.
        if (runes.InFight(e, ctx.Tick) || Targeted(ctx.View<IBrainView>(), e)) return "talent.in-fight";
        return null;
    }

    private static bool Targeted(IBrainView brain, EntityId me)
    {
        var targets = brain.Target;
        // A linear scan over every brain target; the first match ends it.
        for (int i = 0; i < targets.Length; i++) if (targets[i] == me) return true;
        return false;
    }

    private static int LevelOf(CommandReadContext ctx, EntityId e)
        => ctx.View<IStatView>().At((int)e.Index, e.Generation).Level;

    private int ActiveOf(EntityId e) => _t.ActiveSlot(e);

    /// <summary>
    /// Events are only queued here; Publish sends them in the view phase.
    /// </summary>
    private void Note(int player, EntityId e, TalentChange what, uint subject, int value)
        => _t.Journal.Add(new TalentChangedEvent(player, e, what, subject, value));

    private void SendPoints(CommandContext ctx, EntityId e, int i)
    {
        // Always sends the spread of the active build, so the stats module sees the points of
        // whichever build is live.
        ctx.Send(e, new AttributePointsMessage(_t.SpreadOf(i, _t.ActiveCol[i])));
    }

    private CommandResult ValidateRank(CommandReadContext ctx, TalentRankCommand c)
    {
        var editable = Editable(ctx, c.Player, out var e);
        if (editable != null) return CommandResult.Reject(editable);

        int n = _t.NodeIndex(c.Node);
        if (n < 0) return CommandResult.Reject("talent.unknown");
        var node = _t.NodeList[n].Def;
        if (node.Hidden) return CommandResult.Reject("talent.unknown");

        var rules = _t.RulesDef;
        int tier = node.Tier;
        // Tiers are 1-based: TierLevels[tier - 1] is the level a tier opens at, and a tier past
        // the end of the list reads as an unknown node.
        if (tier > rules.TierLevels.Count) return CommandResult.Reject("talent.unknown");

        int level = LevelOf(ctx, e);
        if (level < rules.TierLevels[tier - 1]) return CommandResult.Reject("talent.level");

        int i = (int)e.Index;
        int s = ActiveOf(e);
        // No row until something is spent into this build; a character without one reads as zero everywhere.
        bool built = _t.Has(i, e.Generation);
        // A character with no row has rank 0 and has spent nothing, so its first rank is judged
        // from zeros before ExecuteRank creates the row.
        int rank = built ? _t.RankCol[_t.RankAt(i, s, n)] : 0;
        if (rank >= node.Ranks) return CommandResult.Reject("talent.rank");

        int below = built ? _t.SpentBelow(i, s, _t.NodeList[n].TreeIndex, tier, -1) : 0;
        // Points already spent in the same tree below this tier must reach the tier's TierPoints
        // entry before its nodes can be ranked.
        if (below < rules.TierPoints[tier - 1]) return CommandResult.Reject("talent.gate");

        int spent = built ? _t.Spent(i, s) : 0;
        // Accepts while the active build has spent fewer points than TalentPointsAt allows for the
        // character's level, which leaves room for one more rank.
        return spent < rules.TalentPointsAt(level) ? CommandResult.Accept : CommandResult.Reject("talent.no-points");
    }

    private void ExecuteRank(CommandContext ctx, TalentRankCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        // Ensure creates the row on first spend; Validate only read through Has.
        int i = _t.Ensure(e);
        int s = _t.ActiveCol[i];
        int n = _t.NodeIndex(c.Node);
        int r = _t.RankAt(i, s, n);
        _t.RankCol[r]++;
        // The journal records the new rank, not the change in rank.
        Note(c.Player, e, TalentChange.Rank, c.Node, _t.RankCol[r]);
    }

    private CommandResult ValidateRefund(CommandReadContext ctx, TalentRefundCommand c)
    {
        var editable = Editable(ctx, c.Player, out var e);
        if (editable != null) return CommandResult.Reject(editable);

        int n = _t.NodeIndex(c.Node);
        if (n < 0) return CommandResult.Reject("talent.unknown");
        int i = (int)e.Index;
        int s = ActiveOf(e);
        if (!_t.Has(i, e.Generation) || _t.RankCol[_t.RankAt(i, s, n)] == 0)
            return CommandResult.Reject("talent.rank");
        if (!_t.GatesHold(i, s, n)) return CommandResult.Reject("talent.gate");
        // The fee check comes last, so the wallet is only queried once the build itself allows the
        // refund.
        return Fee(ctx, e, c.Node);
    }

    /// <summary>
    /// Check asks the wallet to validate the take without performing it. The executor issues the
    /// same command through PayFee, so both sides charge one flat fee per refunded point.
    /// </summary>
    private CommandResult Fee(CommandReadContext ctx, EntityId e, uint subject)
        => _t.RulesDef.RefundFeePerPoint == 0
            ? CommandResult.Accept
            : ctx.Check(new CoinsTakeCommand(e, _t.RulesDef.RefundFeePerPoint, CoinReason.Respec, subject));

    private void PayFee(CommandContext ctx, EntityId e, uint subject)
    {
        if (_t.RulesDef.RefundFeePerPoint > 0)
            ctx.Issue(new CoinsTakeCommand(e, _t.RulesDef.RefundFeePerPoint, CoinReason.Respec, subject));
    }

    private void ExecuteRefund(CommandContext ctx, TalentRefundCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        int i = (int)e.Index;
        int s = _t.ActiveCol[i];
        int n = _t.NodeIndex(c.Node);
        int r = _t.RankAt(i, s, n);
        _t.RankCol[r]--;
        // A node at zero rank leaves every bar that casts it in this build, so a bind never
        // outlives the talent it names.
        if (_t.RankCol[r] == 0) Unbind(i, s, c.Node);
        PayFee(ctx, e, c.Node);
        Note(c.Player, e, TalentChange.Refund, c.Node, _t.RankCol[r]);
    }

    /// <summary>
    /// Only the given build's four bars are cleared; the other build keeps its binds.
    /// </summary>
    private void Unbind(int i, int s, uint node)
    {
        // Unlearning an ability empties every bar of this build that casts it.
        for (int k = 0; k < 4; k++)
        {
            int r = TalentTable.BarAt(i, s, k);
            if (_t.BarKind[r] != TalentBar || _t.BarValue[r] != node) continue;
            _t.BarKind[r] = EmptyBar;
            _t.BarValue[r] = 0;
        }
    }

    private CommandResult ValidateSpend(CommandReadContext ctx, AttributeSpendCommand c)
    {
        var editable = Editable(ctx, c.Player, out var e);
        if (editable != null) return CommandResult.Reject(editable);
        // Only attributes 0..3 are accepted; any higher byte is rejected.
        if ((byte)c.Attribute > 3) return CommandResult.Reject("talent.bad");

        int i = (int)e.Index;
        // Total counts every point banked in the active build; the next point is allowed while it
        // stays below the level's allowance.
        int banked = _t.Has(i, e.Generation) ? _t.SpreadOf(i, ActiveOf(e)).Total : 0;
        return banked < _t.RulesDef.AttributePointsAt(LevelOf(ctx, e))
            ? CommandResult.Accept : CommandResult.Reject("talent.no-points");
    }

    private void ExecuteSpend(CommandContext ctx, AttributeSpendCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        int i = _t.Ensure(e);
        // AttrAt computes the flat position of one attribute of one build for this entity.
        int j = TalentTable.AttrAt(i, _t.ActiveCol[i], (byte)c.Attribute);
        _t.AttrCol[j]++;
        SendPoints(ctx, e, i);
        Note(c.Player, e, TalentChange.AttributeSpend, (byte)c.Attribute, _t.AttrCol[j]);
    }

    private CommandResult ValidateAttrRefund(CommandReadContext ctx, AttributeRefundCommand c)
    {
        var editable = Editable(ctx, c.Player, out var e);
        if (editable != null) return CommandResult.Reject(editable);
        if ((byte)c.Attribute > 3) return CommandResult.Reject("talent.bad");

        int i = (int)e.Index;
        if (!_t.Has(i, e.Generation) || _t.SpreadOf(i, ActiveOf(e))[c.Attribute] == 0)
            return CommandResult.Reject("talent.rank");
        return Fee(ctx, e, (byte)c.Attribute);
    }

    private void ExecuteAttrRefund(CommandContext ctx, AttributeRefundCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        int i = (int)e.Index;
        int j = TalentTable.AttrAt(i, _t.ActiveCol[i], (byte)c.Attribute);
        // The validator has already confirmed this count is above zero, so the decrement cannot go
        // negative.
        _t.AttrCol[j]--;
        PayFee(ctx, e, (byte)c.Attribute);
        SendPoints(ctx, e, i);
        Note(c.Player, e, TalentChange.AttributeRefund, (byte)c.Attribute, _t.AttrCol[j]);
    }

    private CommandResult ValidateBind(CommandReadContext ctx, AbilityBindCommand c)
    {
        var editable = Editable(ctx, c.Player, out var e);
        if (editable != null) return CommandResult.Reject(editable);
        if (c.BarSlot >= 4) return CommandResult.Reject("talent.bad");

        switch (c.Kind)
        {
            case AbilityKind.Empty:
                return c.Value == 0 ? CommandResult.Accept : CommandResult.Reject("talent.bad");
            case AbilityKind.RuneSocket:
                // The value is a socket number; which rune sits in the socket is the rune module's command.
                return c.Value is <= 2 ? CommandResult.Accept : CommandResult.Reject("talent.bad");
            case AbilityKind.Talent:
                int n = _t.NodeIndex(c.Value);
                // Only Active nodes can be bound, and the node must have a rank in the active
                // build.
                if (n < 0 || _t.NodeList[n].Def.Kind != TalentNodeKind.Active)
                    return CommandResult.Reject("talent.bad");
                return _t.Rank(e, ActiveOf(e), c.Value) > 0
                    ? CommandResult.Accept : CommandResult.Reject("talent.rank");
            default:
                return CommandResult.Reject("talent.bad");
        }
    }

    private void ExecuteBind(CommandContext ctx, AbilityBindCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        int i = _t.Ensure(e);
        int r = TalentTable.BarAt(i, _t.ActiveCol[i], c.BarSlot);
        // The kind is stored as its raw byte, and Bound and Unbind compare that byte against
        // EmptyBar and TalentBar.
        _t.BarKind[r] = (byte)c.Kind;
        _t.BarValue[r] = c.Value;
        Note(c.Player, e, TalentChange.Bind, c.BarSlot, (int)c.Value);
    }

    private CommandResult ValidateSwitch(CommandReadContext ctx, BuildSwitchCommand c)
    {
        var editable = Editable(ctx, c.Player, out var e);
        if (editable != null) return CommandResult.Reject(editable);
        // Only slots 0 and 1 exist, and switching to the slot that is already active is rejected.
        if (c.Slot >= 2 || c.Slot == ActiveOf(e)) return CommandResult.Reject("talent.bad");
        // A build that was never switched has no cooldown stamped at all.
        long ready = _t.SwitchReadyTick(e);
        return ready == NeverSwitched || ctx.Tick >= ready
            ? CommandResult.Accept : CommandResult.Reject("talent.cooldown");
    }

    private void ExecuteSwitch(CommandContext ctx, BuildSwitchCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var e);
        int i = _t.Ensure(e);
        _t.ActiveCol[i] = c.Slot;
        _t.SwitchedAt[i] = ctx.Tick;
        // The points are re-sent after the switch so the stats module picks up the newly active
        // build's spread.
        SendPoints(ctx, e, i);
        Note(c.Player, e, TalentChange.Switch, c.Slot, c.Slot);
    }

    private static void Update(SystemContext ctx)
    {
        var t = ctx.Write<TalentTable>();
        var stats = ctx.Read<IStatView>();

        // Builds arrive with the character's saved sections; a character that carries none gets no row here.
        var msgs = ctx.Messages<CharacterSectionMessage>();
        for (int i = 0; i < msgs.Count; i++)
        {
            var m = msgs[i];
            if (m.Payload.Section != CharacterSection || !ctx.Entities.IsAlive(m.Entity)) continue;
            // Ensure returns the row index, which the next line also passes to stats.At as the
            // entity's index.
            int s = t.Ensure(m.Entity);
            t.Import(s, m.Payload.Version, m.Payload.Bytes, ctx.Tick, stats.At(s, m.Entity.Generation).Level);
            ctx.Send(m.Entity, new AttributePointsMessage(t.SpreadOf(s, t.ActiveCol[s])));
        }

        // A body that is gone frees its row. The table keys on the entity's slot, so a row outliving its body
        // would hand the next entity at that slot the previous one's build.
        for (int s = 0; s < t.Slots; s++)
            if (t.Gen[s] != 0 && !ctx.Entities.IsAlive(new EntityId((uint)s, t.Gen[s]))) t.Remove(s);
    }

    /// <summary>
    /// Publish runs in the view phase, after the command handlers have queued this tick's journal
    /// entries.
    /// </summary>
    private static void Publish(SystemContext ctx)
    {
        var t = ctx.Write<TalentTable>();
        // Now is stamped so readers of the table in this phase see the current tick.
        t.Now = ctx.Tick;
        for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        // Clearing after publishing means each change event goes out exactly once.
        t.Journal.Clear();
    }

    /// <summary>
    /// Saving and loading are delegated entirely to the table; SaveVersion is what Read sees as v.
    /// </summary>
    private void Write(SimWriter w) => _t.Write(w);
    private void Read(ref SimReader r, int v) => _t.Read(ref r, v);
}
