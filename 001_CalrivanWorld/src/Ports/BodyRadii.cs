using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Species radii by <see cref="MonsterSpeciesDef.Hash"/>, sorted once at boot and looked
/// up by binary search.
/// </summary>
public sealed class BodyRadii
{
    private readonly uint[] _hashes;
    private readonly int[] _radii;

    private BodyRadii(uint[] hashes, int[] radii)
    {
        _hashes = hashes;
        _radii = radii;
    }

    public static BodyRadii From(DefDb defs)
    {
        var species = defs.All<MonsterSpeciesDef>("monsters");
        var hashes = new uint[species.Count];
        var radii = new int[species.Count];
        for (var i = 0; i < species.Count; i++)
        {
            hashes[i] = species[i].Hash;
            radii[i] = species[i].BodyRadiusMm;
        }
        // Sorts the radii together with the hashes so each pair stays aligned, as BinarySearch
        // requires. If hashes are duplicated, a lookup may return any one of their radii.
        Array.Sort(hashes, radii);
        return new BodyRadii(hashes, radii);
    }

    /// <summary>A pet's radius, or <see cref="BodyBlock.DefaultRadiusMm"/> for an unknown species.</summary>
    public int Of(uint speciesHash)
    {
        // A missing hash gives a negative index.
        var i = Array.BinarySearch(_hashes, speciesHash);
        return i >= 0 ? _radii[i] : BodyBlock.DefaultRadiusMm;
    }

    /// <summary>No species, so every lookup is <see cref="BodyBlock.DefaultRadiusMm"/>.</summary>
    public static readonly BodyRadii Empty = new([], []);
}
