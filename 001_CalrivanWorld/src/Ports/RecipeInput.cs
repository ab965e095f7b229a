using System.Text.Json;
using Obririx.Sim.Kernel;
using static Obririx.Sim.Kernel.DefJson;

namespace Calrivan.World.Ports;

/// <summary>
/// One input a recipe takes: which item, how many, and its role.
/// </summary>
public readonly record struct RecipeInput(uint Item, string ItemId, int Count, InputRole Role);
