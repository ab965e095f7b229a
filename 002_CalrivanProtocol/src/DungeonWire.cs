/*
 * Wire constants for dungeon objects: flag bits and a kind shift for packed point bytes, an extent
 * mask with flag bits for 16-bit door words, and object kind bytes.
 */
namespace Calrivan.Protocol;

public static class DungeonWire
{
    public const byte BrazierKind = 6;
    public const byte PointOn = 1 << 0;
    public const byte PointRotted = 1 << 4;
    public const byte PointHeld = 1 << 5;
    public const int PointKindShift = 1;
    /// <summary>
    /// A door word's extent sits in its low 11 bits, and the portal, growing and open flags take
    /// bits 13 to 15.
    /// </summary>
    public const ushort DoorExtentMask = 0x7FF;
    public const ushort DoorPortal = 1 << 13;
    public const ushort DoorGrowing = 1 << 14;
    public const ushort DoorOpen = 1 << 15;
}

public enum WorldObjectKind : byte
{
    Hazard = 1,
    DungeonPoint = 2,
    DungeonDoor = 3,
    DungeonBoss = 4,
    SurfaceStrip = 5,
    Cow = 6,
    SurfaceStripItem = SurfaceStrip,
}
