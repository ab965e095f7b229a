/*
 * Sets up the run's ember economy. It registers the modifier and economy content types and builds
 * the modifier book and economy list from them. It also registers the camp command, the ember-pay
 * command and a fixed-phase system that pays embers for kills. The camp command may run only once
 * per level: it stores the seed, economy, party size, kill share and landing on the shared table,
 * and opens the shop when a camp index is given. Until a camp has chosen an economy, pay commands
 * are refused and the kill system returns early. CheckDefs cross-checks the loaded content and
 * throws on the first bad reference.
 */
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The ember economy: the run's modifier and economy content, the camp that opens its
/// shop, and the embers paid for kills and objectives.
/// </summary>
internal sealed partial class DescentModule
{
    private void BuildEmbers(IModuleBuilder b)
    {
        b.DefType("run_modifier", RunModifierDef.Parse);
        b.DefType("run_economy", RunEconomyDef.Parse);
        // The book and the economy list are filled from this module's content right after the two
        // types are registered, so both hold whatever the loader put under this module's id.
        _t.Book = new RunModifierBook(b.Defs.All<RunModifierDef>(Id));
        _t.Economies = [.. b.Defs.All<RunEconomyDef>(Id)];

        // Encode and decode must keep the same field order: seed, economy hash, camp, party, the
        // two share values, then the landing's four corners. Changing one side without the other
        // misreads every later field.
        b.Command<RunCampCommand>("hg.run-camp", ValidateCamp, ExecuteCamp,
            encode: static (w, c) =>
            {
                w.WriteUInt64(c.Seed);
                w.WriteUInt32(c.Economy);
                w.WriteInt32(c.Camp);
                w.WriteInt32(c.Party);
                w.WriteInt64(c.Share.Base);
                w.WriteInt64(c.Share.Party);
                w.WriteInt32(c.Landing.X0);
                w.WriteInt32(c.Landing.Y0);
                w.WriteInt32(c.Landing.X1);
                w.WriteInt32(c.Landing.Y1);
            },
            decode: static (ref SimReader r) => new RunCampCommand(
                r.ReadUInt64(), r.ReadUInt32(), r.ReadInt32(), r.ReadInt32(),
                new KillShare(r.ReadInt64(), r.ReadInt64()),
                new CampArea(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32())));

        b.Command<PayEmbersCommand>("hg.pay-embers", ValidatePay, ExecutePay,
            encode: static (w, c) => w.WriteByte((byte)c.Reason),
            decode: static (ref SimReader r) => new PayEmbersCommand((EmberPay)r.ReadByte()));

        // The kill system runs within the fixed phase after lives, the objective, monster tokens
        // and room breaks. It reads brains only to look up each dead monster's species rank.
        b.System("embers", Phase.Fixed, Embers)
            .Reads<IBrainView>().Writes<DescentTable>()
            .After("descent/lives").After("descent/objective")
            .After("monsters/tokens").After("monsters/room-breaks");
    }

    internal static void CheckDefs(DefDb defs)
    {
        HgContent.CheckType<RunModifierDef>(defs, Id, "run modifier", static d => d.Hash);
        HgContent.CheckType<RunEconomyDef>(defs, Id, "run economy", static d => d.Hash);

        // Every ration must be a food.
        var foods = new SortedSet<string>(StringComparer.Ordinal);
        // Ordinal sets make the id match exact and case-sensitive; foods are read from the "food"
        // content.
        foreach (var f in defs.All<FoodDef>("food")) foods.Add(f.Id);
        foreach (var e in defs.All<RunEconomyDef>(Id))
            if (!foods.Contains(e.Ration))
                throw new SimFormatException(
                    $"content: run economy '{e.Id}' rations '{e.Ration}', which is no food");

        // Modifiers may only name known weapon families.
        var families = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var w in defs.All<WeaponFamilyDef>("stats")) families.Add(w.Id);
        foreach (var m in defs.All<RunModifierDef>(Id))
        {
            // A null family id means the modifier names no family and passes; each rated family
            // must still be known.
            if (m.FamilyId is not null && !families.Contains(m.FamilyId))
                throw new SimFormatException(
                    $"content: run modifier '{m.Id}' names unknown weapon family '{m.FamilyId}'");
            foreach (var r in m.FamilyRatingIds)
                if (!families.Contains(r))
                    throw new SimFormatException(
                        $"content: run modifier '{m.Id}' rates unknown weapon family '{r}'");
        }
    }

    private CommandResult ValidateCamp(CommandReadContext ctx, RunCampCommand command)
    {
        if (!_t.Active) return CommandResult.Reject("descent.no-level");
        // The camp command sets a non-zero economy hash, so a second camp command in the same
        // level is refused here.
        if (_t.EconomyHash != 0) return CommandResult.Reject("descent.camp-set");
        if (_t.EconomyOf(command.Economy) is null) return CommandResult.Reject("descent.no-economy");
        // Camp index, party size, kill share and landing failures all return the same
        // "descent.bad-camp" code. A landing is required only when a camp is given.
        if (!CampRules.CampInRange(command.Camp)) return CommandResult.Reject("descent.bad-camp");
        if (!CampRules.PartyInRange(command.Party)) return CommandResult.Reject("descent.bad-camp");
        if (!command.Share.Valid) return CommandResult.Reject("descent.bad-camp");
        if (!CampRules.HasLandingIfCamp(command.Camp, command.Landing))
            return CommandResult.Reject("descent.bad-camp");
        return CommandResult.Accept;
    }

    private void ExecuteCamp(CommandContext ctx, RunCampCommand c)
    {
        _t.RunSeed = c.Seed;
        _t.EconomyHash = c.Economy;
        _t.CampIndex = c.Camp;
        _t.Party = c.Party;
        _t.Share = c.Share;
        _t.Landing = c.Landing;
        // The null-forgiving read relies on ValidateCamp having found this economy.
        var economy = _t.Economy = _t.EconomyOf(c.Economy)!;
        // Camp 0 means no camp: the seed, economy, share and landing are still stored, so kill pay
        // and ember payments work, but no shop opens and no pots are drawn.
        if (c.Camp == 0) return;

        _t.CampIsOpen = true;
        // Two pot buys are drawn from the run seed and camp index. Each pot's price comes from the
        // economy, its buy and the party size.
        var (a, b) = RunShop.PotBuys(c.Seed, c.Camp);
        _t.Pots[0] = new PotRow
        {
            Buy = a,
            Price = RunShop.PotPrice(economy, a, c.Party)
        };

        _t.Pots[1] = new PotRow
        {
            Buy = b,
            Price = RunShop.PotPrice(economy, b, c.Party)
        };
        // A body joined before the camp opened is offered its lineup now.
        foreach (var body in _t.Bodies) _t.OpenShop(body);
    }

    private CommandResult ValidatePay(CommandReadContext ctx, PayEmbersCommand command)
    {
        if (_t.Economy is null) return CommandResult.Reject("descent.no-economy");
        // Only Objective and ParBonus may be paid by command; any other reason is refused.
        return command.Reason is EmberPay.Objective or EmberPay.ParBonus
            ? CommandResult.Accept
            : CommandResult.Reject("descent.bad-pay");
    }

    private void ExecutePay(CommandContext ctx, PayEmbersCommand c)
    {
        var economy = _t.Economy!;
        // Objective pay adds the route's embers to the economy's objective amount: an objective of
        // 20 with 5 route embers pays 25. Par bonus pays the economy's flat amount.
        _t.Pay(c.Reason == EmberPay.Objective ? economy.Objective + _t.RouteEmbers : economy.ParBonus);
    }

    /// <summary>
    /// Pays the kill share for each monster's first death this tick to every run body,
    /// scaled by its greed.
    /// </summary>
    private static void Embers(SystemContext ctx)
    {
        var t = ctx.Write<DescentTable>();
        var economy = t.Economy;
        if (economy is null) return;

        var deaths = ctx.Messages<DiedMessage>();
        if (deaths.Count == 0) return;
        var brains = ctx.Read<IBrainView>();

        for (int i = 0; i < deaths.Count; i++)
        {
            if (deaths[i].Payload.Kind != BodyKind.Monster) continue;
            bool dup = false;
            // This scans the earlier messages of this tick, so a monster reported dead twice pays
            // only once.
            for (int j = 0; j < i && !dup; j++) dup = deaths[j].Entity == deaths[i].Entity;
            if (dup) continue;
            int x = (int)deaths[i].Entity.Index;
            // A species with no definition is valued as Common.
            int value = economy.KillValue(brains.SpeciesDefOf(x)?.Rank
                                          ?? MonsterRank.Common);
            // The carry keeps the remainder of the party split across kills. With Base 2, Party 4
            // and a kill worth 3, the carry becomes 6, gross is 1 and 2 is kept. A second such
            // kill brings the carry to 8, so gross is 2 and the carry returns to 0. Party was
            // checked by Share.Valid before it was stored.
            t.KillCarry += value * t.Share.Base;
            long gross = t.KillCarry / t.Share.Party;
            t.KillCarry %= t.Share.Party;
            // A kill whose share rounds to zero pays nothing now, but its value stays in the
            // carry.
            if (gross == 0) continue;

            foreach (var e in t.Bodies)
            {
                ref var body = ref t.Bodies.Get(e);
                int g = t.Greed(e);
                // Greed is in thousandths added on top of gross. Gross 10 with greed 250 pays 10 +
                // 2500/1000 = 12, with integer division dropping fractions.
                DescentTable.Paid(ref body, gross + gross * g / 1000);
            }
        }
    }
}
