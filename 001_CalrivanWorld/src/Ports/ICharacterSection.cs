using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One character-scoped v2 section block (dungeon_marks first): host codec registry in
/// Save/Sections.cs, G9-A R2; restore order = section order (D1, G16).</summary>
public interface ICharacterSection
{
    ushort SectionId { get; }
    ushort Version { get; }
    ushort OldestVersion { get; }
    /// <summary>
    /// The caller's writer receives this entity's block; the bool is the result handed back to the
    /// host registry.
    /// </summary>
    bool Export(EntityId entity, SimWriter w);
}

/// <summary>Fishing section (character.md keys 8-13; the canon port per fillable-area-socket-1 §K3/R5): `FishLog`.
/// Version history: v1 (descent-3) carried the log at [0,32); schema 28 appended the triple at [32,56); v3 reorders the
/// masks to the run-row order (change.md 43).</summary>
public interface IFishingSection : ICharacterSection
{
    FishLogEntries Log(EntityId entity);
}

public interface IBankSection : ICharacterSection { }
public interface IBodiesSection : ICharacterSection { }
public interface ICombatSection : ICharacterSection { }
public interface ICraftingSection : ICharacterSection { }
public interface IDescentSection : ICharacterSection { }
public interface IDiscoverySection : ICharacterSection { }
public interface IFocusSection : ICharacterSection { }
public interface IFoodSection : ICharacterSection { }
public interface IInventorySection : ICharacterSection { }
public interface ILoadoutSection : ICharacterSection { }
public interface IQuestsSection : ICharacterSection { }
public interface ISkillsSection : ICharacterSection { }
public interface IStandingSection : ICharacterSection { }
public interface IStatsSection : ICharacterSection { }
public interface ITalentsSection : ICharacterSection { }
public interface IWalletSection : ICharacterSection { }
