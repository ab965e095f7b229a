using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>A node as a player sees it: a number, what it unlocks if anything, and its ranks.</summary>
public sealed record TalentNodeDef(string Id, int Tier, TalentNodeKind Kind, int Ranks)
{
    /// <summary>
    /// The hash is computed once from the positional Id, so nodes with the same Id carry the same
    /// hash.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>
    /// A filler is a passive that does nothing, which is how a package pads a grid where it does
    /// not mean to put a decision. It is redrawn onto the grid, but there is no row to read a
    /// number off and nowhere to put it, so the panel leaves it out of the trees rather than
    /// showing a row that does nothing and cannot be taken. It is still on the grid, so a path
    /// that runs through it still works.
    /// </summary>
    public bool Hidden => Kind == TalentNodeKind.Passive && Effect == TalentEffect.None;

    /// <summary>The active ability an <see cref="TalentNodeKind.Active"/> node puts in the bar.</summary>
    public string Cast { get; init; }

    /// <summary>What a <see cref="TalentNodeKind.Passive"/> node does at each rank.</summary>
    public TalentEffect Effect { get; init; }

    /// <summary>What an active's numbers are at each rank, one per rank, last held past the end.</summary>
    public IReadOnlyList<int> Values { get; init; } = Array.Empty<int>();

    /// <summary>The rank's number: <c>0</c> below rank one or with no numbers, the last one past the end.</summary>
    public int ValueAt(int rank) =>
        rank <= 0 || Values.Count == 0 ? 0 : Values[Math.Min(rank, Values.Count) - 1];

    /// <summary>
    /// The weapon-and-school gate on an active: whether the place it sits needs one, and whether
    /// any of the four gives it. True where the school is free to anyone licensed to wield the
    /// weapon and the weapon is any of the four.
    /// </summary>
    public bool AnyWeapon { get; init; }
}
