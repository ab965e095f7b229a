using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A node drop — an item, how many of it, and its chance per mille.
/// </summary>
public sealed record NodeDrop(uint Item, string ItemId, int Min, int Max, int ChancePerMille);
