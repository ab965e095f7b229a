using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>
/// The place banner a catalogue zone's place kind gets, or <see cref="PlaceBanner.None"/>.
/// </summary>
public static class PlaceBanners
{
    /// <summary>The banner the zone's place entry deserves.</summary>
    public static PlaceBanner For(PlaceKind kind) => kind switch
    {
        PlaceKind.Village or PlaceKind.Town => PlaceBanner.Area,
        PlaceKind.Secret => PlaceBanner.None,
        _ => PlaceBanner.SubArea,
    };
}

/// <summary>
/// Which zone a native client plays.
/// </summary>
public static class PlayedWorld
{
    /// <summary>The played world, the zone a native build starts unless told otherwise.</summary>
    public const string ZonePath = "data/zones/well_shaft.json";

    /// <summary>
    /// A launcher's own <c>--zone=</c> or <c>-zone=</c> wins; otherwise <paramref name="path"/> is
    /// appended as <c>--zone=</c>.
    /// </summary>
    public static string[] WithZone(string[] args, string path)
    {
        // The match is ordinal and case-sensitive, and only the "=" form counts. "--zone path"
        // split over two arguments is not seen.
        foreach (var a in args)
            if (a.StartsWith("--zone=", StringComparison.Ordinal)
                || a.StartsWith("-zone=", StringComparison.Ordinal)) return args;
        // A new array is made only here. When the launcher already names a zone, the same array
        // comes back.
        return [.. args, "--zone=" + path];
    }
}

/// <summary>The banner a place gets on entry: none, an area's, a sub-area's, or the large card.</summary>
public enum PlaceBanner : byte { None, Area, SubArea, Large }
