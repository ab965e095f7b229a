/*
 * Fixes the world seed, module id, tick and salt once, so callers draw through CounterRng by
 * giving only the entity and draw index.
 */
namespace Obririx.Sim.Kernel;

public readonly struct ModuleRng
{
    public readonly ulong WorldSeed;
    public readonly uint ModuleId;
    public readonly long Tick;
    public readonly uint Salt;

    public ModuleRng(ulong worldSeed, uint moduleId, long tick, uint salt = 0)
    {
        WorldSeed = worldSeed;
        ModuleId = moduleId;
        Tick = tick;
        Salt = salt;
    }

    public ulong Draw(EntityId entity, uint drawIndex)
        => CounterRng.Draw(WorldSeed, ModuleId, Tick, entity, drawIndex, Salt);

    /// <summary>
    /// Yields a value in 0..n-1; an n of zero throws.
    /// </summary>
    public uint Below(EntityId entity, uint drawIndex, uint n)
        => CounterRng.Below(Draw(entity, drawIndex), n);
}
