using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// One player's look on the wire: five palette bytes, then a length-prefixed name. A name that is not
/// canonical after normalization is dropped rather than drawn.
/// </summary>
public static class AppearancePacket
{
    /// <summary>Type byte, five look bytes and the name's length byte.</summary>
    public const int MinSize = 7;
    /// <summary>
    /// 7 fixed bytes plus up to 48 name bytes gives 55.
    /// </summary>
    public const int MaxSize = 7 + Nickname.MaxBytes;

    public static int Write(Span<byte> dest, Appearance a)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.Appearance);
        w.U8(a.Build); w.U8(a.Outfit); w.U8(a.Skin); w.U8(a.Hair); w.U8(a.Freckles);
        Nickname.Write(ref w, a.Name);
        // Returns the byte count: 7 plus the name's UTF-8 length.
        return w.Position;
    }

    /// <summary>Reads a look. A name that fails canonical validation is reported through
    /// <paramref name="nameOk"/> and left empty; the palette indices are the caller's to bound.</summary>
    public static Appearance Read(ref WireReader r, out bool nameOk)
    {
        // The read order matches Write: build, outfit, skin, hair, freckles.
        byte build = r.U8(), outfit = r.U8(), skin = r.U8(), hair = r.U8(), freckles = r.U8();
        var name = Nickname.ReadBytes(ref r);
        // Normalize, do not just check: what is validated and what is shown share one form.
        nameOk = Nickname.TryNormalize(name, out var canonical);
        // When nameOk is false, canonical is empty, so the look carries no name. The indices are
        // passed through unchecked.
        return new Appearance(build, outfit, skin, hair, freckles, canonical);
    }
}
