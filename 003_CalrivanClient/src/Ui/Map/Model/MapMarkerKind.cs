namespace Calrivan.Client.Ui.Map.Model;

/// <summary>
/// A symbol, not a sentence — labels clutter a small panel.
/// </summary>
public enum MapMarkerKind
{
    /// <summary>
    /// Hearth is 0, the value a default marker kind holds.
    /// </summary>
    Hearth,
    DungeonDoor,
    RestHearth,
    /// <summary>A room's way onward, distinct from <see cref="DungeonDoor"/>.</summary>
    Exit,
    Lantern,

    /// <summary>A forge, bank, vendor or other station.</summary>
    Station,
    CaveMouth,
    BuildingSite,
}
