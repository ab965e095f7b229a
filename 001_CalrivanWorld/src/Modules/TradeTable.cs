/*
 * Keeps one trade slot per character index in parallel columns, each stamped with the entity's
 * generation so a stale id reads as no trade. Ensure opens or grows a slot. Pair links two slots
 * with mirrored stages and a fresh shared revision. End tears down one side and, if the partner
 * still points back, the other. Each pair change appends events to Journal. Write and Read save
 * only slots with a non-zero generation, as rows in rising index order.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The trade slots: one per character, at a stage (0 no trade, 1 asking, 2 asked,
/// 3 traded), with the pair as a reference between the two slots.
/// </summary>
internal sealed class TradeTable : ITradeView
{
    public const int SaveVersion = 1;
    /// <summary>
    /// Offer lines per slot: slot i owns Lines[i*L] through Lines[i*L+7], so slot 5 owns cells 40
    /// to 47.
    /// </summary>
    private const int L = 8;

    /// <summary>
    /// One past the highest live slot; freed slots below it stay in range, so loops up to Slots
    /// skip them by checking Gen.
    /// </summary>
    public int Slots;
    /// <summary>
    /// Generation per slot; 0 marks a free slot, which is why Has refuses generation 0.
    /// </summary>
    public uint[] Gen = [];
    public TradeStage[] StageCol = [];
    public EntityId[] Partner = [];   // the pair, symmetric
    public long[] Until = [];         // a timed window
    public long[] Coins = [];
    public TradeLine[] Lines = [];
    public int[] LineCount = [];
    public bool[] Ok = [];
    public ushort[] Rev = [];         // the pair's shared revision (TRADE-CHANGED)
    public bool[] Limit = [];
    public ushort LastRev;
    public long LastTradeId;
    public readonly List<SimEvent> Journal = [];

    // ---- reads ----------------------------------------------------------

    public bool Has(int i, uint generation) => generation != 0 && (uint)i < (uint)Slots && Gen[i] == generation;
    private bool Has(EntityId e) => Has((int)e.Index, e.Generation);
    /// <summary>Slot → identity — the journal's door back out to the public view.</summary>
    public EntityId EntityOf(int i) => new((uint)i, Gen[i]);

    /// <summary>
    /// Reports the partner only while the stage is not None; an unknown or stale character gets
    /// None and EntityId.None.
    /// </summary>
    public TradeStage Stage(EntityId character, out EntityId partner)
    {
        if (Has(character) && StageCol[(int)character.Index] != TradeStage.None)
        {
            partner = Partner[(int)character.Index];
            return StageCol[(int)character.Index];
        }
        partner = EntityId.None;
        return TradeStage.None;
    }

    /// <summary>
    /// Revision 0 doubles as the answer for an unknown character, and Bump never hands out 0.
    /// </summary>
    public ushort Revision(EntityId character) => Has(character) ? Rev[(int)character.Index] : (ushort)0;
    public bool Confirmed(EntityId character) => Has(character) && Ok[(int)character.Index];
    public long OfferCoins(EntityId character) => Has(character) ? Coins[(int)character.Index] : 0;
    public int OfferCount(EntityId character) => Has(character) ? LineCount[(int)character.Index] : 0;
    /// <summary>
    /// Out-of-range indexes, negative ones included through the uint cast, give a default line.
    /// </summary>
    public TradeLine OfferLine(EntityId character, int index) =>
        Has(character) && (uint)index < (uint)LineCount[(int)character.Index] ? Lines[(int)character.Index * L + index] : default;
    public bool Limited(EntityId character) => Has(character) && Limit[(int)character.Index];

    public TradeLine[] OfferOf(int i) => LineCount[i] == 0 ? [] : Lines.AsSpan(i * L, LineCount[i]).ToArray();

    // ---- states ----------------------------------------------------------

    public int Ensure(EntityId e)
    {
        int i = (int)e.Index;
        // A slot already live with this generation is returned untouched, keeping its trade and
        // offer.
        if (Has(i, e.Generation)) return i;
        if (i >= Gen.Length)
        {
            // Every column grows to the same capacity, and Lines to L times it, so index i is
            // valid in all of them.
            int n = EntityColumns.GrownCapacity(Gen.Length, i);
            EntityColumns.Grow(ref Gen, n);
            EntityColumns.Grow(ref StageCol, n);
            EntityColumns.Grow(ref Partner, n);
            EntityColumns.Grow(ref Until, n);
            EntityColumns.Grow(ref Coins, n);
            EntityColumns.Grow(ref Lines, n * L);
            EntityColumns.Grow(ref LineCount, n);
            EntityColumns.Grow(ref Ok, n);
            EntityColumns.Grow(ref Rev, n);
            EntityColumns.Grow(ref Limit, n);
        }
        // A new or reused slot starts with no trade, no offer, revision 0 and no limit.
        Reset(i);
        Limit[i] = false;
        Gen[i] = e.Generation;
        if (i >= Slots) Slots = i + 1;
        return i;
    }

    private void Reset(int i)
    {
        StageCol[i] = TradeStage.None; Partner[i] = EntityId.None;
        Until[i] = 0;
        ClearOffer(i);
        Rev[i] = 0;
    }

    /// <summary>`Trade_clear_items` + `Trade_clear_coin` + `Trade_clear_ok`.</summary>
    public void ClearOffer(int i)
    {
        Coins[i] = 0;
        Lines.AsSpan(i * L, L).Clear();
        LineCount[i] = 0;
        Ok[i] = false;
    }

    /// <summary>
    /// Frees the slot and trims Slots past trailing free slots: with Slots at 6 and slot 4 already
    /// free, removing slot 5 leaves Slots at 4.
    /// </summary>
    public void Remove(int i)
    {
        Reset(i);
        Limit[i] = false;
        Gen[i] = 0;
        while (Slots > 0 && Gen[Slots - 1] == 0) Slots--;
    }

    // ---- pair mechanics ------------------------

    /// Both slots still hold the pair the writer thinks they are paired with.
    public bool PairedWith(int j, uint gen, int i) => Has(j, gen)
                                                      && StageCol[j] != TradeStage.None
                                                      && Partner[j] == EntityOf(i);

    /// <summary>
    /// Both offers are cleared first, so a new pairing never starts with old lines, coins or a
    /// confirmation.
    /// </summary>
    public void Pair(int i, int j, TradeStage stage, long until = 0)
    {
        ClearOffer(i); ClearOffer(j);
        StageCol[i] = stage;
        // The partner gets the opposite side of a request: Asking here gives Asked there, and the
        // reverse; any other stage, such as Traded, is copied as is.
        StageCol[j] = stage switch { TradeStage.Asking => TradeStage.Asked, TradeStage.Asked => TradeStage.Asking, var x => x };
        Partner[i] = EntityOf(j); Partner[j] = EntityOf(i);
        Until[i] = Until[j] = until;
        Bump(i, j);
    }

    /// <summary>One shared revision across both slots, journalled for each side.</summary>
    public void Bump(int i, int j)
    {
        // The counter skips 0 when it wraps, going from 65535 to 1, because Revision uses 0 for no
        // known slot.
        ushort r = ++LastRev;
        if (r == 0) LastRev = 1;
        Rev[j] = Rev[i] = LastRev;
        Journal.Add(new TradeChangedEvent(EntityOf(i)));
        Journal.Add(new TradeChangedEvent(EntityOf(j)));
    }

    /// <summary>Slot i leaves the trade; the paired slot learns why (its own reads now say None).</summary>
    public void End(int i, TradeEnd why)
    {
        // The partner is read before any reset, since Reset clears it.
        EntityId me = EntityOf(i);
        EntityId other = Partner[i];
        int jIndex = (int)other.Index;
        Journal.Add(new TradeEndedEvent(me, other, why));
        // The other side is ended only if it is still live and still points back at this slot;
        // otherwise only this side is journalled and reset.
        if (!other.IsNone && PairedWith(jIndex, other.Generation, i))
        {
            Journal.Add(new TradeEndedEvent(other, me, why));
            Reset(jIndex);
        }
        Reset(i);
    }

    public void Write(SimWriter w)
    {
        w.WriteUInt16(LastRev);
        w.WriteInt64(LastTradeId);
        int live = 0;
        for (int i = 0; i < Slots; i++) if (Gen[i] != 0) live++;
        w.WriteInt32(live);
        for (int i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            w.WriteByte((byte)StageCol[i]);
            w.WriteEntity(Partner[i]);
            w.WriteInt64(Until[i]);
            w.WriteInt64(Coins[i]);
            w.WriteBool(Ok[i]);
            w.WriteUInt16(Rev[i]);
            w.WriteBool(Limit[i]);
            InventoryModule.WriteLines(w, Lines.AsSpan(i * L, LineCount[i]).ToArray());
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("trade", version, 1, SaveVersion);
        // Clearing Gen frees every slot, so each Ensure below starts a fresh slot; the journal is
        // cleared so that a load emits no events.
        Array.Clear(Gen);
        Slots = 0;
        Journal.Clear();
        LastRev = r.ReadUInt16();
        LastTradeId = r.ReadInt64();
        int count = r.ReadInt32();
        if (count < 0) throw new SimFormatException("trade save: negative row count");
        int prev = -1;
        for (int n = 0; n < count; n++)
        {
            int idx = r.ReadInt32();
            uint gen = r.ReadUInt32();
            // Rows must rise strictly in index and carry a non-zero generation, which rules out
            // duplicate or free rows.
            if (idx <= prev || gen == 0) throw new SimFormatException("trade save: rows out of order or without a generation");
            prev = idx;
            int i = Ensure(new EntityId((uint)idx, gen));
            var stage = (TradeStage)r.ReadByte();
            // Any stage byte past Open is refused.
            if (stage > TradeStage.Open) throw new SimFormatException("trade save: an unknown stage");
            StageCol[i] = stage;
            Partner[i] = r.ReadEntity();
            Until[i] = r.ReadInt64();
            Coins[i] = r.ReadInt64();
            Ok[i] = r.ReadBool();
            Rev[i] = r.ReadUInt16();
            Limit[i] = r.ReadBool();
            var lines = InventoryModule.ReadLines(ref r);
            // CopyTo throws if the saved list holds more than L lines.
            lines.CopyTo(Lines.AsSpan(i * L, L));
            LineCount[i] = lines.Length;
        }
    }
}
