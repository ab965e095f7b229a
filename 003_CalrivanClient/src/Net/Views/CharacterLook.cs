using System.Collections.Generic;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// A character's chosen look and nothing else: which silhouette, and which colour each of its
/// re-colourable slots takes.  The slot names are the part files' own, because that is what
/// the colouring pass works with.
/// </summary>
public sealed record CharacterLook(string? Build, IReadOnlyDictionary<string, string>? Slots)
{
    /// <summary>
    /// Each choice wraps modulo its table's length. The outfit's slots are copied with ordinal
    /// keys, and skin and hair then overwrite any outfit entries of the same name.
    /// </summary>
    public static CharacterLook Of(Appearance a)
    {
        // Start from the outfit's slots, then set skin and hair on top.
        Dictionary<string, string> slots = new(
            AppearanceTables.OutfitSlots[a.Outfit % AppearanceTables.OutfitSlots.Length],
            System.StringComparer.Ordinal
        )
        {
            ["slot_skin"] = AppearanceTables.SkinHex[a.Skin % AppearanceTables.SkinHex.Length],
            ["slot_hair"] = AppearanceTables.HairHex[a.Hair % AppearanceTables.HairHex.Length],
        };
        return new CharacterLook(AppearanceTables.Builds[a.Build % AppearanceTables.Builds.Length], slots);
    }
}
