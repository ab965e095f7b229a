/*
 * Serves debug commands that hurt or kill monsters, or flag a player as reviving, each gated by
 * the TestHooks tuning flag. Each command is split into a Validate step that can reject it and an
 * Execute step that acts. All of them read and write the shared HealthTable _t, indexed by the
 * body slot the body view reports. Execute methods ignore TryGetPlayer's result and rely on
 * validation of the same command having accepted it. The file also registers the warmth healing
 * system and holds the save section's version rule.
 */
using System;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed partial class CombatModule : IModule
{
    private readonly HealthTable _t = new();

    public ModuleManifest Manifest { get; } = new(
        "combat",
        1,
        new[]
        {
            "bodies",
            "cells",
            "descent",
            "dungeon",
            "loadout",
            "stats",
            "surfaces",
            "tuning",
            "zone",
        });

    private void Health(CommandContext ctx, AddHealthCommand c) => _t.Add(c.Entity, c.MaxHp);

    private void Remove(CommandContext ctx, RemoveHealthCommand c) => _t.Remove(c.Entity);

    private void Write(SimWriter w) => _t.Write(w);

    private void Read(ref SimReader r, int v) => _t.Read(ref r, v);

    private void Writes(CommandContext ctx, RunDownsCommand c) => _t.RunDown.Rules = c.Rules;

    private CommandResult ValidateTestBlow(CommandReadContext ctx, TestBlowCommand c)
    {
        // Percent outside 1..100 is rejected before the tuning flag is even checked.
        var n = c.Percent;
        if (n < 1 || n > 100) return CommandResult.Reject("monsters.bad-count");
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var idx))
            return CommandResult.Reject("body.not-joined");
        return NearestLiveMonster(bodies, (int)idx.Index, c.Species) >= 0
            ? CommandResult.Accept
            : CommandResult.Reject("combat.no-test-target");
    }

    private void ExecuteTestBlow(CommandContext ctx, TestBlowCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out var idx);
        var target = NearestLiveMonster(bodies, (int)idx.Index, c.Species);
        // The product is taken in long so that a large max HP times the percent cannot wrap. A max
        // HP of 50 at 1 percent gives 0, which IntMath.Max raises to 1.
        var blow = _t.DamageMonster(
            target,
            (int)IntMath.Max(1, (long)_t.MaxHpCol[target] * c.Percent / 100),
            ctx.Tick);
        var entity = bodies.EntityAt(target);
        _t.Journal.Add(new SwingHitEvent(
            c.Player, entity, Rewind.StateMs(ctx.Tick), blow.Dealt, blow.Killed)
            { Immune = blow.Immune });
        // Credits the dealt damage to the player's run mods before the monster is sent its died or
        // hurt message.
        _t.RunMods.CountOwn(idx, blow.Dealt);
        if (blow.Killed)
        {
            var died = new DiedMessage(idx, BodyKind.Monster) { Damage = blow.Dealt };
            ctx.Send(entity, ref died);
        }
        else
        {
            var hurt = new HurtMessage(idx) { Damage = blow.Dealt, Heavy = c.Heavy };
            ctx.Send(entity, ref hurt);
        }
    }

    private CommandResult ValidateTestKill(CommandReadContext ctx, TestKillCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out var idx))
            return CommandResult.Reject("body.not-joined");
        // With All, validation only needs some live monster in reach, searched from slot 0;
        // otherwise it needs the nearest one.
        var target = c.All
            ? NextLiveMonsterInReach(bodies, (int)idx.Index, 0)
            : NearestLiveMonster(bodies, (int)idx.Index);
        return target >= 0
            ? CommandResult.Accept
            : CommandResult.Reject("combat.no-test-target");
    }

    private void ExecuteTestKill(CommandContext ctx, TestKillCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out var idx);
        var attacker = (int)idx.Index;
        if (!c.All)
        {
            Kill(ctx, bodies, c.Player, idx, NearestLiveMonster(bodies, attacker));
            return;
        }
        // Each search resumes just past the slot last killed, so every live, non-test monster in
        // reach is killed exactly once.
        for (var i = NextLiveMonsterInReach(bodies, attacker, 0); i >= 0;
             i = NextLiveMonsterInReach(bodies, attacker, i + 1))
            Kill(ctx, bodies, c.Player, idx, i);
    }

    private void Kill(
        CommandContext ctx, IBodyView bodies, int player, EntityId attacker, int i)
    {
        // The damage reported is whatever HP the monster had left, and KillCount grows by one per
        // kill.
        var hit = _t.HpCol[i];
        _t.HpCol[i] = 0;
        _t.KillCount++;
        _t.Journal.Add(new SwingHitEvent(
            player, bodies.EntityAt(i), Rewind.StateMs(ctx.Tick), hit, true));
        var died = new DiedMessage(attacker, BodyKind.Monster) { Damage = hit };
        ctx.Send(bodies.EntityAt(i), ref died);
    }

    private int NextLiveMonsterInReach(IBodyView bodies, int a, int from)
    {
        var species = _t.Brain?.Value;
        // Compared against squared distance, so a monster 30000 units away along one axis is just
        // in reach (30000 × 30000 = 900,000,000).
        const long reachmm = 900_000_000L;
        // Scans only slots that exist in both the body view and the health table.
        var end = bodies.SlotCount < _t.Slots ? bodies.SlotCount : _t.Slots;
        for (var i = from; i < end; i++)
        {
            if (bodies.Kind[i] != BodyKind.Monster || _t.HpCol[i] <= 0) continue;
            // When no brain is present, no monster is skipped as a test monster.
            if (species != null && species.IsTestMonster(i)) continue;
            var dx = (long)bodies.X[i] - bodies.X[a];
            var dy = (long)bodies.Y[i] - bodies.Y[a];
            if (dx * dx + dy * dy <= reachmm) return i;
        }
        return -1;
    }

    private int NearestLiveMonster(IBodyView bodies, int a, uint species = 0)
    {
        // Species 0 means any species. If a species is asked for and there is no brain, ids is
        // empty, every monster is skipped and the result is -1.
        var brain = species == 0 ? null : _t.Brain?.Value;
        ReadOnlySpan<uint> ids = brain != null ? brain.Species : default;
        // Starting one above the reach bound lets only monsters within the same reach as
        // NextLiveMonsterInReach qualify. On equal distances the lowest slot wins, because ties
        // are skipped.
        var best = 900_000_001L;
        var found = -1;
        var end = bodies.SlotCount < _t.Slots ? bodies.SlotCount : _t.Slots;
        for (var i = 0; i < end; i++)
        {
            if (bodies.Kind[i] != BodyKind.Monster || _t.HpCol[i] <= 0) continue;
            if (species != 0 && (i >= ids.Length || ids[i] != species)) continue;
            var dx = (long)bodies.X[i] - bodies.X[a];
            var dy = (long)bodies.Y[i] - bodies.Y[a];
            var dd = dx * dx + dy * dy;
            if (dd >= best) continue;
            best = dd;
            found = i;
        }
        return found;
    }

    private CommandResult ValidateTestReviving(
        CommandReadContext ctx, TestRevivingCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks)
            return CommandResult.Reject("monsters.test-hooks-off");
        if (!ctx.View<IBodyView>().TryGetPlayer(c.Player, out var idx))
            return CommandResult.Reject("body.not-joined");
        if (!_t.Has(idx)) return CommandResult.Reject("combat.no-health");
        // Switching revival on requires the player to be down at this tick. Switching it off is
        // accepted whenever the player has health.
        return c.On && !_t.IsDown((int)idx.Index, ctx.Tick)
            ? CommandResult.Reject("combat.not-down")
            : CommandResult.Accept;
    }

    private void ExecuteTestReviving(CommandContext ctx, TestRevivingCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out var idx);
        _t.Revive.Reviving[(int)idx.Index] = c.On;
    }

    /// <summary>
    /// Registers warmth in the Index phase, after the combat/burns system, with write access to
    /// HealthTable.
    /// </summary>
    private static void BuildWarmth(IModuleBuilder b) => b
        .System("warmth", Phase.Index, WarmthHeals)
        .Writes<HealthTable>()
        .After("combat/burns");

    private static void WarmthHeals(SystemContext ctx)
    {
        var messages = ctx.Messages<WarmthHealMessage>();
        // Returning before Write means ticks with no heal messages never request the table for
        // writing.
        if (messages.Count == 0) return;
        var health = ctx.Write<HealthTable>();
        for (var i = 0; i < messages.Count; i++)
            health.HealStanding(messages[i].Entity, messages[i].Payload.Amount);
    }

}

internal static class CombatSection
{
    public const ushort Current = 1;
    public const ushort Oldest = 1;
    public const int Bytes = 4;

    /// <summary>
    /// Uses the saved value when it lies in 1..max, and max otherwise. For example, a saved 0 gives
    /// max, and with max 1 a saved 3 also gives 1.
    /// </summary>
    public static int Loaded(int saved, int max) =>
        saved > 0 && saved <= max ? saved : max;
}
