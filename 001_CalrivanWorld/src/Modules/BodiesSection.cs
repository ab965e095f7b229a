/*
 * Decodes the save report's counts from raw bytes: slots and bodies as 32-bit integers, then
 * players as one byte.
 */
using Obririx.Sim.Kernel;
namespace Calrivan.World.Modules;
internal static class BodiesSection
{
    public const ushort Current = 1, Oldest = 1;
    public const int Bytes = 9; // slots + bodies + players: the save report's counts.
    public static (int Slots, int Bodies, byte Players) Read(byte[] bytes)
    { var r = new SimReader(bytes); return (r.ReadInt32(), r.ReadInt32(), r.ReadByte()); }
}
