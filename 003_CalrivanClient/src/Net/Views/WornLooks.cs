using System.Collections.Generic;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Which model a character wears in each equipment slot.
/// </summary>
public static class WornLooks
{
    /// <summary>The render-part name for each slot, in slot order.</summary>
    public static readonly string[] SlotNames = ["head", "chest", "legs", "hands", "feet", "cloak"];

    /// <summary>The model used per slot for a worn item that has no model of its own.</summary>
    private static readonly string[] Pieces =
    [
        "head_hood", "chest_tunic", "legs_trousers",
        "hands_gloves", "feet_boots", "cloak_wool",
    ];

    /// <summary>
    /// What a slot shows when empty: bare chest, legs and feet, the rest nothing.
    /// </summary>
    private static readonly string[] Bare = [null, "chest_tunic", "legs_trousers", null, "feet_boots", null];

    /// <summary>
    /// The model to apply for slot <paramref name="k"/>: a worn item maps through <paramref name="items"/>
    /// to its model, or to the slot's default piece when it has none; an empty slot shows its bare piece.
    /// </summary>
    public static string PieceFor(int k, uint def, IReadOnlyDictionary<string, string> items,
        System.Func<uint, string> idOf)
        => PieceFor(k, def == 0 ? null : idOf(def), items);

    /// <inheritdoc cref="PieceFor(int, uint, System.Collections.Generic.IReadOnlyDictionary{string, string}, System.Func{uint, string})"/>
    public static string PieceFor(int k, string itemId, IReadOnlyDictionary<string, string> items)
        => string.IsNullOrEmpty(itemId) ? Bare[k] : items.TryGetValue(itemId, out var m) ? m : Pieces[k];

    /// <summary>
    /// What a body wears, by slot: <paramref name="worn"/>'s item ids mapped through
    /// <paramref name="items"/> to model names, as <see cref="PieceFor(int, string, IReadOnlyDictionary{string, string})"/> decides.
    /// </summary>
    public static string[] Of(Calrivan.Protocol.WornGear worn, IReadOnlyDictionary<string, string> items, System.Func<uint, string> idOf)
    {
        // Six entries, one per SlotNames name, in the same order as Pieces and Bare. All four must
        // stay the same length, or PieceFor indexes past an end.
        var parts = new string[6];
        // Slot k is read from gear position 3 + k, so head reads 3 and cloak reads 8. A zero there
        // is an empty slot: an empty feet slot still shows feet_boots, while an empty head gives
        // null.
        for (int k = 0; k < 6; k++) parts[k] = PieceFor(k, worn.At(3 + k), items, idOf);
        return parts;
    }
}
