/*
 * Builds simulations from a single CounterModule and checks determinism and compatibility. It
 * checks that save and load keep the state hash and tick, that a recorded replay verifies against
 * its own hash checkpoints, and that a save taken under one module list fails to load under
 * another.
 */
using Obririx.Sim.Kernel;

namespace Kernel.Tests;

public sealed class SimulationTests
{
    private sealed record AddCommand(int Amount) : Command;

    private sealed class Counter
    {
        public long Total;
        public long Ticks;
    }

    /// <summary>A module set small enough to read: one table, one command, one system.</summary>
    private sealed class CounterModule(string id) : IModule
    {
        /// <summary>
        /// The module's only table; the command's apply delegate and the tick system change it, and
        /// the save section carries both fields.
        /// </summary>
        private readonly Counter _c = new();

        public ModuleManifest Manifest { get; } = new(id, 1);

        public void Build(IModuleBuilder b)
        {
            b.Table(_c);
            // Validation rejects amounts of zero or below with code "test.bad-amount"; the last
            // two delegates write and read the amount as one Int32.
            b.Command<AddCommand>("test.add",
                (ctx, c) => c.Amount > 0 ? CommandResult.Accept : CommandResult.Reject("test.bad-amount"),
                (ctx, c) => _c.Total += c.Amount,
                (w, c) => w.WriteInt32(c.Amount),
                (ref SimReader r) => new AddCommand(r.ReadInt32()));
            b.System("tick", Phase.Simulate, _ => _c.Ticks++).Writes<Counter>();
            // Section version 1 writes Total, then Ticks; the reader ignores the version and reads
            // them back in the same order.
            b.SaveSection(1, w => { w.WriteInt64(_c.Total); w.WriteInt64(_c.Ticks); },
                (ref SimReader r, int v) => { _c.Total = r.ReadInt64(); _c.Ticks = r.ReadInt64(); });
        }
    }

    private static readonly ModuleSet Modules = ModuleSet.Of(() => new CounterModule("counter"));

    [Fact]
    public void A_world_steps_with_a_command_and_loads_back_to_the_same_hash()
    {
        var sim = Simulation.New(SimConfig.Default, Modules, DefDb.Empty, 7);
        // Seed 7; of the two commands, 5 is accepted and -1 is rejected with its code.
        var first = sim.Step([new AddCommand(5), new AddCommand(-1)]);
        Assert.Null(first.Commands[0].RejectCode);
        Assert.Equal("test.bad-amount", first.Commands[1].RejectCode);
        sim.Step();

        // Loads from the saved bytes with the same module list and an empty def database.
        var loaded = Simulation.Load(sim.Save(), Modules, DefDb.Empty);

        Assert.Equal(sim.StateHash(), loaded.StateHash());
        Assert.Equal(sim.Tick, loaded.Tick);
        // One more step with a command must change the hash, so matching hashes above mean the
        // state was actually restored.
        loaded.Step([new AddCommand(1)]);
        Assert.NotEqual(sim.StateHash(), loaded.StateHash());
    }

    [Fact]
    public void A_recorded_replay_verifies()
    {
        // With 20 ticks, commands land on ticks 0, 4, 8, 12 and 16 (amounts 1, 5, 9, 13, 17), and
        // a hash is taken every 5 ticks.
        var file = Replay.Record(Modules, DefDb.Empty, 3, ticks: 20, hashEvery: 5,
            t => t % 4 == 0 ? [new AddCommand((int)t + 1)] : []);
        // Writing the replay out and reading it back means verification runs on the serialized
        // form.
        var read = ReplayFile.Read(file.Write());

        var result = Replay.Verify(read, Modules, DefDb.Empty);

        Assert.True(result.Ok, result.Error);
        Assert.True(result.CheckpointsCompared > 1);
    }

    [Fact]
    public void A_save_made_with_another_module_list_is_refused()
    {
        var save = Simulation.New(SimConfig.Default, Modules, DefDb.Empty, 1).Save();
        // The extra "second" module makes this list differ from the "counter"-only list the save
        // was made with.
        var other = ModuleSet.Of(() => new CounterModule("counter"), () => new CounterModule("second"));

        Assert.Throws<SaveIncompatibleException>(() => Simulation.Load(save, other, DefDb.Empty));
    }
}
