using System.IO;

namespace Calrivan.Protocol;

/// <summary>A spawn camp as the client needs it.</summary>
public sealed record ZoneCamp(string Id, int X, int Y, int RadiusMm, int Count,
    string Kind, int LeashMm)
{
    /// <summary>The creature the camp holds.</summary>
    public string Species { get; init; } = "";
    /// <summary>The band level of the camp; 0 = none.</summary>
    public int Level { get; init; }
}

/// <summary>One cave tunnel as the client needs it: its file name and the world
/// cell its far mouth sits at.</summary>
public sealed record ZoneCaveFile(string Name, int OriginX, int OriginY)
{
    /// <summary>The file name without its extension.</summary>
    public string Key => Path.GetFileNameWithoutExtension(Name);
}
