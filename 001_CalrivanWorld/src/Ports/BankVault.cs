namespace Calrivan.World.Ports;

using System;
using System.Collections.Generic;
using System.Text.Json;
using Obririx.Sim.Kernel;

/// <summary>
/// A bank's definition: the opening capacity and the priced expansions. Each expansion adds
/// <see cref="ExpansionSlots"/>; there are at most ten, a hundred and twenty slots in all, and
/// each price runs from one coin to the coin cap.
/// </summary>
public sealed record BankDef(string Id, string Name, int BaseSlots, int ExpansionSlots,
        IReadOnlyList<long> ExpansionPrices) : IDef
{
    public const string TypeName = "bank";

    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>The capacity after <paramref name="bought"/> expansions, whatever was paid.</summary>
    public int Capacity(int bought) => BaseSlots + (bought * ExpansionSlots);

    /// <summary>
    /// The field order is fixed, and reordering it changes the canonical bytes. The price count is
    /// written before the prices so a reader knows how many follow.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteString(Name);
        w.WriteInt32(BaseSlots);
        w.WriteInt32(ExpansionSlots);
        w.WriteInt32(ExpansionPrices.Count);
        foreach (var p in ExpansionPrices) w.WriteInt64(p);
    }

    /// <summary>Strict: an unknown key fails the load.</summary>
    public static BankDef Parse(JsonElement e)
    {
        // Keys are checked before any value is read, so an unknown key fails even when the known
        // ones are valid.
        DefJson.Only(e, "id", "name", "base_slots", "expansion_slots", "expansion_prices");
        var def = new BankDef(
            DefJson.Str(e, "id"),
            DefJson.Str(e, "name"),
            DefJson.Int(e, "base_slots"),
            DefJson.Int(e, "expansion_slots"),
            DefJson.Longs(e, "expansion_prices"));
        // Parse only returns a definition that has passed validation.
        def.Validate();
        return def;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new FormatException($"bank id '{Id}' is not <pack>:<name>");
        if (Name.Length == 0) throw new FormatException($"bank {Id}: name must be set");
        // Both must be at least one, so each expansion adds room.
        if (BaseSlots < 1 || ExpansionSlots < 1)
            throw new FormatException($"bank {Id}: base_slots and expansion_slots must be positive");
        // The count is checked before the capacity, so the limit of ten is reported on its own.
        if (ExpansionPrices.Count > 10)
            throw new FormatException($"bank {Id}: at most 10 expansions");
        // All expansions bought must stay within 120. A base of 20 with ten expansions of 10 is
        // exactly 120 and passes.
        if (Capacity(ExpansionPrices.Count) > 120)
            throw new FormatException($"bank {Id}: base and expansions exceed 120 slots");
        // Prices must run from 1 to 1,000,000,000, matching the coin cap.
        foreach (var p in ExpansionPrices)
            if (p is < 1 or > 1_000_000_000)
                throw new FormatException($"bank {Id}: an expansion price outside 1 to the coin cap");
    }
}

/// <summary>Opens the bank at a banker.</summary>
public sealed record BankOpenCommand(EntityId Npc) : Command;

public sealed record BankCloseCommand : Command;

/// <summary>Inventory to vault, one click per item.</summary>
public sealed record BankDepositCommand(EntityId Npc, byte BagSlot, uint Def, long ItemId) : Command;

/// <summary>Vault to inventory, one click per item.</summary>
public sealed record BankWithdrawCommand(EntityId Npc, byte BankSlot, uint Def, long ItemId) : Command;

/// <summary>
/// Buys a bank expansion at a banker.
/// </summary>
public sealed record BankBuySlotsCommand(EntityId Npc, byte Expansion) : Command;
