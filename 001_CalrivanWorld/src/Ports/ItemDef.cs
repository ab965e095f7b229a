/*
 * Holds one item definition: an id and optional wear slot, plus init-only fields whose defaults
 * make a plain gear item with a stack of one, full power and name and icon keys built from the id.
 * Parse hands JSON to ItemDefJson, Validate throws FormatException for out-of-range fields, and
 * WriteCanonical writes every field in a fixed order.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>One item def. Its JSON shape is <see cref="ItemDefJson"/>'s.</summary>
public sealed record ItemDef(string Id, ItemSlot? Slot) : IDef
{
    public const string TypeName = "item";

    /// <summary>Computed once from Id at construction, as the other defs do.</summary>
    public uint Hash { get; } = ContentId.Hash(Id);
    public ItemKind Kind { get; init; } = ItemKind.Gear;
    public int StackMax { get; init; } = 1;
    public ItemBind Bind { get; init; }
    public ItemRarity Rarity { get; init; }
    public string NameKey { get; init; } = DefaultKey(Id);
    public string IconKey { get; init; } = DefaultKey(Id);
    public string? Family { get; init; }
    public MaterialGrade Grade { get; init; }
    public string? Property { get; init; }
    public int MaxDurability { get; init; }
    public int PowerPerMille { get; init; } = 1000;
    public int BaseValue { get; init; }
    public int PartTier { get; init; }
    public int GearTier { get; init; }
    public int RuneSlots { get; init; }
    public GearStats FineBonus { get; init; }
    /// <summary>
    /// Unlike the other fields, Gear can be set after construction, and WriteCanonical writes
    /// whatever it holds at that moment.
    /// </summary>
    public GearStats Gear { get; set; }

    /// <summary>A stack of one carries its own item id; everything else stacks by def.</summary>
    public bool IsUnique => StackMax == 1;

    /// <summary>A vendor buys only what has a value.</summary>
    public bool Sellable => BaseValue > 0;

    /// <summary>
    /// Every colon becomes a dot, so an id "tools:pick" gives the key "item.tools.pick".
    /// </summary>
    public static string DefaultKey(string id) => "item." + id.Replace(':', '.');

    public static ItemDef Parse(JsonElement e) => ItemDefJson.Parse(e);

    /// <exception cref="FormatException">A field lies outside its range.</exception>
    public void Validate()
    {
        if (StackMax < 1 || StackMax > InventoryLimits.StackMax)
            throw new FormatException($"item {Id}: stack_max is 1 to {InventoryLimits.StackMax}");
        // A worn item must have a StackMax of 1, so it is always unique.
        if (Slot is not null && StackMax != 1)
            throw new FormatException($"item {Id}: worn items do not stack");
        if (MaxDurability < 0 || MaxDurability > ItemLimits.MaxDurability)
            throw new FormatException($"item {Id}: max_durability is 0 to {ItemLimits.MaxDurability}");
        if (RuneSlots < 0 || RuneSlots > ItemLimits.MaxRuneSlots)
            throw new FormatException($"item {Id}: rune_slots is 0 to {ItemLimits.MaxRuneSlots}");
        // A zero power is rejected, but a zero base value passes and leaves the item unsellable.
        if (PowerPerMille <= 0 || BaseValue < 0)
            throw new FormatException($"item {Id}: power and base_value are not negative");
    }

    public void WriteCanonical(SimWriter w)
    {
        // The write order is the byte layout; reordering or inserting a field changes the output
        // of every def.
        w.WriteString(Id);
        // -1 stands for no slot.
        w.WriteInt32(Slot is { } s ? (int)s : -1);
        w.WriteByte((byte)Kind);
        w.WriteInt32(StackMax);
        w.WriteByte((byte)Bind);
        w.WriteByte((byte)Rarity);
        w.WriteString(NameKey);
        w.WriteString(IconKey);
        // A null Family or Property writes the same bytes as an empty one.
        w.WriteString(Family ?? "");
        w.WriteByte((byte)Grade);
        w.WriteString(Property ?? "");
        w.WriteInt32(MaxDurability);
        w.WriteInt32(PowerPerMille);
        w.WriteInt32(BaseValue);
        w.WriteInt32(PartTier);
        w.WriteInt32(GearTier);
        w.WriteInt32(RuneSlots);
        FineBonus.WriteCanonical(w);
        Gear.WriteCanonical(w);
    }
}
