namespace Calrivan.World.Ports;

/// <summary>One authored dungeon channel (CDDA Route 85), per
/// <c>data/maps/world/dungeon_channel.md</c>: route into a tier, or rejoin.
/// Flat data so the System can sit outside the World module.</summary>
public readonly record struct DungeonChannel(uint Id, int[] Path, bool Source,
    int Hatch, int Closed, int Open, int Lights)
{
    /// <summary>Sentinel for "no hatch" / "no channel".</summary>
    public const int None = -1;

    /// <summary>Number of interior journey points.</summary>
    public int PointCount => Path.Length / 2;

    /// <summary>Destination channel id for a terminal (<see cref="Hatch"/> is
    /// not <see cref="None"/>): the open branch when <c>hatchOpen</c>, else the
    /// closed one. Only terminals have hatches; elsewhere <see cref="None"/>
    /// already means "stop here".</summary>
    public int Next(bool hatchOpen) => Hatch == None ? None : (hatchOpen ? Open : Closed);
}
