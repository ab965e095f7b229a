using System.Collections.Generic;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>The zone's board as a table, with the events journaled for publishing.</summary>
internal sealed class ZoneTable : IZoneView
{
    /// <summary>
    /// A public field so the save section can replace the board. Zone always returns the current
    /// value.
    /// </summary>
    public ZoneData Value;

    public readonly List<SimEvent> Journal = new();

    public ZoneTable(ZoneData value) => Value = value;

    public ZoneData Zone => Value;
}
