using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A gather in progress: the node being worked, the kind of work, when it began and how
/// far it has come.</summary>
public readonly record struct GatherState(int Node, WorkKind Work, long StartMs, int Progress);
