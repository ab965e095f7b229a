/*
 * Bit layouts for packed entity bytes: a 3-bit monster state sits below its action (shift 3), or a
 * 3-bit swing sits below five flag bits.
 */
namespace Calrivan.Protocol;

public static class EntityFlags
{
    public const byte MonsterStateMask = 0b111;
    public const int MonsterActionShift = 3;
    public const byte SwingMask = 0b111;
    public const byte Dodging = 1 << 3;
    public const byte Guarding = 1 << 4;
    public const byte Bow = 1 << 5;
    public const byte Drawing = 1 << 6;
    public const byte Down = 1 << 7;
}
