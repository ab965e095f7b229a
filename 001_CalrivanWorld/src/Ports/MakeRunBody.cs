using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// A run begins: <c>Entity</c> is the run's body, and <em>Seat</em> names the
/// seat that commands it.
/// </summary>
public sealed record MakeRunBodyCommand(EntityId Entity, byte Seat = 0) : Command;

/// <summary>
/// Builds the commands a run starts with. <b>Every item a run starts with is a
/// granted item</b>, then equipped in its worn slot.
/// </summary>
public static class RunBody
{
    /// <summary>The commands a run's login rides: body, level, kit grants, kit equips.</summary>
    /// <param name="entity">The run's body (<see cref="MakeRunBodyCommand"/>).</param>
    /// <param name="player">The player every command is issued as.</param>
    /// <param name="level">The character's level.</param>
    /// <param name="kit">THE KIT: the items the character WEARS at login, one
    /// per slot. Each rides the log TWICE -- granted, then equipped. An item
    /// with no worn slot is refused with an <see cref="ArgumentException"/>.</param>
    /// <param name="bag">The inventory view that resolves each kit item's definition.</param>
    /// <param name="seat">The seat passed to <see cref="MakeRunBodyCommand"/>.</param>
    public static List<Command> Commands(
        EntityId entity, int player, int level, IReadOnlyList<uint> kit,
        IInventoryView bag, byte seat = 0)
    {
        // Two leading commands, body then level, plus a grant and an equip per kit item; a kit of
        // 3 makes 8 commands.
        var commands = new List<Command>(2 + kit.Count * 2)
        {
            new MakeRunBodyCommand(entity, seat) { Player = player },
            new AdminLevelCommand(level) { Player = player },
        };
        // Each kit entry is granted once with count 1, so a repeated item id is granted twice.
        foreach (var typ in kit)
            commands.Add(new GrantItemCommand(entity, typ, 1, ItemSource.Admin, 0) { Player = player });
        // THE WORN half -- after EVERY grant, so an equip finds what it wears.
        for (var i = 0; i < kit.Count; i++)
        {
            // A refusal throws before the list is returned, so no partial kit reaches the log.
            var def = bag.Def(kit[i]) ?? throw new ArgumentException(
                $"run kit: item {kit[i]:x8} is no worn piece", nameof(kit));
            var slot = def.Slot ?? throw new ArgumentException(
                $"run kit: item {kit[i]:x8} is no worn piece", nameof(kit));
            // The equip names the item by its kit position, the same order the grants were added
            // in.
            commands.Add(new EquipCommand((byte)i, (byte)slot) { Player = player });
        }
        return commands;
    }
}
