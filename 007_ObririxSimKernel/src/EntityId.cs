using System.Globalization;

namespace Obririx.Sim.Kernel;

/// <summary>Generational entity handle. Comparable and hashable — containers
/// are always iterated in entity-id order, never in native hash order
/// (docs/sim-kernel.md §2.1).</summary>
public readonly struct EntityId : IEquatable<EntityId>, IComparable<EntityId>
{
    public readonly uint Index;
    public readonly uint Generation;

    public EntityId(uint index, uint generation)
    {
        Index = index;
        Generation = generation;
    }

    /// <summary>
    /// default has generation 0, so None is never a live entity.
    /// </summary>
    public static readonly EntityId None = default;

    /// <summary>Generation 0 is never a live entity.</summary>
    public bool IsNone => Generation == 0;

    /// <summary>
    /// Generation takes the high 32 bits. Index 5 at generation 2 packs to 2 &lt;&lt; 32 | 5 =
    /// 8589934597.
    /// </summary>
    public ulong Packed => ((ulong)Generation << 32) | Index;

    public static EntityId FromPacked(ulong packed) =>
        new((uint)packed, (uint)(packed >> 32));

    /// <summary>The slot index as the tables index their columns, and the generation.</summary>
    public (int Index, uint Generation) Unpack() => ((int)Index, Generation);

    public int CompareTo(EntityId other)
    {
        // Sorting is by index first, so handles for one slot across generations sit adjacent.
        var c = Index.CompareTo(other.Index);
        return c != 0 ? c : Generation.CompareTo(other.Generation);
    }

    public bool Equals(EntityId other) => Index == other.Index && Generation == other.Generation;

    public override bool Equals(object? obj) => obj is EntityId other && Equals(other);

    /// <summary>
    /// Unchecked because the multiply may overflow int.
    /// </summary>
    public override int GetHashCode() => unchecked((int)Index * 31 + (int)Generation);

    public static bool operator ==(EntityId a, EntityId b) => a.Equals(b);
    public static bool operator !=(EntityId a, EntityId b) => !a.Equals(b);
    public static bool operator <(EntityId a, EntityId b) => a.CompareTo(b) < 0;
    public static bool operator >(EntityId a, EntityId b) => a.CompareTo(b) > 0;

    public override string ToString() => IsNone
        ? "e:none" : string.Create(CultureInfo.InvariantCulture, $"e:{Index}v{Generation}");
}

/// <summary>Read-only view for readers that must not mutate entity state.</summary>
internal sealed class ReadOnlyEntities : IEntityView
{
    private readonly EntityRegistry _r;
    public ReadOnlyEntities(EntityRegistry r) => _r = r;
    public bool IsAlive(EntityId id) => _r.IsAlive(id);
    public int AliveCount => _r.AliveCount;
}
