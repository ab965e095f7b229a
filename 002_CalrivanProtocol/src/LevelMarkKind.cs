/*
 * Byte codes for level mark kinds, numbered from 1.
 */
namespace Calrivan.Protocol;

public enum LevelMarkKind : byte
{
    Hold = 1,
    Light = 2,
    Stair = 3,
    Fire = 4,
}
