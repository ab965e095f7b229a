using System;
using System.Collections.Generic;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>
/// The deposit boxes. A character's vault follows the character, so vaults live here,
/// keyed by the Character entity, never on a body. The row carries the character's
/// expansions bought and which bank NPC is open; the slots live in a side vault of
/// <see cref="N"/> cells. Its Export/Import are the character save section; its
/// Write/Read persist the rows and the vaults.
/// </summary>
internal sealed partial class BankTable : IBankView, IBankSection, ICharacterSection
{
    public const int SaveVersion = 1;
    public const ushort SectionVersion = 1;
    private const int N = 120;                // the widest a vault can grow
    private const int MaxExpansions = 10;     // the most expansions any bank sells

    /// <summary>The def once configs seed — capacity read off the def.</summary>
    public BankDef? Def { get; private set; }

    public void SetDefs(DefDb defs)
    {
        var bs = defs.All<BankDef>("bank");
        // Only the first bank def is used.
        Def = bs.Count > 0 ? bs[0] : null;
    }

    /// <summary>Every row keyed by the character it opened for.</summary>
    public readonly EntityTable<BankRow> Rows = new("bank");
    /// <summary>The vaults, parallel to <see cref="Rows"/>, indexed by the owner's entity index.</summary>
    public ItemStack[][] Vaults = Array.Empty<ItemStack[]>();
    public readonly List<SimEvent> Journal = new();

    public Span<ItemStack> Vault(EntityId e) => Rows.Has(e) ? Vaults[(int)e.Index] : Span<ItemStack>.Empty;

    /// <summary>Drop the vault of a cleared row: a vault left in <see cref="Vaults"/>
    /// whose row is gone is dropped here.</summary>
    public void DropOrphans()
    {
        for (int i = 0; i < Vaults.Length; i++)
            if (Vaults[i] is not null && Rows.IdAt(i) == EntityId.None) Vaults[i] = null!;
    }

    /// <summary>The character's row, opened with an empty vault the first time or on a
    /// reused slot.</summary>
    public ref BankRow Ensure(EntityId e)
    {
        int slot = (int)e.Index;
        if (slot >= Vaults.Length) EntityColumns.Grow(ref Vaults, EntityColumns.GrownCapacity(Vaults.Length, slot));
        if (!Rows.Has(e) || Vaults[slot] is null) Vaults[slot] = new ItemStack[N];
        return ref Rows.Ensure(e);
    }

    public void Close(EntityId e)
    {
        ref var r = ref Rows.Get(e);
        // The event records the NPC before the row forgets it.
        Journal.Add(new BankClosedEvent(r.Player, r.OpenNpc));
        r.OpenNpc = EntityId.None;
    }

    public bool OpenBank(EntityId character, out EntityId npc)
    {
        // A character with no row reads as no open NPC and zero bought.
        npc = Rows.GetOr(character, default).OpenNpc;
        return npc != EntityId.None;
    }
    public int Bought(EntityId character) => Rows.GetOr(character, default).Bought;
    /// <summary>
    /// Without a def the capacity is zero.
    /// </summary>
    public int Capacity(EntityId character) => Def?.Capacity(Bought(character)) ?? 0;
    public ItemStack At(EntityId character, int slot)
    {
        var v = Vault(character);
        // The unsigned compare also rejects negative slots.
        return (uint)slot < (uint)v.Length ? v[slot] : ItemStack.Empty;
    }

    /// <summary>Would a stack fit the vault: an empty slot within
    /// <paramref name="capacity"/>, or enough headroom in open stacks of the same def
    /// and flags to take the whole count?</summary>
    public static bool Fits(ReadOnlySpan<ItemStack> vault, int capacity, in ItemStack s, int stackMax)
    {
        int left = s.Count;
        bool gap = false;
        for (int i = 0; i < capacity && i < vault.Length; i++)
        {
            var v = vault[i];
            if (v.IsEmpty) gap = true;
            else if (Merges(in v, in s, stackMax)) left -= stackMax - v.Count;
        }
        // Any empty slot within capacity counts as room, even when open stacks can't absorb the
        // count; a vault with no array yet fits whenever capacity is positive.
        return left <= 0 || gap || (vault.Length == 0 && capacity > 0);
    }

    /// <summary>Put a whole stack in: top up matching open stacks, then open an empty
    /// slot — mutating the vault span. Called after Fits.</summary>
    public static void Put(Span<ItemStack> vault, int capacity, ItemStack s, int stackMax)
    {
        int left = s.Count;
        int cap = capacity;
        // Top up matching stacks before opening a new slot, so a deposit fills partial stacks
        // first instead of spreading into empty cells.
        for (int i = 0; i < cap && left > 0; i++)
        {
            if (vault[i].IsEmpty || !Merges(in vault[i], in s, stackMax)) continue;
            // Bounded by stackMax minus the current count. With stackMax 20, a slot holding 15 and
            // a deposit of 12, this takes 5 and leaves 7 for an empty slot.
            int take = IntMath.Min(left, stackMax - vault[i].Count);
            vault[i] = vault[i] with { Count = (ushort)(vault[i].Count + take) };
            left -= take;
        }
        for (int j = 0; j < cap && left > 0; j++)
            if (vault[j].IsEmpty)
            {
                vault[j] = s with { Count = (ushort)left };
                left = 0;
            }
    }
    private static bool Merges(in ItemStack v, in ItemStack s, int stackMax)
        => !s.IsUnique && !v.IsUnique && v.Def == s.Def && v.Flags == s.Flags && v.Count < stackMax;

    // ---- character save section: the vault follows the CHARACTER ----

    public ushort SectionId => 17;
    public ushort Version => SectionVersion;
    /// <summary>
    /// Oldest equals current, so only this section version is accepted.
    /// </summary>
    public ushort OldestVersion => SectionVersion;

    /// <summary>The vault's stock plus the expansions bought. An empty vault with no
    /// expansions exports nothing.</summary>
    public bool Export(EntityId e, SimWriter w)
    {
        if (!Rows.TryGet(e, out var row)) return false;
        var v = Vault(e);
        // IndexOfAnyExcept below zero means every slot equals ItemStack.Empty.
        if (row.Bought == 0 && v.IndexOfAnyExcept(ItemStack.Empty) < 0) return false;
        w.WriteByte(row.Bought);
        InventoryTable.WriteSlots(w, v);
        return true;
    }

    /// <summary>Does a banked-slice body parse fully under the shape Import will assume
    /// (version, expansions, slots, no trailing bytes)? No side effects.</summary>
    public static bool SliceParses(byte[] bytes, ushort version)
    {
        var scratch = new ItemStack[N];
        try
        {
            var r = new SimReader(bytes);
            // Short-circuits: on a version mismatch nothing is read.
            return version == SectionVersion
                && r.ReadByte() <= MaxExpansions
                && InventoryTable.ReadSlots(ref r, scratch)
                && r.Remaining == 0;
        }
        catch (SimFormatException) { return false; }
    }

    public void Import(EntityId e, ushort version, byte[] bytes, long recordTick, long now)
    {
        ref var row = ref Ensure(e);
        // Clear the vault and expansions before checking the slice, so a rejected slice leaves an
        // empty vault with none bought rather than stale stock.
        var v = Vaults[(int)e.Index];
        Array.Clear(v);
        row.Bought = 0;
        // Parsing is checked first against a scratch vault, so a bad slice never half-fills the
        // live vault.
        if (!SliceParses(bytes, version)) return;
        var r = new SimReader(bytes);
        row.Bought = r.ReadByte();
        InventoryTable.ReadSlots(ref r, v);
        // Every slot is reanchored from the record's tick to now, including empty ones.
        for (int i = 0; i < N; i++) v[i] = v[i].Reanchored(recordTick, now);
    }

    // ---- persistence: rows + the vault beside them ----

    public void Write(SimWriter w)
    {
        Rows.Write(w, static (SimWriter w, in BankRow row) =>
        {
            w.WriteByte(row.Bought);
            w.WriteEntity(row.OpenNpc);
            w.WriteInt32(row.Player);
        });
        foreach (var e in Rows)
            InventoryTable.WriteSlots(w, Vaults[(int)e.Index]);
    }

    public void Read(ref SimReader r, int version)
    {
        // A row claiming more expansions than MaxExpansions fails the whole load.
        Rows.Read(ref r, version, 1, 1, static (ref SimReader r, int _) => new BankRow
        {
            Bought = r.ReadByte(),
            OpenNpc = r.ReadEntity(),
            Player = r.ReadInt32(),
        } is var row && row.Bought <= MaxExpansions
            ? row : throw new SimFormatException("bank save: more expansions than any bank sells"));
        // Vaults of rows absent from the save are dropped; vaults are read back in the same row
        // order Write used.
        Array.Clear(Vaults);
        var live = new List<EntityId>();
        foreach (var e in Rows) live.Add(e);
        foreach (var e in live)
        {
            int slot = (int)e.Index;
            // An entity index past the array's end grows the column before the vault is allocated.
            if (slot >= Vaults.Length) EntityColumns.Grow(ref Vaults, EntityColumns.GrownCapacity(Vaults.Length, slot));
            Vaults[slot] = new ItemStack[N];
            if (!InventoryTable.ReadSlots(ref r, Vaults[slot]))
                throw new SimFormatException("bank save: bad vault");
        }
        Journal.Clear();   // a resume never re-emits the dead session's events
    }
}
