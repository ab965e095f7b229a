/*
 * Op bytes for item and rune intents; Discard and Destroy share byte 3.
 */
using Calrivan.World;

namespace Calrivan.Protocol;

public enum ItemOp : byte
{
    Move = 1,
    Split = 2,
    Destroy = 3,
    Sort = 4,
    Equip = 5,
    Unequip = 6,
    Discard = Destroy,
}

public enum RuneOp : byte
{
    Socket = 0,
    Unsocket = 1,
    Last = 1,
    Clear = 2,
}
