using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Numerics;
using Obririx.Net;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>
/// A pot on one side of the hall: what it offers and what the seat has paid
/// toward it. One byte for the buy, then `Price`, `Filled` and `Given`.
/// `Buy == none` means there is no pot on this side (a quiet empty seat).
/// </summary>
public readonly record struct RunPot(PotBuy Buy, ushort Price, ushort Filled, ushort Given)
{
    /// <summary>There is a pot and it is paid in full.</summary>
    public bool Bought => Buy != PotBuy.None && Filled >= Price;
}

/// <summary>
/// A hall meal served at the camp: the kindred the descending mouths reach,
/// the first to arrive lying in wait at a road out with `Guarded` set.
/// </summary>
public struct RunCampPacket : IPacket<RunCampPacket>, IEquatable<RunCampPacket>
{
    /// <summary>tag + camp + open + aura + heads + reroll + 3 × (cost + arrives +
    /// guarded) + 2 × (buy + price + filled + given).</summary>
    public const int MaxSize = 1 + 1 + 1 + 1 + 1 + 2 + 3 * 7 + 2 * 7;

    /// <summary>Where the camp stands: 1-20.</summary>
    public byte Camp;
    /// <summary>The seat has taken the buy in: only the hall is sellable.</summary>
    public bool Open;
    /// <summary>The first day at a camp: the rest does nothing yet.</summary>
    public bool Aura;
    /// <summary>How many meals the wagon can cook at once, 1-4.</summary>
    public byte Heads;
    /// <summary>The fee that swaps the offers for three drawn fresh.</summary>
    public ushort RerollPrice;
    public RunOffers Offers;
    public RunPots Pots;

    public static PacketType Type => PacketType.RunCamp;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RunCamp);
        w.U8(Camp);
        w.Bool(Open);
        w.Bool(Aura);
        w.U8(Heads);
        w.U16(RerollPrice);
        for (var i = 0; i < 3; i++)
        {
            w.U32(Offers[i].Modifier);
            w.U16(Offers[i].Price);
            w.Bool(Offers[i].Sold);
        }
        for (var side = 0; side < 2; side++)
        {
            var pot = Pots[side];
            w.U8((byte)pot.Buy);
            w.U16(pot.Price);
            w.U16(pot.Filled);
            w.U16(pot.Given);
        }
        return w.Position;
    }

    public static RunCampPacket Read(ref WireReader r)
    {
        var p = new RunCampPacket
        {
            Camp = r.U8(), Open = Flag(ref r), Aura = Flag(ref r), Heads = r.U8(),
            RerollPrice = r.U16(),
        };
        // The ranges are checked once the five leading fields are read and before the offers are
        // read.
        if (p.Camp is < 1 or > 20)
            throw new FormatException($"run camp: camp {p.Camp}");
        if (p.Heads is < 1 or > 4)
            throw new FormatException($"run camp: {p.Heads} heads");
        // Each offer is U32, U16 and a flag (seven bytes), read in slot order.
        for (var i = 0; i < 3; i++)
            p.Offers[i] = new(r.U32(), r.U16(), Flag(ref r));
        for (var side = 0; side < 2; side++)
        {
            var pot = new RunPot((PotBuy)r.U8(), r.U16(), r.U16(), r.U16());
            // A buy above Aura is rejected. Filled never exceeds Price in a packet that was
            // read, so Bought there means Filled == Price exactly.
            if ((int)pot.Buy > (int)PotBuy.Aura || pot.Filled > pot.Price)
                throw new FormatException($"run camp: pot {side}");
            p.Pots[side] = pot;
        }
        r.End("run camp");
        return p;
    }

    /// <summary>
    /// Only 0 and 1 are accepted, so every flag has a single encoding.
    /// </summary>
    private static bool Flag(ref WireReader r) => r.U8() switch
    {
        0 => false,
        1 => true,
        var b => throw new FormatException($"run camp: flag {b}"),
    };

    public readonly bool Equals(RunCampPacket other)
    {
        if (Camp != other.Camp || Open != other.Open || Aura != other.Aura || Heads != other.Heads
            || RerollPrice != other.RerollPrice)
            return false;
        for (var i = 0; i < 3; i++)
            if (Offers[i] != other.Offers[i]) return false;
        for (var side = 0; side < 2; side++)
            if (Pots[side] != other.Pots[side]) return false;
        return true;
    }

    public override readonly bool Equals(object? obj) => obj is RunCampPacket other && Equals(other);

    public override readonly int GetHashCode()
        => HashCode.Combine(Camp, Open, Aura, RerollPrice, Offers[0], Pots[0], Pots[1]);
}

/// <summary>
/// A senhouse fires one from where it stood: leak, slick or a war horn, on the
/// spot the player clicked — a path, not a circle, so no centre follows the
/// kind.
/// </summary>
public struct ModifierFxPacket : IPacket<ModifierFxPacket>
{
    /// <summary>a tag, the entity, the modifier, block, x, y, reach, ticks.</summary>
    public const int MaxSize = 1 + 4 + 4 + 1 + 4 + 4 + 2 + 2;

    /// <summary>Who fired it. The id is an entity, not a character, so every
    /// client already knows the right name.</summary>
    public uint Entity;
    public uint Modifier;
    public ModifierBlock Block;
    /// <summary>Where it stood.</summary>
    public int X, Y;
    public ushort ReachMm;
    /// <summary>How long it is down, so a reconnecting client knows.</summary>
    public ushort DurationTicks;

    public static PacketType Type => PacketType.ModifierFx;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.ModifierFx);
        w.U32(Entity);
        w.U32(Modifier);
        w.U8((byte)Block);
        // The int goes out as its bits, so a negative coordinate survives the (int) cast in Read.
        w.U32((uint)X);
        w.U32((uint)Y);
        w.U16(ReachMm);
        w.U16(DurationTicks);
        return w.Position;
    }

    public static ModifierFxPacket Read(ref WireReader r)
    {
        var p = new ModifierFxPacket
        {
            Entity = r.U32(), Modifier = r.U32(), Block = (ModifierBlock)r.U8(),
            X = (int)r.U32(), Y = (int)r.U32(),
            ReachMm = r.U16(), DurationTicks = r.U16(),
        };
        if (p.Block is < ModifierBlock.Damage or > ModifierBlock.EmberGreed)
            throw new FormatException($"modifier fx: block {(byte)p.Block}");
        r.End("modifier fx");
        return p;
    }
}

/// <summary>
/// One end of the staircase: the way down out of this hall — where it stands,
/// what waits there, and its road.
/// </summary>
public readonly record struct RunStair(
    int X,
    int Y,
    byte Depth,
    ObjectiveKind Kind,
    RouteKind Route,
    uint RouteId,
    ushort Embers,
    byte Votes);

/// <summary>
/// One mouth at the stairhead: which way the lamp is pulling it and whether its
/// character is standing in it.
/// </summary>
public readonly record struct RunStairVoter(uint Entity, sbyte Stair, bool Standing);

/// <summary>
/// Every mouth at a stairhead: both stairs, the radius the mouths are held to,
/// which way the lamp is pulling, and what it owes each of them. Standing is
/// one byte a mouth; pull is one byte the lamp. The count is only what is true,
/// never past the array.
/// </summary>
public struct RunStairsPacket : IPacket<RunStairsPacket>, IEquatable<RunStairsPacket>
{
    /// <summary>X, Y, depth, kind, route, route id, embers and votes: eighteen
    /// bytes a stair.</summary>
    public const int StairSize = 4 + 4 + 1 + 1 + 1 + 4 + 2 + 1;
    /// <summary>
    /// Tag, flags, unmodified, chosen, rise tick, rise ticks, pull tick, chosen tick, radius and
    /// leader come to 24 bytes. Then two stairs (36), a count (1) and up to eight voters of six
    /// bytes each (entity, stair, standing): 109 in all.
    /// </summary>
    public const int MaxSize = 1 + 1 + 1 + 1 + 4 + 2 + 4 + 4 + 2 + 4 + 2 * StairSize
        + 1 + 8 * 6;

    public RunStairsFlags Flags;
    /// <summary>The modifier on the deck drawn for the head after these two.</summary>
    public byte Unmodified;
    /// <summary>The mouth the lamp holds, -1 for none.</summary>
    public sbyte Chosen;
    public uint RiseTick;
    public ushort RiseTicks;
    /// <summary>When the lamp next settles, 0 holding.</summary>
    public uint PullTick;
    /// <summary>When the hold began, for the race sound.</summary>
    public uint ChosenTick;
    public ushort RadiusMm;
    /// <summary>The mouth the lamp isn't holding now but was, for the motion.</summary>
    public uint Leader;
    public RunStairPair Stairs;
    public byte VoterCount;
    public RunStairVoters Voters;

    public static PacketType Type => PacketType.RunStairs;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.RunStairs);
        w.U8((byte)Flags);
        w.U8(Unmodified);
        w.U8((byte)Chosen);
        w.U32(RiseTick); w.U16(RiseTicks); w.U32(PullTick); w.U32(ChosenTick);
        w.U16(RadiusMm);
        w.U32(Leader);
        for (var i = 0; i < 2; i++)
        {
            var s = Stairs[i];
            w.U32((uint)s.X); w.U32((uint)s.Y); w.U8(s.Depth); w.U8((byte)s.Kind); w.U8((byte)s.Route);
            w.U32(s.RouteId); w.U16(s.Embers); w.U8(s.Votes);
        }
        w.U8(VoterCount);
        for (var i = 0; i < VoterCount; i++)
        {
            w.U32(Voters[i].Entity);
            w.U8((byte)Voters[i].Stair);
            w.Bool(Voters[i].Standing);
        }
        return w.Position;
    }
    public readonly bool Risen => (Flags & RunStairsFlags.Risen) != 0;
    /// <summary>
    /// PullTick - nowTick is worked out as a long, so a tick already passed goes negative and
    /// clamps to 0. Ticks are 20 ms, so PullTick 110 at tick 100 gives 200 ms. The result is -1
    /// when there is no pull (PullTick 0) or the Chosen flag is set.
    /// </summary>
    public readonly long PullInMs(long nowTick) => PullTick > 0 && (Flags & RunStairsFlags.Chosen) == 0
        ? Math.Max(0L, (PullTick - nowTick) * 20L)
        : -1;

    public static RunStairsPacket Read(ref WireReader r)
    {
        var p = new RunStairsPacket
        {
            Flags = (RunStairsFlags)r.U8(),
            Unmodified = r.U8(),
            Chosen = (sbyte)r.U8(),
            RiseTick = r.U32(), RiseTicks = r.U16(), PullTick = r.U32(), ChosenTick = r.U32(),
            RadiusMm = r.U16(),
            Leader = r.U32(),
        };
        // Unmodified must be 0 or 1, one of the two stairs; Chosen must be one of them or -1.
        if (p.Unmodified >= 2 || p.Chosen < -1 || p.Chosen >= 2)
            throw new FormatException($"run stairs: unmodified {p.Unmodified}, chosen {p.Chosen}");
        for (var i = 0; i < 2; i++)
        {
            // Tuple elements are evaluated left to right, so this follows the wire order x, y,
            // depth, kind, route. Kind and route are checked as raw bytes before the enum cast.
            var (x, y, depth, kind, route) = ((int)r.U32(), (int)r.U32(), r.U8(), r.U8(), r.U8());
            if (kind > (byte)ObjectiveKind.Hunt || route > (byte)RouteKind.Combat)
                throw new FormatException($"run stairs: kind {kind}, route {route}");
            // Route id, embers and votes are read as arguments, also left to right, only after the
            // check has passed.
            p.Stairs[i] = new RunStair(x, y, depth, (ObjectiveKind)kind, (RouteKind)route,
                r.U32(), r.U16(), r.U8());
        }
        p.VoterCount = r.U8();
        // Checked before the loop so no more than eight voter slots are ever filled.
        if (p.VoterCount > 8)
            throw new FormatException($"run stairs: {p.VoterCount} voters");
        for (var i = 0; i < p.VoterCount; i++)
        {
            var (entity, stair, standing) = (r.U32(), (sbyte)r.U8(), r.U8());
            // Stair follows the same rule as Chosen. Standing must be 0 or 1, so each bool has a
            // single encoding.
            if (stair is < -1 or >= 2 || standing > 1)
                throw new FormatException("run stairs: a bad voter");
            p.Voters[i] = new(entity, stair, standing == 1);
        }
        r.End("run stairs");
        return p;
    }

    public readonly bool Equals(RunStairsPacket o)
    {
        if (Flags != o.Flags || Unmodified != o.Unmodified || Chosen != o.Chosen || RiseTick != o.RiseTick
            || RiseTicks != o.RiseTicks || PullTick != o.PullTick || ChosenTick != o.ChosenTick
            || RadiusMm != o.RadiusMm || Leader != o.Leader || VoterCount != o.VoterCount)
            return false;
        for (var i = 0; i < 2; i++)
            if (Stairs[i] != o.Stairs[i]) return false;
        // Slots past VoterCount are ignored, so leftovers there never break equality.
        for (var i = 0; i < VoterCount; i++)
            if (Voters[i] != o.Voters[i]) return false;
        return true;
    }

    public override readonly bool Equals(object? obj) => obj is RunStairsPacket other && Equals(other);

    /// <summary>The stair <paramref name="entity"/>'s vote is on, -1 for none or no voter.</summary>
    public readonly int StairOf(uint entity)
    {
        for (var i = 0; i < VoterCount; i++)
            if (Voters[i].Entity == entity) return Voters[i].Stair;
        return -1;
    }

    public override readonly int GetHashCode()
        => HashCode.Combine(Flags, Chosen, RiseTick, PullTick, VoterCount);
}

/// <summary>
/// The descent trinkets the seat carries. The catalogue lives here, where
/// both ends use it. `Found` is always among `Owned`.
/// </summary>
public struct TrinketsPacket : IPacket<TrinketsPacket>, IEquatable<TrinketsPacket>
{
    /// <summary>A tag and two 64-bit sets, bits in the catalogue's order.</summary>
    public const int MaxSize = 1 + 8 + 8;

    public ulong Owned, Found;

    public static PacketType Type => PacketType.Trinkets;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        // Checked before any byte is written, so a throw leaves no partial packet. Found must lie
        // within Owned, and Owned within the catalogue.
        if ((Found & ~Owned) != 0 || (Owned & ~DescentTrinkets.All) != 0)
            throw new ArgumentOutOfRangeException(nameof(dest), "trinkets outside the set");
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.Trinkets);
        w.U64(Owned);
        w.U64(Found);
        return w.Position;
    }

    public static TrinketsPacket Read(ref WireReader r)
    {
        var p = new TrinketsPacket { Owned = r.U64(), Found = r.U64() };
        // Unknown bits are rejected first, then a Found bit outside Owned.
        if ((p.Owned & ~DescentTrinkets.All) != 0)
            throw new FormatException($"trinkets: unknown bits {p.Owned:x16}");
        if ((p.Found & ~p.Owned) != 0)
            throw new FormatException("trinkets: found outside owned");
        r.End("trinkets");
        return p;
    }

    public readonly bool Equals(TrinketsPacket other) => Owned == other.Owned && Found == other.Found;

    public override readonly bool Equals(object? obj) => obj is TrinketsPacket other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(Owned, Found);
}

/// <summary>
/// The descent trinkets and their odds, in one place. A plain catalogue.
/// </summary>
public static class DescentTrinkets
{
    /// <summary>The size of the mask they share over the wire.</summary>
    public const int Max = 64;
    /// <summary>Per mille a level clear earns one.</summary>
    public const int LevelChancePerMille = 125;
    /// <summary>Per mille an act clear earns one.</summary>
    public const int ActClearChancePerMille = 500;

    /// <summary>Every bit the mask carries.</summary>
    public static ulong All => Ids.Count >= Max ? ulong.MaxValue : (1UL << Ids.Count) - 1;

    /// <summary>A trinket's bit, by id; -1 for an id not in the catalogue.</summary>
    public static int BitOf(string id)
    {
        // The list index is the bit. Appending an id keeps every earlier bit; inserting or
        // reordering changes what masks already sent mean.
        for (var i = 0; i < Ids.Count; i++)
            if (string.Equals(Ids[i], id, StringComparison.Ordinal)) return i;
        return -1;
    }

    /// <summary>
    /// Whether this one lands, and which not-owned trinket. One value off the
    /// party's seed and where the descent stands — not a draw off anyone's
    /// stream — so every client that saw the clear already knows the answer.
    /// </summary>
    public static int Roll(ulong seed, int depth, ulong key, ulong owned, int chancePerMille)
    {
        var free = All & ~owned;
        // With nothing left to give, return here, before the modulo below divides by a popcount of
        // zero.
        if (free == 0) return -1;
        // Seed, depth and key are each mixed before being combined, and the result is mixed again.
        // The same seed, depth, key and owned give the same answer on every client. Changing the
        // constant or the mixing order changes every roll.
        var h = Mix(Mix(seed ^ 0x7472_696E_6B65_7473UL) ^ (ulong)depth ^ Mix(key));
        // h % 1000 is 0-999, so a chance of 125 lands on 125 of 1000 values, one clear in eight. A
        // chance of 0 never lands; 1000 or more always does.
        if ((int)(h % 1000) >= chancePerMille) return -1;
        // pick counts free bits from the lowest. With twelve ids and owned 0b101, free holds ten
        // bits (1 and 3-11), so pick 0 gives bit 1 and pick 1 gives bit 3.
        var pick = (int)(Mix(h) % (uint)BitOperations.PopCount(free));
        for (var bit = 0; bit < Max; bit++)
            if ((free & (1UL << bit)) != 0 && pick-- == 0)
                return bit;
        return -1;
    }

    private static ulong Mix(ulong z)
    {
        // This is the SplitMix64 finaliser. Shift binds tighter than xor, so this is z ^ (z >>
        // 30). Products wrap modulo 2^64 in the default unchecked context.
        z = (z ^ z >> 30) * 0xbf58476d1ce4e5b9;
        z = (z ^ z >> 27) * 0x94d049bb133111eb;
        return z ^ z >> 31;
    }

    /// <summary>Ids in bit order — the wire, the mask and the figure's order.</summary>
    public static readonly IReadOnlyList<string> Ids =
    [
        "brass_thimble",
        "wishing_coin",
        "owl_feather",
        "lantern_glass",
        "root_knot",
        "crypt_bell",
        "moss_stone",
        "wolf_tooth",
        "clay_hearth",
        "carved_spoon",
        "kiln_shard",
        "drowned_locket",
    ];
}

/// <summary>
/// The places the party has discovered, and the one it is on now.
/// </summary>
public struct DiscoverySnapshotPacket : IPacket<DiscoverySnapshotPacket>
{
    public const int MaxPlaces = 256;
    /// <summary>a tag, the new place, the count, and four bytes a place.</summary>
    public const int MaxSize = 1 + 4 + 2 + MaxPlaces * 4;

    /// <summary>The place the party is on now, 0 for none; any other value is
    /// one of the places.</summary>
    public uint New;
    public uint[] Places;

    public static PacketType Type => PacketType.DiscoverySnapshot;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        // A null list is written as an empty one.
        var places = Places ?? Array.Empty<uint>();
        // The bound is checked before writing, so the ushort count never truncates; 256 fits.
        if (places.Length > MaxPlaces)
            throw new ArgumentOutOfRangeException(nameof(Places), "more places than the wire bound");
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.DiscoverySnapshot);
        w.U32(New);
        w.U16((ushort)places.Length);
        foreach (var p in places) w.U32(p);
        return w.Position;
    }

    public static DiscoverySnapshotPacket Read(ref WireReader r)
    {
        var @new = r.U32();
        var count = r.U16();
        if (count > MaxPlaces) throw new FormatException("bad discovery count");
        var places = new uint[count];
        // New 0 needs no match. Any other New must equal one of the places. Duplicate places are
        // not rejected.
        var have = @new == 0;                // 0 is only ever "not in this act"
        for (var i = 0; i < count; i++)
        {
            places[i] = r.U32();
            // 0 is kept for New meaning none, so no place may be 0.
            if (places[i] == 0) throw new FormatException("discovery: place 0");
            have |= places[i] == @new;
        }
        if (!have) throw new FormatException("discovery: the new place is not in the set");
        r.End("discovery snapshot");
        return new() { New = @new, Places = places };
    }
}

/// <summary>
/// One party mate's floor at a moment, to a deci-metre.
/// </summary>
public struct PartyPosition : IWireItem<PartyPosition>
{
    public ulong CharacterId;
    /// <summary>
    /// Decimetres in a ushort reach 6553.5 m.
    /// </summary>
    public ushort XDm, YDm;

    public readonly void Write(ref WireWriter w)
    {
        w.U64(CharacterId);
        w.U16(XDm);
        w.U16(YDm);
    }

    public static PartyPosition Read(ref WireReader r)
        => new() { CharacterId = r.U64(), XDm = r.U16(), YDm = r.U16() };
}

/// <summary>
/// Where the rest of the party stand.
/// </summary>
public struct PartyPositionsPacket : IPacket<PartyPositionsPacket>
{
    /// <summary>A tag, a count and up to four mates of twelve bytes.</summary>
    public const int MaxSize = 1 + 1 + 4 * 12;

    public PartyPosition[] Members;

    public static PacketType Type => PacketType.PartyPositions;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.PartyPositions);
        // A null Members casts to an empty span. The bound of four matches MaxSize, at twelve
        // bytes a mate (8 + 2 + 2).
        w.List((ReadOnlySpan<PartyPosition>)Members, 4);
        return w.Position;
    }

    public static PartyPositionsPacket Read(ref WireReader r)
    {
        // Read with the same bound of four as Write.
        var p = new PartyPositionsPacket { Members = r.List<PartyPosition>(4, "party positions") };
        r.End("party positions");
        return p;
    }
}
