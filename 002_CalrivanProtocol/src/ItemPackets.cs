using Calrivan.World;

namespace Calrivan.Protocol;

public enum ItemContainer : byte
{
    /// <summary>
    /// Bag is zero, so an unset container byte means the bag.
    /// </summary>
    Bag = 0,
    Equipment = 1,
}

public enum ItemOp : byte
{
    Move = 1,
    Split = 2,
    Destroy = 3,
    Sort = 4,
    Equip = 5,
    Unequip = 6,
}

public enum RuneOp : byte
{
    Socket = 0,
    Unsocket = 1,
    Last = 1,
}
