/*
 * Encodes and decodes the test hook message. Write emits the packet type byte, the op byte and the
 * signed dx and dy, then a u32 species only when species is nonzero, so a message is either Size
 * or SizeWithSpecies bytes long. Neither reader takes a type byte; both begin at the op. Read
 * accepts only the six-byte form, while ReadWithSpecies also takes the four species bytes and
 * returns 0 when they are absent. The op numbers below are not declared in numeric order.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>
/// The server test hooks, riding one client→server message: op byte then dx/dy (0 where an
/// op takes none) in a fixed six bytes, optionally followed by a u32 species.
/// </summary>
public static class TestHookPacket
{
    /// <summary>
    /// Six bytes counting the type byte: type, op, dx (2) and dy (2).
    /// </summary>
    public const int Size = 1 + 1 + 2 + 2;
    public const int SizeWithSpecies = Size + 4;

    /// <summary>
    /// Passing species 0 gets the six-byte form, because Write skips a zero species.
    /// </summary>
    public static int Write(Span<byte> dest, byte op, short dx, short dy) => Write(dest, op, dx, dy, 0);

    public static int Write(Span<byte> dest, byte op, short dx, short dy, uint species)
    {
        var writer = new WireWriter(dest);
        writer.U8((byte)PacketType.TestHook);
        writer.U8(op);
        writer.I16(dx);
        writer.I16(dy);
        // A zero species is never written, so a caller cannot send species 0 explicitly, and
        // ReadWithSpecies can use 0 to mean absent.
        if (species != 0) writer.U32(species);
        return writer.Position;
    }

    public static (byte Op, short Dx, short Dy) Read(ref WireReader r)
    {
        var op = r.U8();
        var dx = r.I16();
        var dy = r.I16();
        // Any trailing bytes make this reader throw, a species tail included, so messages that
        // carry a species need ReadWithSpecies.
        if (r.Remaining != 0) throw new FormatException("test hook size");
        return (op, dx, dy);
    }

    public static (byte Op, short Dx, short Dy, uint Species) ReadWithSpecies(ref WireReader r)
    {
        var op = r.U8();
        var dx = r.I16();
        var dy = r.I16();
        // Only exactly four remaining bytes are read as species; one to three, or more than four,
        // are left unread and the next check throws.
        var species = r.Remaining == 4 ? r.U32() : 0u;
        if (r.Remaining != 0) throw new FormatException("test hook size");
        return (op, dx, dy, species);
    }

    public const byte OpSpawnWolf = 1;
    public const byte OpStrike = 2;
    public const byte OpDodgeKind = 3;
    public const byte OpReviving = 4;

    public const byte OpGrantItem = 5;
    public const ushort GrantCount = 10;

    public const byte OpGrantGear = 6;

    public const byte OpEnterInstance = 7;

    public const byte OpGrantLoot = 8;

    public const byte OpHazard = 9;

    public const byte OpBrand = 10;

    public const byte OpBraziers = 11;

    public const byte OpStanding = 12;

    public const byte OpQuest = 13;

    public const byte OpVillage = 14;

    public const byte OpCoins = 15;

    public const byte OpSkillXp = 17;

    public const byte OpNodeCharges = 18;
    public const byte OpDurability = 16;

    public const byte OpHealth = 20;

    public const byte OpTradeLimit = 21;

    public const byte OpDoor = 22;

    public const byte OpFocus = 25;

    public const byte OpSocketRune = 26;

    public const byte OpPartyPositions = 23;

    public const byte OpSpawnLive = 27;

    public const byte OpSurface = 29;

    public const byte OpBarrels = 30;

    public const byte OpKill = 32;
    public const short KillAll = 1;

    public const byte OpNight = 28;

    public const byte OpLevel = 33;

    public const byte OpChill = 34;

    public const byte OpCow = 35;

    public const byte OpBlow = 36;

    public const byte OpRunPay = 37;
    public const int MaxRunPays = 20;

    public const byte OpRunObjectiveDone = 38;

    public const byte OpRunStair = 39;

    public const byte OpRunModifier = 40;

    public const byte OpRunLantern = 41;
}
