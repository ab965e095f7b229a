using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// Several players' looks and worn gear in one packet: a count, then one entry per player.
/// </summary>
public static class AppearancesPacket
{
    /// <summary>Entries per packet.</summary>
    public const int MaxEntries = 100;
    /// <summary>One entry, worst case: VarU id (5) + gen (1) + five palette bytes (5) + name length byte (1)
    /// + 16 chars at four bytes (64) + worn mask (1) + six Def u32s (24) = 85.</summary>
    public const int MaxEntrySize = 85;
    /// <summary>
    /// 100 entries of 85 bytes is 8500, plus two bytes ahead of the entries.
    /// </summary>
    public const int MaxSize = 8502;

    /// <summary>Reads the entry count, refusing one above <see cref="MaxEntries"/>.</summary>
    public static int ReadCount(ref WireReader r)
    {
        uint n = r.VarU();
        // The bound is checked before the count is used for anything.
        if (n > MaxEntries) throw new FormatException("bad appearance count");
        return (int)n;
    }

    /// <summary>Reads one entry; the name comes back as raw bytes and the look carries no name yet.</summary>
    public static ReadOnlySpan<byte> ReadEntry(ref WireReader r, out uint id, out byte gen, out Appearance look, out WornGear worn)
    {
        id = r.VarU();
        gen = r.U8();
        // C# evaluates arguments left to right, so the five reads keep the wire order build,
        // outfit, skin, hair, freckles.
        look = new Appearance(r.U8(), r.U8(), r.U8(), r.U8(), r.U8(), "");
        // The name comes before the worn gear on the wire.
        var name = Nickname.ReadBytes(ref r);
        worn = WornGear.Read(ref r);
        return name;
    }

    /// <summary>Reads every entry into <paramref name="dest"/>, refusing a count the buffer cannot hold.</summary>
    public static int Read(ref WireReader r, Span<AppearanceEntry> dest)
    {
        int n = ReadCount(ref r);
        // Checked before any entry is read, so nothing is written past dest.
        if (n > dest.Length) throw new FormatException("bad appearance count");
        for (int i = 0; i < n; i++)
        {
            var name = ReadEntry(ref r, out var id, out var gen, out var look, out var worn);
            dest[i] = new AppearanceEntry {
                Id = id, Gen = gen,
                Look = look with { Name = Nickname.Decode(name) },
                Worn = worn,
            };
        }
        return n;
    }
}

/// <summary>
/// The gear worn in item slots 3-8, each a Def or 0 for nothing. On the wire: a six-bit mask, then a u32 for
/// every set bit.
/// </summary>
public struct WornGear : System.IEquatable<WornGear>
{
    public const int Slots = 6;        // SlotHead .. SlotCloak
    public const int FirstSlot = 3;    // SlotHead
    /// <summary>
    /// A one-byte mask plus six u32s gives 25.
    /// </summary>
    public const int MaxBytes = 1 + 4 * Slots;

    public uint Head, Chest, Legs, Hands, Feet, Cloak;

    /// <summary>
    /// Slots outside 3-8 read as 0.
    /// </summary>
    public readonly uint At(int itemSlot) => (itemSlot - FirstSlot) switch {
        0 => Head, 1 => Chest, 2 => Legs, 3 => Hands, 4 => Feet, 5 => Cloak, _ => 0,
    };
    public void Set(int itemSlot, uint def) {
        // Slots outside 3-8 are ignored.
        switch (itemSlot - FirstSlot) {
            case 0: Head = def; break;   case 1: Chest = def; break;
            case 2: Legs = def; break;   case 3: Hands = def; break;
            case 4: Feet = def; break;   case 5: Cloak = def; break;
        }
    }

    public readonly void Write(ref WireWriter w) {
        byte mask = 0;
        // Bit b stands for item slot 3+b, and a 0 slot is left off the wire. Example: chest and
        // cloak worn gives mask 0b100010 (34), then two u32s, 9 bytes in all.
        for (int b = 0; b < Slots; b++) if (At(FirstSlot + b) != 0) mask |= (byte)(1 << b);
        w.U8(mask);
        for (int b = 0; b < Slots; b++) if ((mask & (1 << b)) != 0) w.U32(At(FirstSlot + b));
    }
    public static WornGear Read(ref WireReader r) {
        byte mask = r.U8();
        // Any value of 64 or more sets a bit above the six slots.
        if (mask >= 64) throw new System.FormatException("bad worn mask");   // six bits, nothing above
        var g = new WornGear();
        // The u32s follow in bit order, low bit first, the same order Write emits them.
        for (int b = 0; b < Slots; b++) if ((mask & (1 << b)) != 0) g.Set(FirstSlot + b, r.U32());
        return g;
    }

    public readonly bool Equals(WornGear o) => Head == o.Head && Chest == o.Chest && Legs == o.Legs && Hands == o.Hands && Feet == o.Feet && Cloak == o.Cloak;
    public override readonly bool Equals(object? obj) => obj is WornGear o && Equals(o);
    public override readonly int GetHashCode() => System.HashCode.Combine(Head, Chest, Legs, Hands, Feet, Cloak);
    public static bool operator ==(WornGear a, WornGear b) => a.Equals(b);
    public static bool operator !=(WornGear a, WornGear b) => !a.Equals(b);
}
