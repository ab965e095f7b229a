using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The run, as numbers: per body its embers, its seat and its modifiers,
/// (when it is a member of the run) its earnings, the camp it stands at -
/// and, shared by the party, where the camp is, its reward, the pots the
/// camp offers, the kill tally the crumbs come from, the arrival, and the
/// camp fire itself. Declared last, so the tables in <see cref="WorldTables"/> save exactly as they did.
/// </summary>
internal sealed class DescentTable : IDescentView, IDescentSection, ICharacterSection
{
    /// <summary>The seed the pot draws come from.</summary>
    public ulong RunSeed;
    /// <summary>The economy the camp sells under: its prices, its caps, its packs.</summary>
    public uint EconomyHash;
    public int CampIndex;
    public int Party;
    public bool CampIsOpen;
    public bool AuraBought;
    public CampArea Landing;
    public long KillCarry;
    public RunEconomyDef Economy;

    /// <summary>Saves are for running versions, so history takes no numbers.</summary>
    public const int SaveVersion = 6;

    /// <summary>
    /// Every ember and earned total is held at or below this cap. Sums are taken in long before the
    /// clamp, so a large payment cannot wrap an int first.
    /// </summary>
    private const int EmberCap = 1000000;

    // DescentCopyInstaller mirrors RunContext onto these.
    public int CopyAct;
    public int CopyDepth;
    public int CopyLastDepth;
    public int CopySparks;
    public int CopySecondWinds;
    public bool CopyWiped;

    public int CopyAwayStanding;
    public bool RouteSet;
    public int RouteEmbers;
    public int FreeRerolls;

    public KillShare Share = KillShare.Whole;
    public readonly PotRow[] Pots = new PotRow[2];
    public RunModifierBook Book = new RunModifierBook(Array.Empty<RunModifierDef>());
    public RunEconomyDef[] Economies = Array.Empty<RunEconomyDef>();
    public readonly EntityTable<RunBodyRow> Bodies = new EntityTable<RunBodyRow>("descent");
    public readonly List<SimEvent> Journal = new List<SimEvent>();
    public readonly ObjectiveState Objective = new ObjectiveState();
    public readonly StairsState Stairs = new StairsState();

    public RunEconomyDef EconomyOf(uint hash)
    {
        foreach (RunEconomyDef e in Economies)
            if (e.Hash == hash) return e;
        return null;
    }
    public int Camp => CampIndex;
    public bool CampOpen => CampIsOpen;
    public bool Aura => AuraBought;

    // ------------------------------------------------------------- shop reads

    public uint Offer(EntityId e, int k) =>
        Bodies.TryGet(e, out RunBodyRow r) ? r.Camp.Offers[k] : 0u;
    /// <summary>
    /// An offer the book resolves to nothing costs 0.
    /// </summary>
    public int OfferPrice(EntityId e, int k) => Book.Of(Offer(e, k))?.Price ?? 0;
    /// <summary>
    /// Sold is a bit mask: bit k marks offer k as sold, so only bits 0 to 2 are used.
    /// </summary>
    public bool OfferSold(EntityId e, int k) => (Bodies.TryGet(e, out RunBodyRow r) && ((r.Camp.Sold >> k) & 1) != 0);
    public int RerollPrice(EntityId e)
    {
        RunEconomyDef ed = Economy;
        if (ed == null) return 0;
        // the first rerolls are free: the price is paid from the
        // N-FreeRerolls-th
        int rolled = Bodies.GetOr(e).Camp.Rerolls;
        // Rerolls are counted from zero after the free ones. With FreeRerolls 2, rolled 0 and 1
        // cost 0, and rolled 3 is priced as RunShop.RerollPrice(ed, 1).
        return rolled < FreeRerolls ? 0 : RunShop.RerollPrice(ed, rolled - FreeRerolls);
    }
    public PotBuy PotBuyAt(int k) => Pots[k].Buy;
    public int PotPrice(int k) => Pots[k].Price;
    public int CampHeads => Party;
    public int PotFilled(int k) => Pots[k].Filled;
    public int PotGiven(EntityId e, int k) => Bodies.GetOr(e).Camp.Given[k];
    public int Greed(EntityId e)
    {
        if (!Bodies.TryGet(e, out RunBodyRow row)) return 0;
        int g = 0;
        // There are six modifier slots. Only EmberGreed entries add to the total, and slots the
        // book does not resolve add nothing.
        for (int k = 0; k < 6; k++)
        {
            RunModifierDef def = Book.Of(row.Modifiers[k]);
            if (def != null && def.Block == ModifierBlock.EmberGreed) g += def.Value;
        }
        return g;
    }
    public void PayObjective(bool underPar)
    {
        RunEconomyDef ed = Economy;
        if (ed == null) return;
        // Example: with Objective 40, RouteEmbers 10 and ParBonus 15, each member gets 65 under
        // par and 50 otherwise.
        Pay(ed.Objective + RouteEmbers + (underPar ? ed.ParBonus : 0));
    }

    // paid to every member, so the coin in the hand follows the member close
    // enough to earn it
    public void Pay(int embers)
    {
        // Every row in Bodies is paid, whether the entity is alive or not.
        foreach (EntityId e in Bodies)
            Paid(ref Bodies.Get(e), embers);
    }
    // by value, not the table: testable without minting an id
    public static void Paid(ref RunBodyRow row, long embers)
    {
        // Example: 999,990 embers plus 25 gives 1,000,000, not 1,000,015. Earned is clamped the
        // same way, on its own.
        row.Embers = (int)IntMath.Min(EmberCap, row.Embers + embers);
        row.Earned = (int)IntMath.Min(EmberCap, row.Earned + embers);
    }

    /// <summary>How much one member gets back when the camp closes.</summary>
    public int Refund(in RunBodyRow row)
    {
        // Only pots not yet bought give back. A share in a bought pot stays spent, and a closed
        // camp refunds nothing.
        if (!CampIsOpen) return 0;
        int back = 0;
        for (int k = 0; k < 2; k++)
                if (!Pots[k].Bought) back += row.Camp.Given[k];
        return back;
    }

    // ---------------------------------------------------------- camp mutation

    public void OpenShop(EntityId e)
    {
        ref RunBodyRow row = ref Bodies.Get(e);
        // This clears rerolls, sold marks and pot shares, so the draw below starts from zero
        // rerolls.
        row.Camp = default;          // a camp the body reached without one opens its own
        DrawOffers(ref row);
    }

    // every live member at the camp resumes the same shop
    public void ResumeShop(EntityId e, int camp)
    {
        // Camp 0, or any camp other than the current one, opens a fresh shelf. The same camp keeps
        // the offers, rerolls and sold marks, and only the pot shares start again at zero.
        if (camp == 0 || camp != CampIndex) { OpenShop(e); return; }
        Bodies.Get(e).Camp.Given = default;
    }

    /// <summary>Re-draws one body's three, and unsells them: a fresh shelf.</summary>
    public void DrawOffers(ref RunBodyRow row)
    {
        Span<uint> owned = stackalloc uint[6];
        for (int k = 0; k < owned.Length; k++) owned[k] = row.Modifiers[k];
        Span<uint> drawn = stackalloc uint[3];
        // The draw is fed only the run seed, the seat, the camp, the reroll count, the book and
        // what the body already owns.
        RunShop.DrawOffers(RunSeed, row.Seat, CampIndex, row.Camp.Rerolls, Book, owned, drawn);
        for (int k = 0; k < drawn.Length; k++) row.Camp.Offers[k] = drawn[k];
        // After any draw, all three offers are on sale again.
        row.Camp.Sold = 0;
    }

    // A member who leaves mid-camp takes their coin and their contribution
    // back: nothing is lost, nothing is paid for nothing. Closing is the exit.
    public void LeaveGone(IEntityView entities)
    {
        if (!CampIsOpen) return;
        foreach (EntityId e in Bodies)
        {
            // Only bodies that are no longer alive pull their share out, and only from unbought
            // pots. A bought pot keeps the shares it was bought with.
            if (entities.IsAlive(e)) continue;      // alive but away is still a member
            PotShares half = Bodies.GetOr(e).Camp.Given;
            for (int k = 0; k < 2; k++)
                if (!Pots[k].Bought) Pots[k].Filled -= half[k];
        }
    }

    /// <summary>The step that leaves: each member gets back what they threw in, and the shop's machinery closes.</summary>
    public void CloseCamp()
    {
        foreach (EntityId e in Bodies)
        {
            ref RunBodyRow row = ref Bodies.Get(e);
            // The refund is added in long and clamped to EmberCap. Given is then cleared, so the
            // same share is not counted again.
            row.Embers = (int)IntMath.Min(EmberCap, row.Embers + (long)Refund(row));
            row.Camp.Given = default;
        }
        // This must come after the loop, because Refund pays nothing once the camp is closed.
        CampIsOpen = false;
    }

    // ------------------------------------------------------------------ scene

    /// <summary>Everything that belongs to who this run is, for the view to show.</summary>
    public bool Modifiers(EntityId e, out RunModifiersMessage message)
    {
        message = default;
        if (!Bodies.TryGet(e, out RunBodyRow row)) return false;
        RunEconomyDef ed = Economy;
        if (ed == null) return false;
        // Aura health is 0 unless the aura was bought, and the damage and health caps always come
        // from the economy. This returns false with a default message when the body or the economy
        // is missing.
        message = new RunModifiersMessage(row.Modifiers,
            AuraBought ? ed!.AuraHealth : 0,      // the aura, if taken, everywhere
            ed.DamageCap, ed.HealthCap);
        return true;
    }

    // ------------------------------------------------------------- camp save

    private void WriteCamp(SimWriter w)
    {
        w.WriteUInt64(RunSeed);
        w.WriteUInt32(EconomyHash);
        w.WriteInt32(CampIndex);
        w.WriteInt32(Party);
        w.WriteBool(CampIsOpen);
        w.WriteBool(AuraBought);
        w.WriteInt64(Share.Base);
        w.WriteInt64(Share.Party);
        w.WriteInt32(Landing.X0);
        w.WriteInt32(Landing.Y0);
        w.WriteInt32(Landing.X1);
        w.WriteInt32(Landing.Y1);
        w.WriteInt64(KillCarry);
        foreach (PotRow pot in Pots)
        {
            w.WriteByte((byte)pot.Buy);
            w.WriteInt32(pot.Price);
            w.WriteInt32(pot.Filled);
            w.WriteBool(pot.Bought);
        }
    }

    private void ReadCamp(ref SimReader r)
    {
        RunSeed = r.ReadUInt64();
        EconomyHash = r.ReadUInt32();
        CampIndex = r.ReadInt32();
        Party = r.ReadInt32();
        CampIsOpen = r.ReadBool();
        AuraBought = r.ReadBool();
        Share = new KillShare(r.ReadInt64(), r.ReadInt64());
        Landing = new CampArea(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        KillCarry = r.ReadInt64();
        for (int k = 0; k < Pots.Length; k++)
            Pots[k] = new PotRow { Buy = (PotBuy)r.ReadByte(), Price = r.ReadInt32(), Filled = r.ReadInt32(), Bought = r.ReadBool() };
        // Hash 0 means no economy. Any other hash must name one of the loaded economies, or the
        // load fails.
        Economy = EconomyHash == 0u ? null : EconomyOf(EconomyHash);
        SaveRule.Require(EconomyHash == 0u || Economy != null, "descent save: an economy the packs do not have");
        SaveRule.Require(Share.Valid, "descent save: a kill share outside its ranges");
        // The carry must stay below one party share, from 0 to Share.Party - 1.
        SaveRule.Require(KillCarry >= 0 && KillCarry < Share.Party, "descent save: a kill carry outside 0 to the share");
        SaveRule.Require(CampRules.CampInRange(CampIndex), "descent save: a camp index past the deepest");
        SaveRule.Require(Party >= 0 && Party <= 4, "descent save: a party past four");
        foreach (PotRow pot in Pots)
        {
            // Only Buy values 0 to 3 are accepted.
            SaveRule.Require((byte)pot.Buy <= 3, "descent save: a pot buy that is none");
            SaveRule.Require(pot.Price >= 0, "descent save: a pot's price below 0");
            SaveRule.Require(pot.Filled >= 0 && pot.Filled <= pot.Price, "descent save: a pot filled outside 0 to its price");
        }
    }

    private static void WriteCampRow(SimWriter w, in CampRow camp)
    {
        w.WriteInt32(camp.Rerolls);
        w.WriteByte(camp.Sold);
        for (int k = 0; k < 3; k++) w.WriteUInt32(camp.Offers[k]);
        for (int k = 0; k < 2; k++) w.WriteInt32(camp.Given[k]);
    }

    private static CampRow ReadCampRow(ref SimReader r)
    {
        CampRow camp = new CampRow { Rerolls = r.ReadInt32(), Sold = r.ReadByte() };
        for (int k = 0; k < 3; k++) camp.Offers[k] = r.ReadUInt32();
        for (int k = 0; k < 2; k++) camp.Given[k] = r.ReadInt32();
        SaveRule.Require(camp.Rerolls >= 0, "descent save: a shop's rerolls below 0");
        // A value below 8 means only the three offer bits can be set.
        SaveRule.Require(camp.Sold < 8, "descent save: a shop's sold offers past the three");
        for (int k = 0; k < 2; k++) SaveRule.Require(camp.Given[k] >= 0, "descent save: a pot share below 0");
        return camp;
    }

    // ------------------------------------------------------------- run reads

    public bool Active => CopyAct != 0;
    public int Act => CopyAct;
    public int Depth => CopyDepth;
    public int LastDepth => CopyLastDepth;
    public int Sparks => CopySparks;
    public int SecondWinds => CopySecondWinds;
    public bool Wiped => CopyWiped;

    // ------------------------------------------------------------- characters

    public bool IsRunBody(EntityId e) => Bodies.Has(e);
    public int Embers(EntityId e) => Bodies.GetOr(e).Embers;
    public uint Modifier(EntityId e, int slot) =>
        Bodies.TryGet(e, out RunBodyRow r) ? r.Modifiers[slot] : 0u;
    public byte Seat(EntityId e) => Bodies.GetOr(e).Seat;
    public int Earned(EntityId e) => Bodies.GetOr(e).Earned;
    public int AwayStanding => CopyAwayStanding;

    public ushort SectionId => 20;
    public ushort Version => 3;
    public ushort OldestVersion => 3;

    /// <summary>One member as it leaves the run: what the open pots hold goes back with it.</summary>
    public bool Export(EntityId e, SimWriter w)
    {
        if (!Bodies.TryGet(e, out RunBodyRow row)) return false;
        row.Embers = (int)IntMath.Min(EmberCap, row.Embers + (long)Refund(row));
        WriteRow(w, row);
        // A closed camp exports as camp 0, and camp indices stop at 20, so a byte holds them. Pot
        // shares are not written, because the refund is already folded into the embers.
        w.WriteByte((byte)(CampIsOpen ? CampIndex : 0));
        w.WriteInt32(row.Camp.Rerolls);
        w.WriteByte(row.Camp.Sold);
        for (int k = 0; k < 3; k++) w.WriteUInt32(row.Camp.Offers[k]);
        return true;
    }

    /// <summary>A member brought in, clamped to the caps, with the camp it stood at.</summary>
    public static (RunBodyRow, int) Import(ReadOnlySpan<byte> bytes)
    {
        SimReader r = new SimReader(bytes);
        RunBodyRow row = ReadRow(ref r);
        // Imported values are clamped, not rejected: embers and earned to 0..EmberCap, seat to at
        // most 3, rerolls to at least 0, and sold to its three bits. Offers and the camp byte pass
        // through as read.
        row.Embers = IntMath.Clamp(row.Embers, 0, EmberCap);
        row.Earned = IntMath.Clamp(row.Earned, 0, EmberCap);
        row.Seat = (byte)IntMath.Min(row.Seat, 3);
        int camp = r.ReadByte();
        row.Camp.Rerolls = IntMath.Max(0, r.ReadInt32());
        row.Camp.Sold = (byte)(r.ReadByte() & 7);
        for (int k = 0; k < 3; k++) row.Camp.Offers[k] = r.ReadUInt32();
        return (row, camp);
    }

    private static void WriteRow(SimWriter w, in RunBodyRow row)
    {
        w.WriteInt32(row.Embers);
        w.WriteByte(row.Seat);
        for (int k = 0; k < 6; k++) w.WriteUInt32(row.Modifiers[k]);
        w.WriteInt32(row.Earned);
    }

    private static RunBodyRow ReadRow(ref SimReader r)
    {
        RunBodyRow row = new RunBodyRow { Embers = r.ReadInt32(), Seat = r.ReadByte() };
        for (int k = 0; k < 6; k++) row.Modifiers[k] = r.ReadUInt32();
        row.Earned = r.ReadInt32();
        return row;
    }

    // ------------------------------------------------------------------- save

    public void Write(SimWriter w)
    {
        w.WriteInt32(CopyAct);
        w.WriteInt32(CopyDepth);
        w.WriteInt32(CopyLastDepth);
        w.WriteInt32(CopySparks);
        w.WriteInt32(CopySecondWinds);
        w.WriteBool(CopyWiped);
        w.WriteInt32(CopyAwayStanding);
        WriteCamp(w);
        Bodies.Write(w, static (SimWriter writer, in RunBodyRow row) =>
        {
            WriteRow(writer, row);
            WriteCampRow(writer, row.Camp);
        });
        Objective.Write(w);
        Stairs.Write(w);
        w.WriteBool(RouteSet);
        w.WriteInt32(RouteEmbers);
        w.WriteInt32(FreeRerolls);
    }

    public void Read(ref SimReader r, int version)
    {
        CopyAct = r.ReadInt32();
        CopyDepth = r.ReadInt32();
        CopyLastDepth = r.ReadInt32();
        CopySparks = r.ReadInt32();
        CopySecondWinds = r.ReadInt32();
        CopyWiped = r.ReadBool();
        CopyAwayStanding = r.ReadInt32();
        // Act 0 is allowed here, matching Active, although ActInRange starts at 1.
        SaveRule.Require(CopyAct >= 0 && CopyAct <= 4, "descent save: an act past the acts");
        SaveRule.Require(CopyDepth >= 0, "descent save: a depth below 0");
        // Together these checks require 0 <= depth <= last depth <= 20.
        SaveRule.Require(CopyDepth <= CopyLastDepth, "descent save: a depth past the act's last");
        SaveRule.Require(CopyLastDepth <= 20, "descent save: an act's last depth past the deepest");
        SaveRule.Require(RunLevelRules.SparksInRange(CopySparks), "descent save: sparks outside their range");
        SaveRule.Require(RunLevelRules.SecondWindsInRange(CopySecondWinds), "descent save: second winds outside their range");
        SaveRule.Require(CopyAwayStanding >= 0 && CopyAwayStanding <= 4, "descent save: members away past the party");
        ReadCamp(ref r);
        // Rows are versioned by SaveVersion, separately from the section's Version.
        Bodies.Read(ref r, version, SaveVersion, SaveVersion, static (ref SimReader reader, int rowVersion) =>
        {
            RunBodyRow row = ReadRow(ref reader);
            SaveRule.Require(row.Embers >= 0 && row.Embers <= EmberCap, "descent save: embers outside 0 to the cap");
            SaveRule.Require(row.Seat < 4, "descent save: a seat past the party");
            SaveRule.Require(row.Earned >= 0 && row.Earned <= EmberCap, "descent save: earned embers outside 0 to the cap");
            row.Camp = ReadCampRow(ref reader);
            return row;
        });
        Objective.Read(ref r);
        Stairs.Read(ref r);
        RouteSet = r.ReadBool();
        RouteEmbers = r.ReadInt32();
        FreeRerolls = r.ReadInt32();
        SaveRule.Require(StairRules.RouteEmbersInRange(RouteEmbers), "descent save: a route's embers outside their range");
        SaveRule.Require(StairRules.FreeRerollsInRange(FreeRerolls), "descent save: a route's free rerolls outside their range");
    }
}
