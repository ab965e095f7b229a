using System.Collections.Generic;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// Everything the minimap renders, as a source the view reads.
/// </summary>
public interface IMapSource
{
    /// <summary>
    /// False until the replicated snapshots land — on a first connection the session exists before the world
    /// does.
    /// </summary>
    public bool Ready { get; }

    /// <summary>
    /// The view's only notion of which level it shows.
    /// </summary>
    public uint ZoneId { get; }

    /// <summary>
    /// The dungeon floor's key, empty on the surface. The view reads it for the dungeon floor's label.
    /// </summary>
    public string CaveKey { get; }

    /// <summary>
    /// The player's own position in integer map coordinates.
    /// </summary>
    public int SelfX { get; }

    public int SelfY { get; }

    /// <summary>
    /// A byte, so facing has at most 256 distinct steps.
    /// </summary>
    public byte SelfFacing { get; }

    /// <summary>
    /// Read these only once Ready is true; before then the world may not exist.
    /// </summary>
    public IReadOnlyList<MapBody> Party { get; }
    public IReadOnlyList<MapBody> Monsters { get; }

    /// <summary>Reads what arrived since the last frame.</summary>
    public void Poll();
}
