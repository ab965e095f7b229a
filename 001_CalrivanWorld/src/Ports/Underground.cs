namespace Calrivan.World.Ports;

/// <summary>
/// Where a map's cave band lies, by row and in world millimetres: a buffer row
/// above it, then the band from its first row on.
/// </summary>
public static class Underground
{
    /// <summary>The buffer row just above the band.</summary>
    public const int BufferRow = 28;

    /// <summary>The first row that can hold a cave.</summary>
    public const int FirstRow = 29;

    /// <summary>The top of the buffer row, in millimetres.</summary>
    public const int BufferMinY = 1_792_000;

    /// <summary>The top of the band's first row, in millimetres.</summary>
    public const int MinY = 1_856_000;

    /// <summary>True inside the cave band.</summary>
    public static bool InBand(int y) => y >= MinY;

    /// <summary>True from the buffer row on, the band included.</summary>
    public static bool Reserved(int y) => y >= BufferMinY;
}
