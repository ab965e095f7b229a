using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// A boss's moves: a sequence of scripted moves, each naming an attack role and a
// block, optionally timed, phased or tied to the boss's meter, arenas and marks.
// Resolve checks the script against the attack roles and the boss block.
public sealed record BossScript(bool Rooted, BossScriptMove[] Moves)
{
    public const string Volley = "volley";
    public const string BloomChannel = "bloom_channel";
    public const string Charge = "charge";
    public const string RootLanes = "root_lanes";
    public const string Douse = "douse";
    public const string RotSeeds = "rot_seeds";
    public const string Heartrot = "heartrot";
    public const string Eruption = "eruption";
    public static readonly string[] Blocks =
        { Volley, BloomChannel, Charge, RootLanes, Douse, RotSeeds, Heartrot, Eruption };

    // The blocks that only a room script with fire may use.
    public static readonly string[] RoomBlocks =
        { RootLanes, Douse, RotSeeds, Heartrot, Eruption };

    public const int MaxLanes = 2;
    public const int Clocks = 6;            // at most this many timed moves
    public const int MaxMoves = 16;         // at most this many moves in a script

    // The clock number for a timed move: the count of timed moves before it;
    // -1 for a move that is not timed.
    public int TimedClock(int move)
    {
        // A move is timed when either tick field is set, the same test Resolve counts against
        // Clocks. For moves timed, untimed, timed the clocks are 0, -1, 1, so they stay below
        // Clocks.
        if (Moves[move].IntervalTicks == 0 && Moves[move].FirstAfterTicks == 0) return -1;
        var n = 0;
        for (var j = 0; j < move; j++)
            if (Moves[j].IntervalTicks > 0 || Moves[j].FirstAfterTicks > 0) n++;
        return n;
    }

    // The attack role index of PhaseMove (set by Resolve), or -1.
    public int PhaseMoveIndex { get; init; } = -1;

    public bool UsesPhases
    {
        // FirstAfterTicks counts as phase use too, so Resolve rejects it without a boss block.
        get { foreach (var m in Moves) if (m.Phase > 0 || m.FirstAfterTicks > 0) return true; return false; }
    }

    public void WriteCanonical(SimWriter w)
    {
        // The field order and the marker bytes make up the canonical form. Reordering or
        // renumbering changes every encoded script.
        w.WriteByte((byte)(Rooted ? 1u : 0u));
        w.WriteInt32(Moves.Length);
        foreach (var m in Moves) m.WriteCanonical(w);
        // Room or a phase move adds the 192 section. A null PhaseMove is written as an empty
        // string, and Fire adds bytes only when set.
        if (Room || PhaseMove != null)
        {
            w.WriteByte(192);
            w.WriteString(PhaseMove ?? "");
            Fire?.WriteCanonical(w);
        }
        if (Steering != null) { w.WriteByte(195); w.WriteString(Steering); }
    }

    // Move index of block b, or -1.
    public int BlockMove(string block)
    {
        // The first matching move wins. Resolve allows at most one charge, so ChargeMove is
        // unambiguous.
        for (var i = 0; i < Moves.Length; i++) if (Moves[i].Block == block) return i;
        return -1;
    }

    // Move index of the charge block (set by Resolve), or -1.
    public int ChargeMove { get; init; } = -1;
    public bool Room { get; init; }
    public string? PhaseMove { get; init; }
    public BossFire? Fire { get; init; }
    public string? Steering { get; init; }

    // The moves and the words a script may read, checked against the attack
    // roles and the boss block.
    public BossScript Resolve(string id, IReadOnlyList<string> roles, BossBlocks? boss)
    {
        if (Moves.Length == 0 || Moves.Length > MaxMoves)
            throw new FormatException($"species {id}: script needs 1 to {MaxMoves} moves");
        if (Fire is { } f && boss?.ArenaRole(f.Role) == null)
            throw new FormatException($"species {id}: script fire names no boss arena role '{f.Role}'");
        var resolved = new BossScriptMove[Moves.Length];
        for (var i = 0; i < Moves.Length; i++)
        {
            var m = Moves[i];
            var at = $"species {id}: script move '{m.Role}'";
            // Without a boss block every move must stay in phase 1 or below.
            var phases = boss?.LastPhase ?? 1;
            var ri = RoleOf(roles, m.Role);
            if (ri < 0) throw new FormatException(at + " names no attack role (" + string.Join(", ", roles) + ")");
            if (m.Phase > phases) throw new FormatException($"{at} phase {m.Phase} is past its last phase");
            if (m.Block == BloomChannel && boss?.Meter == null)
                throw new FormatException($"species {id}: script block {BloomChannel} needs a boss break_meter");
            var open = m.ArenaRole;
            if (open != null && boss?.ArenaRole(open) == null)
                throw new FormatException(at + " names no boss arena role '" + open + "'");
            if (m.MeterOpen && boss?.Meter == null)
                throw new FormatException(at + " needs a boss break_meter for meter_broken");
            if (m.UntilPhase > phases)
                throw new FormatException($"{at} until_phase {m.UntilPhase} is past its last phase");
            ResolveBlockMove(id, m, boss);
            var ti = m.Then == null ? -1 : RoleOf(roles, m.Then);
            if (m.Then != null && ti < 0)
                throw new FormatException(at + " then '" + m.Then + "' names no attack role");
            // The resolved copy only adds indices, so the counts below can still read the
            // unresolved Moves.
            resolved[i] = m with { RoleIndex = ri, ThenIndex = ti };
        }
        var timed = 0;
        var skips = 0;
        var charges = 0;
        foreach (var m in Moves)
        {
            if (m.IntervalTicks > 0 || m.FirstAfterTicks > 0) timed++;
            if (m.SkipEvery > 0) skips++;
            if (m.Block == Charge) charges++;
        }
        if (timed > Clocks)
            throw new FormatException($"species {id}: script has {timed} timed moves, at most {Clocks}");
        if (boss == null && UsesPhases)
            throw new FormatException($"species {id}: script phases and first_after_ticks need a boss block");
        // Only one turn counter exists, so a second skipping move has nothing to count on.
        if (skips > 1)
            throw new FormatException($"species {id}: at most one script move skips (one turn counter)");
        var phaseMove = PhaseMove == null ? -1 : RoleOf(roles, PhaseMove);
        if (PhaseMove != null && phaseMove < 0)
            throw new FormatException($"species {id}: script phase_move '{PhaseMove}' names no attack role");
        if (PhaseMove != null && (boss?.Phases.Length ?? 0) == 0)
            throw new FormatException($"species {id}: script phase_move needs boss phases");
        if (Room && (!Rooted || boss == null))
            throw new FormatException($"species {id}: a room script is rooted and needs a boss block");
        if (charges > 1)
            throw new FormatException($"species {id}: at most one script move charges (one run)");
        // This returns a new script and leaves this one unresolved. PhaseMoveIndex is an attack
        // role index, while ChargeMove is a move index.
        return this with
        {
            Moves = resolved,
            PhaseMoveIndex = phaseMove,
            ChargeMove = BlockMove(Charge),
        };
    }

    static int RoleOf(IReadOnlyList<string> roles, string role)
    {
        // Ordinal comparison is used, and with duplicate roles the first one wins.
        for (var i = 0; i < roles.Count; i++) if (roles[i] == role) return i;
        return -1;
    }

    // A block's own checks: room blocks need a room script with fire, and blocks
    // that read the boss's meter, reserve, mark or enrage need the boss to have them.
    void ResolveBlockMove(string id, BossScriptMove m, BossBlocks? boss)
    {
        var at = $"species {id}: script move '{m.Role}'";
        if (Array.IndexOf(RoomBlocks, m.Block) >= 0 && (!Room || Fire == null))
            throw new FormatException(at + ": block " + m.Block + " needs a room script with fire");
        if (m.Block == Heartrot && boss?.Meter == null)
            throw new FormatException(at + ": block heartrot needs a boss break_meter");
        // Block rot_seeds and Reserve come together or not at all.
        if ((m.Block == RotSeeds) != (m.Reserve != null))
            throw new FormatException(at + ": reserve goes with block rot_seeds, and it needs one");
        // This rejects both a missing boss and a reserve the boss does not have.
        if (m.Reserve is { } res && boss?.Reserve(res) is not >= 0)
            throw new FormatException($"{at}: block {RotSeeds} needs boss reserve '{res}'");
        // A mark is required for root_lanes and charge, and forbidden for every other block.
        if ((m.Block == RootLanes || m.Block == Charge) != (m.Mark != null))
            throw new FormatException($"{at}: mark goes with blocks {RootLanes} and {Charge}, and they need one");
        if (m.Block == Charge && m.Then == null)
            throw new FormatException(at + ": block charge needs a then");
        // Only charge and volley may chain to another role, and a charge always must.
        if (m.Then != null && m.Block is not (Charge or Volley))
            throw new FormatException($"{at}: then goes with blocks {Charge} and {Volley}");
        if (m.Mark is { } mk)
        {
            var bm = boss?.Mark(mk);
            if (bm == null) throw new FormatException($"{at}: block {m.Block} needs boss mark '{mk}'");
            // a charge marks one target, a lanes block at most two
            var max = m.Block == Charge ? 1 : 2;
            if (bm.Count > max)
                throw new FormatException($"{at}: boss mark '{mk}' marks at most {max} for block {m.Block}");
        }
        if (m.Enraged && boss?.Enrage == null)
            throw new FormatException(at + ": enraged needs a boss enrage");
    }
}
