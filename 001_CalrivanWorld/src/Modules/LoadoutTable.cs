using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>Loadouts — the gear each entity carries and wears. Every entity starts with the spawn kit (sword, shield, bow).</summary>
internal sealed class LoadoutTable : ILoadoutView, ILoadoutSection, ICharacterSection
{
    public const int W = 9;
    public const ushort SectionVersion = 3;        // the per-entity slice format
    public int Slots;                              // highest index ever present + 1
    private int _rows;                             // worn rows handed out so far
    public int GearTierCap;                        // force_gear_tier: nonzero overrides the party cap
    public const int SaveVersion = 6;              // v6: the per-entity PartyCap column

    // The column set.
    public uint[] Gen = [];
    public int[] RowOf = [];                       // 1 + the entity's worn row, 0 none
    public ItemStack[] Worn = [];                  // W per row
    private readonly ItemStack[] _none = new ItemStack[W];   // the one row no entity owns — cleared each time it is handed out
    public Weapon[] WeaponCol = [];
    public long[] SwapReadyAt = [];
    public int[] PartyCap = [];                    // per entity, the party gear cap — 0 = none

    /// <summary>The item defs, by hash — installed by <c>SetDefs</c>.</summary>
    private readonly Dictionary<uint, ItemDef> _defs = [];
    private readonly Dictionary<string, WeaponFamilyDef> _families = new(StringComparer.Ordinal);   // def.family -> the move list, installed alongside the defs
    private readonly Dictionary<uint, PropertyDef> _properties = [];   // property hash -> its def

    /// <summary>Installs the item, property and weapon-family defs, and rejects an item that names a property no def declares.</summary>
    public void SetDefs(DefDb defs)
    {
        _defs.Clear();
        foreach (var d in defs.All<ItemDef>("loadout")) _defs[d.Hash] = d;
        _properties.Clear();
        foreach (var p in defs.All<PropertyDef>("loadout")) _properties[p.Hash] = p;
        foreach (var d in defs.All<ItemDef>("loadout"))
            if (d.Property is { } pn && !_properties.ContainsKey(ContentId.Hash(pn)))
                throw new FormatException($"item {d.Id}: property '{pn}' has no property def");
        _families.Clear();
        foreach (var f in defs.All<WeaponFamilyDef>("stats")) _families[f.Id] = f;
    }

    public ItemDef? Def(uint def) => _defs.TryGetValue(def, out var d) ? d : null;

    /// <summary>The property def with this hash, or null.</summary>
    public PropertyDef? PropertyOf(uint hash) => _properties.TryGetValue(hash, out var p) ? p : null;

    /// <summary>
    /// Generation 0 never matches, so a zero generation always reads as absent; the uint casts
    /// reject negative indices in the same comparison.
    /// </summary>
    public bool Has(int index, uint generation) => generation != 0 && (uint)index < (uint)Slots && Gen[index] == generation;

    public Loadout At(int index, uint generation)
    {
        if (!Has(index, generation)) return Starting;
        var span = Row(index);
        var def = span[0].Def;
        return new(def, span[1].Def, span[2].Def, WeaponCol[index], SwapReadyAt[index], MovesetOf(def));
    }

    /// <summary>The move list of the weapon family the item names, or null.</summary>
    public MovesetDef? MovesetOf(uint def)
    {
        // Def 0 means no item, so it has no move list.
        var item = def == 0 ? null : Def(def);
        var moves = item?.Family is { } f && _families.TryGetValue(f, out var fam) ? fam.Moveset : null;
        return moves;
    }

    /// <summary>
    /// Only the three hand slots have spawn gear; every other slot starts empty.
    /// </summary>
    public static ItemStack StartingIn(ItemSlot s) => s switch
    {
        ItemSlot.MainHand => new(SwordDef, 1),
        ItemSlot.OffHand => new(ShieldDef, 1),
        ItemSlot.Ranged => new(BowDef, 1),
        _ => ItemStack.Empty,
    };

    private static readonly uint SwordDef = ContentId.Hash("base:sword"), ShieldDef = ContentId.Hash("base:shield"), BowDef = ContentId.Hash("base:bow");
    public static readonly Loadout Starting = new(SwordDef, ShieldDef, BowDef, Weapon.SwordAndShield, long.MinValue / 4, null);

    /// <summary>
    /// A slot index of W or above reads as empty, not as spawn gear.
    /// </summary>
    public ItemStack WornAt(EntityId entity, ItemSlot slot) => (byte)slot < W
        ? (Has((int)entity.Index, entity.Generation) ? Row((int)entity.Index)[(byte)slot] : StartingIn(slot))
        : ItemStack.Empty;

    /// <summary>
    /// Rows are handed out by Ensure; an index without one gets the shared scratch row, so writes
    /// into it are lost and the span is zeroed again by the next such call.
    /// </summary>
    public Span<ItemStack> Row(int i)
    {
        if ((uint)i < (uint)RowOf.Length && RowOf[i] is var row and not 0)
            return Worn.AsSpan((row - 1) * W, W);
        Array.Clear(_none);   // no row: zeros
        return _none;
    }

    public int Ensure(EntityId e)
    {
        var i = (int)e.Index;
        if (Has(i, e.Generation)) return i;
        if (i >= Gen.Length)
        {
            var grown = EntityColumns.GrownCapacity(Gen.Length, i);
            EntityColumns.Grow(ref Gen, grown);
            EntityColumns.Grow(ref RowOf, grown);
            EntityColumns.Grow(ref WeaponCol, grown);
            EntityColumns.Grow(ref SwapReadyAt, grown);
            EntityColumns.Grow(ref PartyCap, grown);
        }
        // A row, once given to an index, is never returned, so a recycled entity keeps its row and
        // only its contents are reset below.
        if (RowOf[i] == 0)
        {
            // Checks room for the next row; growing Worn can move the array, so a span taken from
            // Row before this call no longer points at live storage.
            if ((_rows + 1) * W > Worn.Length) EntityColumns.Grow(ref Worn, EntityColumns.GrownCapacity(Worn.Length / W, _rows) * W);
            RowOf[i] = ++_rows;
        }
        // A fresh or recycled entity starts from the spawn gear.
        Gen[i] = e.Generation;
        var slots = Row(i);
        PartyCap[i] = 0;
        for (var s = 0; s < W; s++) slots[s] = StartingIn((ItemSlot)(byte)s);
        WeaponCol[i] = Starting.Weapon;
        SwapReadyAt[i] = Starting.SwapReadyAt;
        if (i >= Slots) Slots = i + 1;
        return i;
    }

    /// <summary>An entity's gear totals — the sum of every worn piece's bonus, its property's included, after breakage and the tier cap.</summary>
    public GearStats Totals(int i)
    {
        var cap = GearTierCap != 0 ? GearTierCap : (uint)i < (uint)PartyCap.Length ? PartyCap[i] : 0;   // force_gear_tier wins when set; otherwise the party cap (0 = none)
        GearStats total = GearStats.None;
        ItemDef? d = null;
        var span = Row(i);
        for (var s = 0; s < W; s++)
        {
            // Order matters: the property bonus is added first, then breakage is applied, then the
            // tier cap per piece.
            if (span[s].IsEmpty || (d = Def(span[s].Def)) is null) continue;   // an unknown def contributes nothing
            var bonus = PieceRules.CarriesProperty(in span[s]) && PropertyOf(span[s].Property) is { } p ? GearStats.Sum(d.Gear, p.Bonus) : d.Gear;
            var counted = IsBroken(in span[s], d) ? DurabilityRules.Broken(in bonus) : bonus;
            var capped = GearTierRules.Capped(in counted, d.GearTier, cap);   // the tier cap, per piece
            total = GearStats.Sum(in total, in capped);
        }
        return total;
    }

    /// <summary>A piece is broken once its wear reaches its max durability; a def without a max durability never breaks.</summary>
    public static bool IsBroken(in ItemStack s, ItemDef d) => d.MaxDurability > 0 && s.Wear >= s.MaxDurability(d);

    // ─── ILoadoutSection ────────────────────────────────────────────────────

    /// <summary>The per-entity loadout slice: the worn pieces, then the weapon byte.</summary>
    public ushort SectionId => 5;
    public ushort Version => SectionVersion;
    /// <summary>
    /// Equal to Version, so only the current slice format is accepted.
    /// </summary>
    public ushort OldestVersion => SectionVersion;

    /// <inheritdoc/>
    public bool Export(EntityId e, SimWriter w)
    {
        var i = (int)e.Index;
        if (!Has(i, e.Generation)) return false;
        InventoryTable.WriteSlots(w, Row(i));
        w.WriteByte((byte)WeaponCol[i]);
        return true;
    }

    /// <summary>
    /// weapon is set before any early return so a refused slice still leaves the default.
    /// </summary>
    private static bool ReadSlice(byte[] bytes, ushort version, scoped Span<ItemStack> worn, out Weapon weapon)
    {
        weapon = Starting.Weapon;
        if (version != SectionVersion) return false;
        try
        {
            var r = new SimReader(bytes);
            if (!InventoryTable.ReadSlots(ref r, worn)) return false;
            var code = r.ReadByte();
            // Only codes 0 and 1 are accepted, and trailing bytes refuse the slice.
            if (code > 1 || r.Remaining != 0) return false;
            weapon = (Weapon)code;
            return true;
        }
        catch (SimFormatException)
        {
            return false;
        }
    }

    /// <summary>Whether these bytes parse as a loadout slice of this version.</summary>
    public static bool SliceParses(byte[] bytes, ushort version) =>
        ReadSlice(bytes, version, stackalloc ItemStack[W], out _);

    /// <summary>Imports a loadout slice into row <paramref name="i"/>, re-anchoring each piece from the record's tick to now; a slice that does not parse resets the row to the spawn gear.</summary>
    public void Import(int i, ushort version, byte[] bytes, long recordTick, long now)
    {
        // i must already have a row from Ensure; otherwise the pieces land in scratch and are
        // lost.
        var worn = Row(i);
        // The slice is parsed into scratch first, so a slice that fails partway never leaves the
        // live row half overwritten.
        Span<ItemStack> buf = stackalloc ItemStack[W];
        if (ReadSlice(bytes, version, buf, out var weapon))
        {
            for (var s = 0; s < W; s++) worn[s] = buf[s].Reanchored(recordTick, now);
            WeaponCol[i] = weapon;
            // Far in the past, so a swap is ready at once; dividing by 4 leaves headroom for
            // arithmetic on it.
            SwapReadyAt[i] = long.MinValue / 4;
        }
        else
        {
            // A refused slice resets the live row to the spawn default.
            for (var s = 0; s < W; s++) worn[s] = StartingIn((ItemSlot)(byte)s);
            WeaponCol[i] = Starting.Weapon;
            SwapReadyAt[i] = Starting.SwapReadyAt;
        }
    }

    public void Write(SimWriter w)
    {
        w.WriteInt32(GearTierCap);
        var n = 0;
        // The count is written ahead of the entries, so the live slots are counted in a first
        // pass.
        for (var i = 0; i < Slots; i++) if (Gen[i] != 0) n++;
        w.WriteInt32(n);
        for (var i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            // Field order here must match Read exactly.
            InventoryTable.WriteSlots(w, Row(i));
            w.WriteByte((byte)WeaponCol[i]);
            w.WriteInt64(SwapReadyAt[i]);
            w.WriteInt32(PartyCap[i]);   // the per-entity party cap, saved since v6
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("loadout", version, SaveVersion, SaveVersion);
        // Clearing Gen makes every entity absent, so Ensure reinitialises each saved entity while
        // existing rows keep their storage.
        Array.Clear(Gen);
        Slots = 0;
        GearTierCap = r.ReadInt32();
        // Both caps are limited to 0 through 5; a value outside that range refuses the save.
        if (GearTierCap is < 0 or > 5) throw new SimFormatException("loadout save: gear tier cap out of range");
        var n = r.ReadInt32();
        for (var k = 0; k < n; k++)
        {
            var i = r.ReadInt32();
            // i is read before the generation, since arguments evaluate left to right.
            var slot = Row(Ensure(new((uint)i, r.ReadUInt32())));
            if (!InventoryTable.ReadSlots(ref r, slot)) throw new InvalidOperationException($"loadout save: bad worn slots");
            WeaponCol[i] = (Weapon)r.ReadByte();
            SwapReadyAt[i] = r.ReadInt64();
            PartyCap[i] = r.ReadInt32();
            if (PartyCap[i] is < 0 or > 5) throw new SimFormatException("loadout save: party gear cap out of range");
        }
    }
}
