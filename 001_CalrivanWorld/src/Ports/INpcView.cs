using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The read-only view of the character ledger that dialogue preconditions need.
/// </summary>
public interface INpcView
{
    bool Holds(EntityId character, DialogueCondition when, in DialogueFacts facts = default);
}

/// <summary>The facts the npc table cannot check from its own rows.</summary>
public readonly record struct DialogueFacts(
    int Petitions,
    Func<EntityId, uint, bool>? HasDead,
    Func<EntityId, IReadOnlyList<ushort>, bool>? SourceHasAll)
{
    /// <summary>
    /// A missing callback makes its condition false. With default facts, Petitions is 0, so
    /// PetitionsAtLeast holds only when A ≤ 0. Any other kind is false.
    /// </summary>
    public bool Holds(EntityId character, DialogueCondition c)
    {
        return c.Kind switch
        {
            DialogueConditionKind.PetitionsAtLeast => Petitions >= c.A,
            DialogueConditionKind.HasDead => HasDead?.Invoke(character, (uint)c.A) == true,
            DialogueConditionKind.SourceHasAll => SourceHasAll?.Invoke(character, c.Groups) == true,
            _ => false
        };
    }
}
