using System.Text.Json.Serialization;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Es sel heil: restore run-down HG.</summary>
public sealed record RestoreRunDownCommand(EntityId Entity, bool Wisp, int BleedTicks) : Command;
