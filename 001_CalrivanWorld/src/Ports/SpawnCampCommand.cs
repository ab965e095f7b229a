using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Dev-painted monster camp: put a group at a world point (the cursor) leashed to it.
/// Presentation resolves the target (raycast to the ground); the authority just spawns.
/// </summary>
public sealed record SpawnCampCommand(int X, int Y, int RadiusMm, int Count, int LeashMm)
	: Command
{
	/// <summary>Species (0 = rat default; see <see cref="MonsterSpecies"/>). Optional field.</summary>
	public uint Species { get; init; }

	/// <summary>Level bias: +N shifts the group's level range above the biome band (0 = native).
	/// Optional field.</summary>
	public int Level { get; init; }
}
