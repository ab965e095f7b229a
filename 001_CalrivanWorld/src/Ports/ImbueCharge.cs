using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// The rune a hit carries and its rank. `Rune == 0` is bare-handed or nothing
/// of the kind.
public readonly record struct ImbueCharge(uint Rune, byte Rank)
{
    public static readonly ImbueCharge None = default;

    public bool IsSet => Rune != 0;

    /// <summary>
    /// Read must take the fields in this order: a 32-bit rune, then a rank byte.
    /// </summary>
    public void Write(SimWriter w) { w.WriteUInt32(Rune); w.WriteByte(Rank); }
    public static ImbueCharge Read(ref SimReader r) =>
        new(r.ReadUInt32(), r.ReadByte());
}
