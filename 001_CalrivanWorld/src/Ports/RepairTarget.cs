/*
 * Names a repair's scope in one byte, and Last equals Bag, the top value 2.
 */
namespace Calrivan.World.Ports;

public enum RepairTarget : byte { All = 0, Worn = 1, Bag = 2, Last = Bag }
