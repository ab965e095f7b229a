/*
 * Builds a read-only snapshot of the rune bench from raw gear and bag entries. The snapshot holds
 * the chosen weapon's sockets and what fills them, the bag's runes with fitting ones first, the
 * coins and the first free bag slot. Static helpers turn a weapon family or a server reject code
 * into a localization key. Of derives every value and the constructor only stores them.
 */
namespace Calrivan.Client.Ui.Runes.Model;
using System.Collections.Generic;
using Calrivan.World.Ports;

public sealed class RuneBenchModel
{
    public RuneBenchModel(ItemSlot weapon, uint weaponDef, string weaponNameKey, string? family, int sockets,
                          IReadOnlyList<BenchSocket> slots, IReadOnlyList<BenchRune> runes, long coins,
                          int freeBagSlot)
    {
        Weapon = weapon;
        WeaponDef = weaponDef;
        WeaponNameKey = weaponNameKey;
        Family = family;
        Sockets = sockets;
        Slots = slots;
        Runes = runes;
        Coins = coins;
        FreeBagSlot = freeBagSlot;
    }

    public ItemSlot Weapon { get; }

    public uint WeaponDef { get; }

    public string WeaponNameKey { get; }

    public string? Family { get; }

    public int Sockets { get; }

    public IReadOnlyList<BenchSocket> Slots { get; }

    public IReadOnlyList<BenchRune> Runes { get; }

    public long Coins { get; }

    public int FreeBagSlot { get; }

    /// <summary>
    /// A fixed fee: CanPay is false with 9 coins and true with 10.
    /// </summary>
    public static int Fee => 10;

    public bool CanPay => Coins >= Fee;

    /// <summary>
    /// Of writes 0 when the weapon slot is empty, out of range or unknown to the item lookup, so
    /// this is false in all those cases.
    /// </summary>
    public bool HasWeapon => WeaponDef != 0;

    public int EmptySocket
    {
        // Scans in Slots order and returns the socket number of the first one holding rune 0, or
        // -1 when every socket is filled or the weapon has none.
        get { foreach (BenchSocket b in Slots) { if (b.Rune == 0) return b.Socket; } return -1; }
    }

    public static RuneBenchModel Of(ItemSlot weapon, System.ReadOnlySpan<Calrivan.Protocol.ItemSlotEntry> gear,
                                    System.ReadOnlySpan<Calrivan.Protocol.ItemSlotEntry> bag, long coins,
                                    System.Func<uint, Calrivan.World.Ports.ItemDef?> items,
                                    Calrivan.World.Ports.RuneBook runes)
    {
        // An index past the gear array yields a default entry whose Count is 0, so def below stays
        // null.
        Calrivan.Protocol.ItemSlotEntry one = (byte)weapon < gear.Length ? gear[(byte)weapon] : default;
        Calrivan.World.Ports.ItemDef? def = one.Count != 0 ? items(one.Def) : null;
        // Capped at three: a definition with 5 rune slots still gives 3 sockets.
        int sockets = def is { } ? System.Math.Min(def.RuneSlots, 3) : 0;
        var bench = new List<BenchSocket>();
        for (int i = 0; i < sockets; i++)
        {
            uint rune = one.Rune(i);
            Calrivan.World.Ports.RuneDef? source = runes.Of(rune);
            // A rune id the book does not know shows as an empty socket with rune 0, an empty key
            // and zero cost.
            bench.Add(new BenchSocket(i, source is { } ? rune : 0,
                                      source is { } ? Calrivan.World.Ports.ItemDef.DefaultKey(source.Id) : "",
                                      source?.FocusCost ?? 0));
        }

        var inscryptions = new List<BenchRune>();
        int free = -1;
        for (int i = 0; i < bag.Length; i++)
        {
            var entry = bag[i];
            if (entry.Count == 0)
            {
                // Remembers only the first empty bag index; it stays -1 when the bag has no empty
                // slot.
                if (free < 0) free = i;
                continue;
            }
            Calrivan.World.Ports.RuneDef? rune = runes.Of(entry.Def);
            // Bag items that are not runes are left out.
            if (rune is null) continue;
            // Without a weapon no rune fits. A rune that does not fit keeps its family so NeedsKey
            // can explain why.
            bool fits = def is { } && rune.Fits(def.Family);
            inscryptions.Add(new BenchRune(i, rune.Hash, Calrivan.World.Ports.ItemDef.DefaultKey(rune.Id),
                                           rune.FocusCost, fits, fits ? "" : rune.Family));
        }
        // Fitting runes first, the rest after.
        var ordered = new List<BenchRune>(inscryptions.Count);
        // Two passes keep bag order within the fitting group and within the rest.
        foreach (BenchRune r in inscryptions) if (r.Fits) ordered.Add(r);
        foreach (BenchRune r in inscryptions) if (!r.Fits) ordered.Add(r);
        return new RuneBenchModel(weapon, def is { } ? one.Def : 0, def?.NameKey ?? "", def?.Family, sockets, bench,
                                  ordered, coins, free);
    }

    /// <summary>Why a rune does not fit the bench weapon, as a localization key.</summary>
    public static string NeedsKey(string? family) => family switch
    {
        "base:sword_shield" => "ui.runes.needs.sword_shield",
        "base:two_handed" => "ui.runes.needs.two_handed",
        "base:bow" => "ui.runes.needs.bow",
        _ => "ui.runes.needs.other",
    };

    /// <summary>
    /// Any code not listed maps to the generic reject key.
    /// </summary>
    public static string RejectKey(string code) => code switch
    {
        "rune.in-fight" => "ui.runes.reject.in_fight",
        "rune.family" => "ui.runes.reject.family",
        "rune.socket" => "ui.runes.reject.socket",
        "inventory.bag-full" => "ui.runes.reject.bag_full",
        "wallet.overdraw" => "ui.runes.reject.coins",
        _ => "ui.runes.reject.other",
    };
}
