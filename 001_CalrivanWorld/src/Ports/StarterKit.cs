using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>The whoever-walks-in-gets-this: a fresh character spawns with these items, granted
/// and equipped through the same command stream on every client.</summary>
public static class StarterKit
{
    /// <summary>The worn rows plus the bag rows.</summary>
    public static int Size => Rows.Length + BagRows.Length;

    /// <summary>Everything the spawn grants, tools included.</summary>
    public static int Items => Size + ToolRows.Length;

    /// <summary>Every item is granted first, then the worn rows are equipped in order, then the
    /// starter rune.</summary>
    public static List<Command> Commands(EntityId entity, int player)
    {
        // Exact capacity: every grant, one equip per worn row and the rune. That is 8 + 4 + 1 = 13
        // today.
        var commands = new List<Command>(Items + Rows.Length + 1);
        foreach (var (id, _) in Rows)
            commands.Add(new GrantItemCommand(entity, id, 1, ItemSource.Starter, 0) { Player = player });
        foreach (var id in BagRows)
            commands.Add(new GrantItemCommand(entity, id, 1, ItemSource.Starter, 0) { Player = player });
        foreach (var id in ToolRows)
            commands.Add(new GrantItemCommand(entity, id, 1, ItemSource.Starter, 0) { Player = player });
        // Worn rows are granted first and in this order, so index i pairs with the i-th grant.
        // Reordering the grant loops breaks that pairing.
        for (int i = 0; i < Rows.Length; i++)
            commands.Add(new EquipCommand((byte)i, (byte)Rows[i].Slot) { Player = player });
        commands.Add(new StarterRuneCommand(entity) { Player = player });
        return commands;
    }

    /// <summary>True only for a fresh character record: one that reads cleanly and carries
    /// neither slice 4 nor slice 5.</summary>
    public static bool IsNewCharacter(byte[] record)
    {
        var slices = new List<CharacterSlice>();
        var error = CharacterRecord.Read(record, CharacterSections.Known, out _, out _, slices);
        // A record that fails to read never counts as fresh, so the kit is not granted over it.
        if (error is not null) return false;
        return !slices.Exists(c => c.Id is 4 or 5);
    }

    /// <summary>
    /// This order sets both the grant order and the equip index of each row.
    /// </summary>
    private static readonly (uint Item, ItemSlot Slot)[] Rows =
    [
        (ContentId.Hash("base:sword"), ItemSlot.MainHand),
        (ContentId.Hash("base:shield"), ItemSlot.OffHand),
        (ContentId.Hash("base:bow"), ItemSlot.Ranged),
        (ContentId.Hash("base:chest_linen"), ItemSlot.Chest),
    ];

    /// <summary>Granted into the bag but not equipped.</summary>
    private static readonly uint[] BagRows =
    [
        ContentId.Hash("base:greataxe"),
        ContentId.Hash("base:staff"),
    ];

    /// <summary>The gathering tools. Not IN <see cref="Rows"/>: they are granted, never equipped.</summary>
    private static readonly uint[] ToolRows = [ContentId.Hash("tardale:pickaxe"), ContentId.Hash("tardale:hatchet")];
}
