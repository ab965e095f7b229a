/*
 * Looks up a fixed flavour line by place id; an id with no entry gets null instead of throwing,
 * and two of the places are exposed as constants for callers.
 */
using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Onboarding.Model;

/// <summary>
/// One flavour line per place.
/// </summary>
public static class Arrivals
{
    /// <summary>
    /// Both constants repeat keys of Lines verbatim, so Line(CampPlace) and Line(HearthPlace) each
    /// find their entry; renaming a key without its constant loses the line.
    /// </summary>
    public const string CampPlace = "tardale:charcoal_camp";
    public const string HearthPlace = "tardale:farmstead_hearth";

    /// <summary>
    /// Keys compare ordinally, so case must match: "Tardale:charcoal_camp" finds nothing, and every
    /// id carries the "tardale:" prefix exactly as written.
    /// </summary>
    private static readonly Dictionary<string, string> Lines = new(StringComparer.Ordinal)
    {
        ["tardale:charcoal_camp"] = "Smoke, soot and friendly faces. The kiln keeper has work for you.",
        ["tardale:farmstead_hearth"] = "Your hearth. When you fall, this is where you rise.",
        ["tardale:rootcellar_door"] = "Something old stirs below. Bring friends, and a light.",
        ["tardale:quarry_hamlet"] = "Stone dust and shut doors. The stonecutters count who came back.",
        ["tardale:quarry_hearth"] = "A hearth under the ridge. Warm your hands; the galleries are cold.",
        ["tardale:old_galleries"] = "Old galleries, dug past the stones. Something answers your steps.",
        ["tardale:sunken_mine_door"] = "The boards are pried off. Cold air breathes up from below.",
        ["tardale:mill_village"] = "The wheel stands still. The miller will want a word about the weir.",
        ["tardale:mill_weir"] = "Something clicks and scuttles in the reeds below the weir.",
        ["tardale:drowned_crypt_door"] = "Black water over old graves. The crabs fled from here; something still broods below.",
    };

    /// <summary>The flavour line for a place, or null if it has none.</summary>
    public static string? Line(string placeId) =>
        Lines.TryGetValue(placeId, out var line) ? line : null;
}
