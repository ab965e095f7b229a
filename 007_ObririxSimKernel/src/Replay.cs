/*
 * Records a deterministic run as encoded per-tick commands plus per-module hash checkpoints, and
 * replays such a file to check it reproduces them. Record steps a fresh Simulation, serialising
 * each non-empty tick's commands with its codec and capturing ModuleHashes at checkpoint ticks.
 * Verify rebuilds defs and the module subset, rejects a def-hash mismatch or an unusable
 * checkpoint list, then feeds the decoded frames back at the same ticks and stops at the first
 * checkpoint that differs.
 */
using System.Diagnostics.CodeAnalysis;

namespace Obririx.Sim.Kernel;

public static class Replay
{
    public static ReplayFile Record(ModuleSet modules, DefDb defs, ulong seed, long ticks, int hashEvery,Func<long, IReadOnlyList<Command>>? commandsAt = null) 
        => Record(SimConfig.Default, modules, defs, seed, ticks, hashEvery, commandsAt);

    public static ReplayFile Record(SimConfig config, ModuleSet modules, DefDb defs, ulong seed, long ticks, int hashEvery, Func<long, IReadOnlyList<Command>>? commandsAt = null)
    {
        // Zero would make the tick % hashEvery test below divide by zero.
        if (hashEvery < 1)
            throw new ArgumentOutOfRangeException(nameof(hashEvery));
        var sim = Simulation.New(config, modules, defs, seed);
        var ctEntries = new List<(long Tick, IReadOnlyList<byte[]> Frames)>();
        var checkpoints = new List<(long Tick, HashVector Fingerprint)>();
        for (long i = 0; i < ticks; i++)
        {
            // A null callback and a null result both mean no commands for this tick.
            var raw = commandsAt?.Invoke(i) ?? Array.Empty<Command>();
            var commands = raw as Command[] ?? raw.ToArray();
            // Ticks without commands get no entry, so Verify treats an absent tick as an empty
            // command set.
            if (commands.Length > 0)
                ctEntries.Add((i, commands.Select(c =>
                {
                    var w = new SimWriter(256);
                    sim.Codec.Write(w, c);
                    return w.ToArray();
                }).ToList()));
            sim.Step(commands);
            // The sim.Tick == ticks case covers the final tick even off the interval, which
            // OracleError demands; ticks 10 and hashEvery 4 checkpoint where sim.Tick reads 4, 8
            // and 10.
            if (sim.Tick % hashEvery == 0 || sim.Tick == ticks)
                checkpoints.Add((sim.Tick, sim.ModuleHashes()));
        }
        return new ReplayFile
        {
            Seed = seed,
            DefHash = defs.Hash,
            Packs = defs.Packs.ToList(),
            ModuleIds = modules.Ids.ToList(),
            Ticks = ticks,
            HashEvery = hashEvery,
            CommandTicks = ctEntries,
            Checkpoints = checkpoints,
        };
    }

    /// <summary>
    /// Uses the given defs whatever packs the file lists; the def hash check still applies.
    /// </summary>
    public static ReplayResult Verify(ReplayFile file, ModuleSet available, DefDb defs)
        => Verify(file, available, _ => defs, config: null);

    public static ReplayResult Verify(ReplayFile file, ModuleSet available, Func<IReadOnlyList<PackRef>, DefDb> defsFor, SimConfig? config = null)
    {
        DefDb defs;
        ModuleSet modules;
        // Only these loader exception types become a failed result; any other propagates.
        try { defs = defsFor(file.Packs); }
        catch (Exception e) when (e is SimFormatException or InvalidOperationException or ArgumentException or IOException)
        {
            return new ReplayResult(false, 0, 0, null, null, $"cannot load defs: {e.Message}");
        }
        if (file.DefHash != defs.Hash)
            return new ReplayResult(false, 0, 0, null, null,
                $"def hash {StableHash.Hex(defs.Hash)} differs from recorded {StableHash.Hex(file.DefHash)}");
        // Restricting to the recorded module ids turns an InvalidOperationException into a failed
        // result.
        try { modules = available.Only(file.ModuleIds); }
        catch (InvalidOperationException e) { return new ReplayResult(false, 0, 0, null, null, e.Message); }
        var oracleError = OracleError(file);
        if (oracleError is not null)
            return new ReplayResult(false, 0, 0, null, null, oracleError);

        var sim = Simulation.New(config ?? SimConfig.Default, modules, defs, file.Seed);
        var ctByTick = file.CommandTicks.ToDictionary(c => c.Tick, c => c.Frames);
        var cps = file.Checkpoints;
        int cpIdx = 0;
        for (long i = 0; i < file.Ticks; i++)
        {
            Command[] cmds = [];
            if (ctByTick.TryGetValue(i, out var arrays))
                cmds = arrays.Select(b => { var r = new SimReader(b); return sim.Codec.Read(ref r); }).ToArray();
            sim.Step(cmds);
            // Only the next unmatched checkpoint is compared, and only when its tick equals the
            // current tick, so matching follows list order.
            if (cpIdx < cps.Count && cps[cpIdx].Tick == sim.Tick)
            {
                var current = sim.ModuleHashes();
                var diff = cps[cpIdx].Fingerprint.FirstDifference(current);
                cpIdx++;
                // The failure carries the combined current module hashes and the first differing
                // entry.
                if (diff is not null)
                    return new ReplayResult(false, sim.Tick, current.Combined(), sim.Tick, diff, null) { CheckpointsCompared = cpIdx };
            }
        }
        // Leftover checkpoints mean ticks were not strictly ascending: ticks 4, 2, 10 match 4,
        // never meet 2 again, and end with 1 of 3 compared.
        if (cpIdx != cps.Count)
            return new ReplayResult(false, sim.Tick, sim.StateHash(), null, null,
                $"compared checkpoint count differs from recorded: compared {cpIdx} of {cps.Count}; " +
                $"checkpoint #{cpIdx} (tick {cps[cpIdx].Tick}) was never reached (checkpoint ticks must be strictly ascending)")
                { CheckpointsCompared = cpIdx };
        return new ReplayResult(true, sim.Tick, sim.StateHash(), null, null, null) { CheckpointsCompared = cpIdx };
    }

    /// The checkpoints are the oracle: they must exist, must fall in the replayed range, and the
    /// final tick must be covered — otherwise an empty or truncated list could verify as passing.
    private static string? OracleError(ReplayFile file)
    {
        var cps = file.Checkpoints;
        if (cps.Count == 0)
            return $"replay has no checkpoints (ticks={file.Ticks})";
        // Verify compares only after a step, so tick 0 can never match; with Ticks 0 every
        // checkpoint fails this range test.
        for (int i = 0; i < cps.Count; i++)
            if (cps[i].Tick < 1 || cps[i].Tick > file.Ticks)
                return $"checkpoint tick outside the replayed range: checkpoint #{i} at tick " +
                       $"{cps[i].Tick}, valid ticks are 1..{file.Ticks}";
        if (cps[^1].Tick != file.Ticks)
            return $"no checkpoint at the final tick: last checkpoint at tick {cps[^1].Tick}, " +
                   $"replay runs {file.Ticks} ticks";
        return null;
    }
}
