using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>One buyback position: def, count, item id and the price to buy it back.</summary>
public struct VendorBuybackEntry : IWireItem<VendorBuybackEntry>
{
    /// <summary>
    /// 18 bytes per buyback position.
    /// </summary>
    public const int Size = 4 + 2 + 8 + 4;

    public uint Def;
    public ushort Count;
    public long ItemId;
    public uint Price;

    public readonly void Write(ref WireWriter w)
    {
        w.U32(Def);
        w.U16(Count);
        w.I64(ItemId);
        w.U32(Price);
    }

    public static VendorBuybackEntry Read(ref WireReader r) => new()
    {
        Def = r.U32(),
        Count = r.U16(),
        ItemId = r.I64(),
        Price = r.U32(),
    };
}

/// <summary>
/// What a vendor offers right now, server to one client on open: the vendor NPC's id for
/// echo on every intent, the vendor def (0 closed), the stock left per line in stock order,
/// then the buyback slice in index order.
/// Unlimited stock rides as the wire sentinel 65535.
/// </summary>
public struct VendorOpenPacket : IPacket<VendorOpenPacket>
{
    public const int MaxLines = 32;
    public const int MaxBuyback = 10;
    /// <summary>
    /// Real stock counts must stay below 65534, or they read as one of these two sentinels.
    /// </summary>
    public const ushort Unlimited = ushort.MaxValue;
    public const ushort Locked = ushort.MaxValue - 1;

    public uint Npc;
    public uint Vendor;
    public ushort[] Left;
    public VendorBuybackEntry[] Buyback;

    public static PacketType Type => PacketType.VendorOpen;
    public static int MaxBytes => MaxSize;
    /// <summary>
    /// 1 + 5 + 4 + 1 + 32 × 2 + 1 + 10 × 18 = 256.
    /// </summary>
    public const int MaxSize = 1 + 5 + 4 + 1 + MaxLines * 2 + 1 + MaxBuyback * VendorBuybackEntry.Size;

    /// <summary>
    /// Vendor def 0 is the closed signal.
    /// </summary>
    public readonly bool Closed => Vendor == 0;

    public readonly int Write(Span<byte> dest)
    {
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.VendorOpen);
        writer.VarU(Npc);
        writer.U32(Vendor);
        var left = Left ?? [];
        // Throws rather than let the one-byte count wrap past 32 lines.
        if (left.Length > MaxLines) throw new ArgumentOutOfRangeException(nameof(Left), "stock lines over the wire bound");
        writer.U8((byte)left.Length);
        foreach (var count in left) writer.U16(count);
        writer.List<VendorBuybackEntry>(Buyback ?? [], MaxBuyback);
        return writer.Position;
    }

    public static VendorOpenPacket Read(ref WireReader r)
    {
        var message = new VendorOpenPacket { Npc = r.VarU(), Vendor = r.U32() };
        var lines = r.U8();
        // The reader enforces the same 32-line bound.
        if (lines > MaxLines) throw new FormatException("bad vendor line count");
        message.Left = new ushort[lines];
        for (var i = 0; i < lines; i++) message.Left[i] = r.U16();
        message.Buyback = r.List<VendorBuybackEntry>(MaxBuyback, "vendor buyback");
        // A closed vendor must carry no stock and no buyback. Write does not enforce this, so such
        // a packet fails here on the receiving side.
        if (message.Vendor == 0 && (lines != 0 || message.Buyback.Length != 0))
            throw new FormatException("closed vendor with stock");
        r.End("vendor open");
        return message;
    }
}
