using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>The player's word at a DUNGEON DOOR - the wire face of <see cref="EntryOp"/>. Interact against a door
/// asks (<see cref="EntryOp.Ask"/>); the door's panel's own verbs enter, pick a tier, or leave.</summary>
public struct EntryIntentPacket : IPacket<EntryIntentPacket>
{
    /// <summary>
    /// The header (opcode, seq, op) is 4 bytes, and the fields are 11 more, for 15 bytes in all.
    /// Change this with Write and Read together.
    /// </summary>
    public const int Size = 1 + 2 + 1 + 4 + 1 + 4 + 1 + 1;
    public ushort Seq;
    public EntryOp Op;
    /// <summary>The door the word is at: the frame's <see cref="SharingPacket.Door"/>, which the client only opens
    /// the panel over the entity IT mirrors from - so the sim re-checks the tier band and the room (the server does
    /// not trust a client's claim) rather than trace the entity's identity (a door sheds its entity when its last
    /// beholder leaves, so a deferred <see cref="EntryOp.Enter"/> could not name it). 0 for <see cref="EntryOp.Leave"/>.</summary>
    public uint Door;
    /// <summary>The tier chosen - 0 the default, 1..4 the story tiers. Meaningful for Enter/TryReady only.</summary>
    public byte Tier;
    /// <summary>The ready check the click is an answer to (any value for other ops).</summary>
    public uint CheckId;
    /// <summary>The answer, for <see cref="EntryOp.SetReady"/>: true = ready.</summary>
    public bool Accept;
    /// <summary>The roster kit the dungeon generates with, 0 the default. Meaningful for Enter/TryReady only.</summary>
    public byte Kit;

    public static PacketType Type => PacketType.EntryIntent;
    public static int MaxBytes => Size;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        // The header carries the opcode, the sequence number and the op. Only the remaining fields
        // are written by hand.
        IntentHeader.Write(ref w, Type, Seq, (byte)Op);
        w.U32(Door);
        w.U8(Tier);
        w.U32(CheckId);
        w.Bool(Accept);
        w.U8(Kit);
        return w.Position;
    }

    public static EntryIntentPacket Read(ref WireReader r)
    {
        var h = IntentHeader.Read(ref r, 4, "entry");
        // Field order must mirror Write byte for byte. Nothing on the wire marks where one field
        // ends.
        var p = new EntryIntentPacket
        {
            Seq = h.Seq,
            Op = (EntryOp)h.Op,
            Door = r.U32(),
            Tier = r.U8(),
            CheckId = r.U32(),
            Accept = r.Bool(),
            Kit = r.U8(),
        };
        r.End("entry intent");
        return p;
    }
}

/// <summary>One party member on the sent party card: identity and the two things a client needs to draw the card's
/// marks and gate its controls - whether this member would be REFUSED a run (<see cref="EntryOp.Enter"/> refuses a
/// locked-out member outright, by name) and whether they are physically at the door.</summary>
public struct EntryMemberLine : IWireItem<EntryMemberLine>
{
    /// <summary>
    /// 10 bytes: the id, then one byte for each flag.
    /// </summary>
    public const int Size = 8 + 1 + 1;
    public ulong CharacterId;
    public bool LockedOut;
    public bool InRange;

    public readonly void Write(ref WireWriter w)
    {
        w.U64(CharacterId);
        w.Bool(LockedOut);
        w.Bool(InRange);
    }

    public static EntryMemberLine Read(ref WireReader r) => new()
    {
        CharacterId = r.U64(),
        LockedOut = r.Bool(),
        InRange = r.Bool(),
    };
}

/// <summary>One run choice on the sent card: the tier number and its band. <see cref="Default"/> is the TAIL band
/// (the table's last row) - the frame already carries the band the door's OWN TIER puts the player in
/// (<see cref="SharingPacket.Level"/>/<see cref="SharingPacket.Tier"/>); THIS carries the levels of the run a tier of
/// 0 (default) actually STARTS. A named tier always bands by its own rule, so there is one source of truth; "band
/// first match, else last row" is the rule both sides claim to follow, and nothing forces the table's last row to BE
/// the widest - a future table that leads with the widest row must not mislabel a running instance, so the card asks.</summary>
public struct EntryTierLine : IWireItem<EntryTierLine>
{
    /// <summary>
    /// Four bytes per tier. MaxTiers of them bound EntryInfoPacket.MaxSize.
    /// </summary>
    public const int Size = 1 + 1 + 1 + 1;
    public const int MaxTiers = 8;

    public byte Tier;
    public byte LevelLow;
    public byte LevelHigh;
    public byte LevelOffset;

    public readonly void Write(ref WireWriter w)
    {
        w.U8(Tier);
        w.U8(LevelLow);
        w.U8(LevelHigh);
        w.U8(LevelOffset);
    }

    public static EntryTierLine Read(ref WireReader r) => new()
    {
        Tier = r.U8(),
        LevelLow = r.U8(),
        LevelHigh = r.U8(),
        LevelOffset = r.U8(),
    };
}

/// <summary>The dungeon card a player asked about - the wire face of the <see cref="EntryOp.Ask"/> interact, answered
/// to that one party (not every beholder, like the door's v1 buttons). The client draws the panel from THIS,
/// not its cached band: the tier ladder the server derives from the content (<see cref="Tiers"/>), and the party
/// roster with each member's lockout and door-range flags (<see cref="Members"/> - the deterministic wire order the
/// client reconciles by). The panel's actions are the existing <see cref="EntryIntentPacket"/> ops (enter a tier,
/// Deny to leave); the ready-vote rows are fed by <see cref="ReadyCheckPacket"/>. The tier ladder rides
/// its own packet, not the frame.</summary>
public struct EntryInfoPacket : IPacket<EntryInfoPacket>
{
    /// <summary>
    /// Worked: 1 opcode + 4 door + 4 dungeon + 1 cap + 1 tier count + 8×4 tiers + 1 member count +
    /// 4×10 members = 84 bytes.
    /// </summary>
    public const int MaxSize = 1 + 4 + 4 + 1 + 1 + EntryTierLine.MaxTiers * EntryTierLine.Size + 1 + 4 * EntryMemberLine.Size;

    /// <summary>The door the card is for - echoed so the client keys it to the panel it has open.</summary>
    public uint Door;
    /// <summary>The content <see cref="Dungeon"/> name's hash - echoed with the door so the client verifies the
    /// card against the panel IT OPENED on the frame it picked, not whichever panel is current when the answer
    /// lands: the player can walk on (or the door can de-mirror and mount a different one in the same array slot),
    /// and a late answer for the OLD door must not fill the new panel's card (it would show the wrong room's name
    /// and ladder). The client drops a card whose door or dungeon doesn't match the open one.</summary>
    public uint Dungeon;
    /// <summary>The party cap the sim enforces (the dungeon's <c>Limits.MaxParty</c>) - the subsystem gates its CTA on
    /// party size before sending, but ships the real number rather than trusting a restated constant.</summary>
    public byte PartyCap;
    /// <summary>The authored tier ladder (one per <c>DungeonData.Entry.Tiers</c> row) - the client's
    /// position-pickers are built straight from this, not a restated tier table that could drift from the content.</summary>
    public EntryTierLine[] Tiers;
    public EntryMemberLine[] Members;

    public static PacketType Type => PacketType.EntryInfo;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.EntryInfo);
        w.U32(Door);
        w.U32(Dungeon);
        w.U8(PartyCap);
        // These caps must equal the ones Read passes: 8 tiers and 4 members. A list written longer
        // than the read cap would not be accepted.
        w.List(Tiers, EntryTierLine.MaxTiers);
        w.List(Members, 4);
        return w.Position;
    }

    public static EntryInfoPacket Read(ref WireReader r)
    {
        // Like every Read here, this starts past the opcode that Write puts first.
        var p = new EntryInfoPacket { Door = r.U32(), Dungeon = r.U32(), PartyCap = r.U8() };
        p.Tiers = r.List<EntryTierLine>(EntryTierLine.MaxTiers, "entry tier");
        p.Members = r.List<EntryMemberLine>(4, "entry member");
        r.End("entry info");
        return p;
    }
}

/// <summary>The whole party's answers to one check, sent on every change and once at close - the state other members
/// SEE, which a <see cref="ReadyCheckResultPacket"/> (only the asker's word back) does not carry. The card shows this
/// to everyone, so a death or a decline reads the same on every screen. State rides WITH the check's identity
/// (<see cref="EntryTierLine.Tier"/>...) so the client needs no second packet to draw the card's context.</summary>
public struct ReadyCheckPacket : IPacket<ReadyCheckPacket>
{
    /// <summary>
    /// Worked: 1 opcode + 4 check + 1 state + 4 door + 1 tier + 8 deadline + 1 count + 4×9 answers
    /// = 56 bytes.
    /// </summary>
    public const int MaxSize = 4 + 1 + 4 + 1 + 1 + 8 + 1 + 4 * (8 + 1);

    public uint CheckId;
    public ReadyState State;
    public uint Door;
    public byte Tier;
    /// <summary>The server's clock at which an outstanding check closes (<see cref="ReadyState.Open"/> only; 0 for
    /// a closed one, which has no deadline to draw).</summary>
    public long DeadlineTick;
    /// <summary>Each member's answer, in party wire order (every party member is a row; there are at most 4).</summary>
    public (ulong CharacterId, ReadyAnswer Answer)[] Answers;

    public static PacketType Type => PacketType.ReadyCheck;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        // Write throws rather than truncating, so the count byte below never exceeds the 4 that
        // Read accepts.
        if (Answers.Length > 4) throw new ArgumentOutOfRangeException(nameof(Answers));
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.ReadyCheck);
        w.U32(CheckId);
        w.U8((byte)State);
        w.U32(Door);
        w.U8(Tier);
        w.I64(DeadlineTick);
        w.U8((byte)Answers.Length);
        foreach (var (id, answer) in Answers)
        {
            w.U64(id);
            w.U8((byte)answer);
        }
        return w.Position;
    }

    public static ReadyCheckPacket Read(ref WireReader r)
    {
        var p = new ReadyCheckPacket
        {
            CheckId = r.U32(),
            State = (ReadyState)r.U8(),
            Door = r.U32(),
            Tier = r.U8(),
            DeadlineTick = r.I64(),
        };
        // Only these three states are accepted. Any other value, including other ReadyState
        // members, fails the read.
        if (p.State is not (ReadyState.Open or ReadyState.Cancelled or ReadyState.Fired))
            throw new FormatException("bad ready state");
        var n = r.U8();
        // Checked before the array is sized, so a bad count allocates nothing.
        if (n > 4) throw new FormatException("bad ready count");
        p.Answers = new (ulong, ReadyAnswer)[n];
        for (var i = 0; i < n; i++)
        {
            var id = r.U64();
            var answer = (ReadyAnswer)r.U8();
            // Declined is the highest accepted answer. Any byte above it is refused.
            if (answer > ReadyAnswer.Declined) throw new FormatException("bad ready answer");
            p.Answers[i] = (id, answer);
        }
        r.End("ready check");
        return p;
    }
}

/// <summary>The player's dungeon run ended or moved differently than it began. The frame's new location says
/// everything the SIM decided; this says what the CLIENT owes the player - ease off, stop the boss music, draw the
/// outro card - because those are theatre, and a sim that decides where players are shouldn't also be deciding
/// what the client shows. Ephemeral like <see cref="DungeonEvent"/>: a packet cut leaves the location the frame
/// already moved, so nothing authoritative rides here.</summary>
public struct InstanceTransferPacket : IPacket<InstanceTransferPacket>
{
    /// <summary>
    /// Worked: 1 opcode + 1 op + 4 instance + 4 dungeon + 4 zone + 1 tier + 8 tick = 23 bytes.
    /// </summary>
    public const int Size = 1 + 1 + 4 + 4 + 4 + 1 + 8;
    /// <summary>Which way the player moved.</summary>
    public TransferOp Op;
    /// <summary>The room: the instance's ground-zone id, or the authored dungeon's for <see cref="TransferOp.Rolled"/>.</summary>
    public uint InstanceId;
    /// <summary>The content dungeon (<c>ContentId.Hash(data.Name)</c>) - so the client names the room and the
    /// boss without caching the run's layout.</summary>
    public uint Dungeon;
    /// <summary>For <see cref="TransferOp.Unsealed"/>: the authored ZONE the boss is waiting on (0 otherwise) -
    /// the client's caches are ZONE-keyed, so this is the id the open-exit flag and the pickup codes are read off.</summary>
    public uint Zone;
    /// <summary>The instance's tier, 1.. - enough to pick the boss encounter's dial without waiting for a frame.</summary>
    public byte Tier;
    public long AtTick;

    public static PacketType Type => PacketType.InstanceTransfer;
    public static int MaxBytes => Size;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.InstanceTransfer);
        w.U8((byte)Op);
        w.U32(InstanceId);
        w.U32(Dungeon);
        w.U32(Zone);
        w.U8(Tier);
        w.I64(AtTick);
        return w.Position;
    }

    public static InstanceTransferPacket Read(ref WireReader r)
    {
        var p = new InstanceTransferPacket
        {
            Op = (TransferOp)r.U8(),
            InstanceId = r.U32(),
            Dungeon = r.U32(),
            Zone = r.U32(),
            Tier = r.U8(),
            AtTick = r.I64(),
        };
        // Accepted ops are Enter through Rolled inclusive.
        if (p.Op is < TransferOp.Enter or > TransferOp.Rolled)
            throw new FormatException("bad transfer op");
        r.End("instance transfer");
        return p;
    }
}
