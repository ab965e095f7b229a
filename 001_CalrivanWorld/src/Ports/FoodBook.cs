/*
 * Indexes foods and buffs by hash so that lookups by item or buff hash go straight to the entry.
 * The constructor loads buffs first so that each food's buff can be checked, and it throws on any
 * food whose buff is not listed.
 */
using System;
using System.Collections.Generic;

namespace Calrivan.World.Ports;

/// The catalog of food and the buffs it grants. A world without
/// food uses Empty.
public sealed class FoodBook
{
    public static readonly FoodBook Empty = new(System.Array.Empty<FoodDef>(),
        System.Array.Empty<BuffDef>());

    private readonly Dictionary<uint, FoodDef> _foods = new();
    private readonly Dictionary<uint, BuffDef> _buffs = new();

    public FoodBook(IReadOnlyList<FoodDef> foods, IReadOnlyList<BuffDef> buffs)
    {
        foreach (var b in buffs)
            _buffs[b.Hash] = b;
        foreach (var f in foods)
        {
            if (f.Buff != null && !_buffs.ContainsKey(f.BuffHash))
                throw new FormatException($"food {f.Id}: no buff def {f.Buff}");
            _foods[f.Hash] = f;
        }
    }

    /// <summary>
    /// Hash 0, or a hash not in the book, gives null.
    /// </summary>
    public FoodDef? Of(uint item) =>
        item != 0 && _foods.TryGetValue(item, out var d) ? d : null;

    public BuffDef? Buff(uint hash) =>
        hash != 0 && _buffs.TryGetValue(hash, out var d) ? d : null;

    public int Count => _foods.Count;
}
