using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The combat tuning as a module: one table holding the loaded tuning, a saved
/// section that replaces it (validated on load, so a save edited to a value the
/// defs-load gate would refuse is refused at restore too), and one command that
/// sets the day/night position.
/// </summary>
internal sealed class TuningModule : IModule
{
    public const string Id = "tuning";
    public ModuleManifest Manifest { get; } = new(Id, 1);
    public const int SaveVersion = 14;
    private readonly TuningTable _t;

    public TuningModule(CombatTuning tuning)
    {
        tuning.Validate();
        _t = new TuningTable(tuning);
    }

    public void Build(IModuleBuilder b)
    {
        b.Table(_t);
        b.View<ITuningView, TuningTable>(_t);
        b.SaveSection(SaveVersion, _t.Write, _t.Read);
        // Accepted only for AtMs from 0 up to, but not including, DayCycleMs.
        b.Command<SetDayTimeCommand>("hg.day-time",
            (ctx, c) => !(c.AtMs < 0 || c.AtMs >= _t.Value.DayCycleMs)
                ? CommandResult.Accept : CommandResult.Reject("tuning.day-time"),
            (ctx, c) =>
            {
                int cycle = _t.Value.DayCycleMs;
                // Chooses the offset so Tick * 20 + offset falls on AtMs within the cycle. With
                // cycle 60000, tick 5000 and AtMs 1000, wall is -99000 and the offset is 21000.
                long wall = c.AtMs - ctx.Tick * 20;
                long now = wall % cycle;
                // The C# remainder keeps the sign of the dividend, so a negative wall has to be
                // moved back into 0..cycle-1.
                if (now < 0) now += cycle;
                _t.Value = _t.Value with { DayOffsetMs = (int)now };
            },
            (w, c) => w.WriteInt32(c.AtMs),
            (ref SimReader r) => new SetDayTimeCommand(r.ReadInt32()));
    }
}
