using System;
using System.Globalization;

namespace Calrivan.Client.Ui.Descent.Model;

using Calrivan.Protocol;
using Calrivan.World.Ports;

/// <summary>
/// What identifies a HUD frame: the inputs the view is a function of. Two frames with the same
/// key produce equal views, so the renderer can key on it instead of on the raw packets.
/// </summary>
public readonly record struct RunHudKey(
    RunStatePacket? Run,
    ObjectivePacket? Objective,
    int ParSecondsLeft,
    bool Creeping,
    int BleedOutSeconds,
    uint Self,
    bool MenuOpen);

/// <summary>Pure: the run HUD, from the facts the game already holds.</summary>
public static class RunHudRules
{
    public static RunHudKey KeyOf(
        RunStatePacket? run, ObjectivePacket? objective,
        long serverMs, int riseInMs, uint self, bool menuOpen)
    {
        // Without a run the key is the default, so every run-less frame shares one key.
        if (run is not { } r) return default;
        int parLeft = 0; bool creeping = false;
        // With no objective, or Kind None, the key keeps par 0 and no creep, matching a view
        // without an objective clock.
        if (objective is { Kind: not ObjectiveKind.None } o) Clock(o, serverMs, out parLeft, out _, out creeping);
        return new RunHudKey(r, objective, parLeft, creeping, BleedSeconds(r, riseInMs), self, menuOpen);
    }

    /// <summary>Whole seconds left on a bleeding or second-wind rise, rounded up; zero in every
    /// other life.</summary>
    private static int BleedSeconds(in RunStatePacket r, int riseInMs) =>
        r.Life is RunLife.Bleeding or RunLife.SecondWind && riseInMs > 0
            ? (riseInMs + 999) / 1000
            : 0;

    /// <summary>The objective clock: whole seconds left on par, the par verdict, and whether the
    /// creep has begun.</summary>
    private static void Clock(in ObjectivePacket o, long serverMs,
                              out int parLeft, out bool underPar, out bool creeping)
    {
        // The moment the goal was sealed, not server-now forever after.
        bool done = (o.Flags & ObjectiveFlags.Done) != 0;
        // Clamping to StartTick keeps elapsed time from going negative when the server clock reads
        // before the objective began. At 20 ms per tick, serverMs 1000 is tick 50.
        long nowTick = Math.Max(o.StartTick, serverMs / 20); // 20 ms per tick
        long endTick = done && o.DoneTick != 0 ? o.DoneTick : nowTick;
        // Example: ParTicks 3000 (60 s) with 2950 ticks elapsed leaves 50 ticks, which is 1000 ms.
        long remMs = ((long)o.ParTicks - (endTick - o.StartTick)) * 20;     // integer ms
        // Rounds away from zero on both sides, so 1 ms left shows 1 and 1 ms over shows -1.
        // Exactly zero shows 0 and, while running, does not count as under par.
        parLeft = remMs >= 0
            ? (int)((remMs + 999) / 1000)
            : -(int)((-remMs + 999) / 1000);
        // Once the goal is done the sealed verdict counts, not the running clock.
        underPar = done ? (o.Flags & ObjectiveFlags.UnderPar) != 0 : remMs > 0;
        // A CreepFromTick of zero means no creep is scheduled. A sealed goal never creeps.
        creeping = !done && o.CreepFromTick != 0 && nowTick >= o.CreepFromTick;
    }

    public static RunHudView? Of(
        RunStatePacket? run, ObjectivePacket? objective, long serverMs, int riseInMs, uint self)
    {
        if (run is not { } r) return null;
        // Catalog ids of the scars, one per slot; empty slots stay null.
        var scars = new string[6];
        // Reads exactly six modifier slots. A zero id marks an empty slot, and an id with no
        // catalog entry gets the unknown key.
        for (int i = 0; i < scars.Length; i++)
            scars[i] = r.Modifiers[i] == 0
                ? null!
                : RunCatalog.ModifierId(r.Modifiers[i]) ?? "descent.mod.unknown";
        int bleedOut = BleedSeconds(in r, riseInMs);
        // The local player is not counted among the other wisps.
        int otherWisps = r.WispCount - (r.IsWisp(self) ? 1 : 0);
        return new RunHudView(
            r.Act, r.Depth, r.LastDepth, r.Sparks, r.SecondWinds, r.Embers, r.Life,
            bleedOut, otherWisps, scars,
            objective is { } op ? Objective(op, serverMs) : null);
    }

    public static ObjectiveHudView? Objective(ObjectivePacket o, long serverMs)
    {
        if (o.Kind == ObjectiveKind.None) return null;
        bool done = (o.Flags & ObjectiveFlags.Done) != 0;
        Clock(o, serverMs, out int parLeft, out bool underPar, out bool creeping);
        // Only the first PingCount entries of Pings are copied.
        var pings = new ObjectivePoint[o.PingCount];
        for (int i = 0; i < pings.Length; i++) pings[i] = o.Pings[i];
        return new ObjectiveHudView(o.Kind, o.Progress, o.Total, done,
                                    underPar, parLeft, creeping, o.CreepWaves,
                                    (o.Flags & ObjectiveFlags.PointsKnown) != 0,
                                    (o.Flags & ObjectiveFlags.PingPlaced) != 0, pings);
    }

    /// <summary>"m:ss" from whole seconds, with a leading minus when negative.</summary>
    public static string Clock(int seconds)
    {
        int s = Math.Abs(seconds);
        var inv = CultureInfo.InvariantCulture;
        // Example: -75 gives "-1:15".
        return (seconds < 0 ? "-" : "") + (s / 60).ToString(inv)
             + ":" + (s % 60).ToString("00", inv);
    }

    /// <summary>The label key for an objective kind (`descent.objective.*`).</summary>
    public static string KindKey(ObjectiveKind kind) => "descent.objective." + kind.ToString().ToLowerInvariant();

    /// <summary>The life chip's label key — <see cref="RunLife.Standing"/> has no chip.</summary>
    public static string LifeKey(RunLife life) => life switch
    {
        RunLife.Bleeding => "descent.hud.bleeding",
        RunLife.SecondWind => "descent.hud.second_wind",
        RunLife.Wisp => "descent.hud.wisp",
        _ => "",
    };

    /// <summary>Canonical textual HUD state, read off the view so it reports what the art shows.</summary>
    public static string StateText(RunHudView? v)
    {
        // No run reports just "run=0", with none of the other fields.
        if (v is null) return "run=0";
        string objective = v.Objective is { } o
            ? $"{o.Kind.ToString().ToLowerInvariant()}:{o.Progress}/{o.Total}"
            : "none";
        return string.Create(CultureInfo.InvariantCulture,
            $"run=1 act={v.Act} depth={v.Depth}/{v.LastDepth} sparks={v.Sparks} winds={v.SecondWinds} embers={v.Embers}"
            + $" life={v.Life} bleed={v.BleedOutSeconds} wisps={v.OtherWisps} held={v.Held} objective={objective}"
            + $" done={(v.Objective?.Done == true ? 1 : 0)} par={v.Objective?.ParSecondsLeft ?? 0}"
            + $" underpar={(v.Objective?.UnderPar == true ? 1 : 0)} creep={(v.Objective?.Creeping == true ? 1 : 0)} pings={v.Objective?.Pings.Count ?? 0}");
    }
}
