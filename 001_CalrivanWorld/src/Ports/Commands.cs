using System;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A character load request: the character record and the bind position.
/// </summary>
public sealed record LoadCharacterCommand(long CharacterId, byte[] Record, int X, int Y) : Command;

/// <summary>
/// A section payload: the section id, its version and bytes, plus the owning
/// record's tick stamp, or -1 when there is none.
/// </summary>
public readonly record struct CharacterSectionMessage(ushort Section, ushort Version, byte[] Bytes, long RecordTick = -1L);

/// <summary>
/// An item-id block grant: reserve
/// <paramref name="Start"/>…<paramref name="Start"/>+<paramref name="Count"/>-1.
/// </summary>
public sealed record GrantItemIdBlockCommand(long Start, int Count) : Command;

/// <summary>One entry of a character's lockout log.</summary>
public readonly record struct LockoutEntry(uint Dungeon, byte Tier, uint Boss, int Day);

/// <summary>
/// A clean dodge: the player dodged a swing from <see cref="Monster"/> at
/// <see cref="AtMs"/> world time.
/// </summary>
public sealed record CleanDodgeEvent(int Player, EntityId Monster, long AtMs) : SimEvent;

/// <summary>
/// An attack request with its view time (<see cref="ViewMs"/>, -1 when absent),
/// its aim and its target.
/// </summary>
public sealed record AttackCommand : Command
{
    /// <summary>
    /// A copy made with a with-expression keeps this value, because the parameterless constructor
    /// does not run again.
    /// </summary>
    public long ViewMs { get; init; }
    public CastAim Aim { get; init; }
    public EntityId Target { get; init; }

    /// <summary>
    /// The -1 is set here because a property left at its default would read 0, which looks like a
    /// real view time. An object initializer runs after this constructor, so one that sets ViewMs
    /// replaces the -1.
    /// </summary>
    public AttackCommand() : base() => ViewMs = -1;
}

/// <summary>
/// A guard press with its view time (<see cref="ViewMs"/>, -1 when absent).
/// </summary>
public sealed record GuardCommand : Command
{
    public long ViewMs { get; init; }

    /// <summary>
    /// Set here for the same reason as on AttackCommand, so an unset view time reads -1 and not 0.
    /// </summary>
    public GuardCommand() : base() => ViewMs = -1;
}

/// <summary>Held-Guard activate/release.</summary>
public sealed record GuardHoldCommand(bool Held) : Command;

/// <summary>Weapon swap.</summary>
public sealed record SwapWeaponCommand : Command;

/// <summary>Weapon draw.</summary>
public sealed record DrawCommand : Command;
