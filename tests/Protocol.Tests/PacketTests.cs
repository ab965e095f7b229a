/*
 * Round-trips the game protocol packets through their writers and readers and checks that
 * malformed input is refused. RoundTrip writes into one shared 2 KB buffer and reads back only the
 * length the writer returned. Packet.Read therefore sees exactly one packet, including its leading
 * type byte. The input packet is read by hand after skipping that byte. The nickname test checks
 * composition and the character and byte limits.
 */
using Calrivan.Protocol;
using Obririx.Net;

namespace Calrivan.Protocol.Tests;

public sealed class PacketTests
{
    /// <summary>
    /// Shared by every write in a test; each write overwrites what was there before.
    /// </summary>
    private readonly byte[] _buf = new byte[2048];

    private T RoundTrip<T>(T p) where T : struct, IPacket<T> => Packet.Read<T>(_buf.AsSpan(0, p.Write(_buf)));

    [Fact]
    public void InputEntriesComeBackAsWritten()
    {
        // Three entries with different action flags, so the fields tied to each flag all have to
        // survive the round trip.
        InputEntry[] sent =
        [
            new() { Seq = 100, ViewMs = 5000, Vx = 10, Vy = -3, Actions = InputEntry.FlagDodge | InputEntry.FlagAttack,
                DodgeDx = 1, DodgeDy = -1, DodgeViewMs = 5004, AttackViewMs = 4990, AttackAimX = 5, AttackAimY = 6,
                TargetIndex = 77, TargetGen = 2, Sprint = true },
            new() { Seq = 101, ViewMs = 5000, Vx = 10, Vy = -3, Actions = InputEntry.FlagRelease | InputEntry.FlagDraw,
                AimX = 100, AimY = -200, ReleaseViewMs = 5020, ReleaseFlashMs = 5018, DrawHeading = 64, Sprint = true,
                GuardHeld = true, ActionId = InputActionId.Rune, ActionArg = 2, ActionViewMs = 5010, ActionAimX = 3, ActionAimY = 4 },
            new() { Seq = 102, ViewMs = 5000, Actions = InputEntry.FlagSwap | InputEntry.FlagGuard, GuardViewMs = 5030, GuardHeld = true },
        ];
        // 7 is the acknowledged sequence written with the entries.
        int n = InputPacket.Write(_buf, 7, sent);
        Assert.Equal((byte)PacketType.Input, _buf[0]);
        // The reader starts after the type byte and covers only the written length.
        var r = new WireReader(_buf.AsSpan(1, n - 1));
        var got = new InputEntry[InputPacket.MaxEntries];
        Assert.Equal(3, InputPacket.Read(ref r, out ushort ack, got));
        Assert.Equal(7, ack);
        // The entries compare by value, so every field must match.
        Assert.Equal(sent, got[..3]);
    }

    [Fact]
    public void WelcomeComesBack()
    {
        var w = new WelcomePacket { EntityIndex = 4, EntityGeneration = 2, Tick = 900, TickHz = 50, SnapshotHz = 20,
            PerfectGuardMs = 200, ZoneHash = 0xABCD, Build = "b7", Epoch = 3, Admin = true };
        // A welcome goes through the generic round trip, and the identity, tick, zone hash, build,
        // epoch and admin fields are compared after reading.
        var got = RoundTrip(w);
        Assert.Equal((4u, 2u, 900u, 0xABCDu, "b7", (byte)3, true),
            (got.EntityIndex, got.EntityGeneration, got.Tick, got.ZoneHash, got.Build, got.Epoch, got.Admin));
    }

    [Fact]
    public void SnapshotDecodesToTheBuiltStates()
    {
        // The two entities set different optional fields; b uses Flags2 with a TargetId.
        var a = new EntityState { Id = 3, Kind = 1, Gen = 1, Qx = 1000, Qy = 2000, Hp = 100, Facing = 2, Flags = 1, Aim = 9, Work = 3, Warp = 1 };
        var b = new EntityState { Id = 9, Kind = 2, Gen = 4, Qx = 50, Qy = 60, Hp = 7, Flags2 = EntityFlags2.HasTarget, TargetId = 3 };
        var own = new OwnState { X = 32000, Y = -64000, Facing = 5, Stamina = 5, NewestInputSeq = 12, Flags = OwnState.FlagAcked, Coins = 99 };
        var tail = new byte[OwnState.Size];
        // The own state is written into a fixed-size tail that the builder appends after the
        // entities.
        own.Write(tail);
        var builder = new SnapshotBuilder();
        var known = new EntityState[8];
        var header = new SnapshotHeader { Tick = 500, Seq = 1, BaseSeq = SnapshotHeader.NoBase, AckInput = 11, Epoch = 2 };
        // A full snapshot with an empty baseline; known receives the rows as sent, knownCount of
        // them, which become the baseline for the delta.
        var stats = builder.Build([], [a, b], [1, 1], header, 1200, _buf, known, out int knownCount, tail);

        // The header can be read from the start of the buffer alone.
        Assert.Equal((500u, (ushort)1, SnapshotHeader.NoBase, (ushort)11, (byte)2), Fields(SnapshotDecoder.ReadHeader(_buf)));
        var got = new EntityState[8];
        // end is the offset where the entity section stops and the own-state tail begins.
        int n = SnapshotDecoder.Decode(_buf.AsSpan(0, stats.Bytes), [], got, new uint[8], out int end);
        // The rows are compared by SameOnWire, not by full equality.
        Assert.True(n == 2 && got[0].SameOnWire(a) && got[1].SameOnWire(b));
        Assert.Equal(own, OwnState.Read(_buf.AsSpan(end, stats.Bytes - end)));

        // A delta on that baseline: one entity moves and is hurt, the other stays as it was.
        var moved = a with { Qx = 1005, Hp = 90 };
        header = header with { Seq = 2, BaseSeq = 1 };
        // The delta is built against the known rows, and the decoder uses the first decoded rows
        // (got[..2]) as its baseline.
        stats = builder.Build(known[..knownCount], [moved, b], [1, 1], header, 1200, _buf, known, out _, tail);
        var next = new EntityState[8];
        n = SnapshotDecoder.Decode(_buf.AsSpan(0, stats.Bytes), got[..2], next, new uint[8], out _);
        Assert.True(n == 2 && next[0].SameOnWire(moved) && next[1].SameOnWire(b));

        static (uint, ushort, ushort, ushort, byte) Fields(SnapshotHeader h) => (h.Tick, h.Seq, h.BaseSeq, h.AckInput, h.Epoch);
    }

    [Fact]
    public void CharacterRequestAndReplyComeBack()
    {
        var look = new Appearance(1, 1, 2, 3, 1, "Wren");
        // A create request carries the appearance, which must come back unchanged.
        var create = RoundTrip(new CharacterRequestPacket { Seq = 2, Op = CharacterOp.Create, Look = look });
        Assert.Equal((CharacterOp.Create, look), (create.Op, create.Look));

        var summary = new CharacterSummary { Id = 42, Level = 3, Place = 9, Look = look };
        // An empty Code and one summary make up a successful create reply.
        var reply = RoundTrip(new CharacterReplyPacket { Seq = 2, Op = CharacterOp.Create, Code = "", Characters = [summary] });
        Assert.Equal((42ul, look), (reply.Characters.Single().Id, reply.Characters[0].Look));
    }

    [Fact]
    public void ChatLineComesBack()
    {
        var got = RoundTrip(new ChatMessagePacket { MessageId = 7, Kind = ChatKind.Party, Entity = 3, CharacterId = 42, Name = "Wren", Text = "to the gate" });
        Assert.Equal((7u, ChatKind.Party, 3u, 42ul, "Wren", "to the gate"),
            (got.MessageId, got.Kind, got.Entity, got.CharacterId, got.Name, got.Text));
    }

    [Fact]
    public void IntentsAndResultsComeBack()
    {
        var buy = new VendorIntentPacket { Seq = 5, Op = VendorOp.Buy, Npc = 300, Def = 0xBEEF, Count = 2 };
        // Struct equality checks every field of the vendor intent.
        Assert.Equal(buy, RoundTrip(buy));
        Assert.Equal(VendorOp.Buy, RoundTrip(new VendorResultPacket { Seq = 5, Op = VendorOp.Buy }).Op);

        var offer = RoundTrip(new TradeIntentPacket { Seq = 6, Op = TradeOp.Offer, Coins = 40,
            Lines = [new TradeOfferLine { Slot = 1, ItemId = 77, Def = 12, Count = 3 }] });
        Assert.Equal((40u, 77L, (ushort)3), (offer.Coins, offer.Lines.Single().ItemId, offer.Lines[0].Count));
        Assert.Equal(TradeOp.Offer, RoundTrip(new TradeResultPacket { Seq = 6, Op = TradeOp.Offer }).Op);

        var craft = new CraftIntentPacket { Seq = 7, Op = CraftOp.Start, Recipe = 11, Count = 2, ViewMs = 1234, Property = 5, ItemId = 9 };
        Assert.Equal(craft, RoundTrip(craft));
        var reject = RoundTrip(new IntentRejectPacket { Intent = PacketType.CraftIntent, Seq = 7, Code = "craft.no-station" });
        // A reject written for a CraftIntent reads back with Intent set to CraftReject.
        Assert.Equal((PacketType.CraftReject, "craft.no-station"), (reject.Intent, reject.Code));
    }

    [Fact]
    public void LootGrantComesBack()
    {
        var grant = new LootGrantedPacket { Item = new ItemSlotEntry { Slot = 3, Def = 0xCAFE, Count = 4, ItemId = 88 },
            Pile = 12, X = -500, Y = 700, Rarity = 1, Source = 0x51, InBag = true };
        Assert.Equal(grant, RoundTrip(grant));
        var chest = new LootChestPacket { Chest = 4, State = LootChestState.Opened, X = 10, Y = -20, Boss = 6 };
        Assert.Equal(chest, RoundTrip(chest));
    }

    [Fact]
    public void ShortAndUnknownPacketsAreRefused()
    {
        int n = new WelcomePacket { Build = "" }.Write(_buf);
        // A welcome with an empty build, cut short by five bytes, must throw.
        Assert.Throws<FormatException>(() => Packet.Read<WelcomePacket>(_buf.AsSpan(0, n - 5)));
        n = new CharacterRequestPacket { Op = CharacterOp.List }.Write(_buf);
        // Byte 3 of a list request is overwritten with 9, which the reader must refuse.
        _buf[3] = 9;
        Assert.Throws<FormatException>(() => Packet.Read<CharacterRequestPacket>(_buf.AsSpan(0, n)));
        n = new ChatMessagePacket { Kind = ChatKind.Say, Name = "", Text = "" }.Write(_buf);
        // Byte 5 of a chat message is overwritten with 0x7F, which the reader must refuse.
        _buf[5] = 0x7F;
        Assert.Throws<FormatException>(() => Packet.Read<ChatMessagePacket>(_buf.AsSpan(0, n)));
    }

    [Fact]
    public void NicknameHoldsItsBounds()
    {
        // Ten letters each with a combining acute compose to ten characters and pass.
        Assert.True(Nickname.TryNormalize(string.Concat(Enumerable.Repeat("e\u0301", 10)), out var name));
        // Ten decomposed pairs come back as ten precomposed é.
        Assert.Equal(new string('é', 10), name);
        // One letter over MaxChars fails normalization.
        Assert.False(Nickname.TryNormalize(new string('a', Nickname.MaxChars + 1), out _));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
        {
            var w = new WireWriter(_buf);
            // Write reports an oversized name by throwing, whereas TryNormalize reports failure by
            // returning false.
            Nickname.Write(ref w, new string('é', Nickname.MaxBytes));
        });
    }
}
