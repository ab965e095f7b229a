using Calrivan.Protocol;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>One test per job of the shipped weapons, armour, runes, repair, tools and kill drops, on
/// the pilot zone and its npcs (the smith and the general store of packs/tardale/defs/npcs).</summary>
public class GearJobTests : PilotWorld
{
    ItemStack Worn(EntityId e, ItemSlot slot) => _w.View<ILoadoutView>().WornAt(e, slot);

    /// <summary>Player 1 joined at (x, y), wearing a fresh <paramref name="item"/> in <paramref name="slot"/>.</summary>
    EntityId Wearing(string item, ItemSlot slot, int x = X, int y = Y)
    {
        var me = Join(1, x, y);
        Ok(new GrantItemIdBlockCommand(1, 100), new GrantItemCommand(me, H(item), 1, ItemSource.Admin, 0));
        Ok(new EquipCommand(0, (byte)slot) { Player = 1 });
        return me;
    }

    /// <summary>A monster spawned at (x, y), the only one in the world.</summary>
    EntityId Monster(int x, int y)
    {
        Ok(new SpawnMonsterCommand(x, y));
        var bodies = _w.View<IBodyView>();
        return bodies.EntityAt(Enumerable.Range(0, bodies.SlotCount).First(i => bodies.Kind[i] == BodyKind.Monster));
    }

    [Fact]
    public void RuneIsSocketedFromTheBagOntoTheSwordAndUnsocketed()
    {
        var me = Wearing("base:sword", ItemSlot.MainHand);
        Ok(new GrantItemCommand(me, H(RuneDef.BrandStrike), 1, ItemSource.Admin, 0), new CoinsAddCommand(me, 20, CoinReason.Admin));
        Ok(new RuneSocketCommand((byte)ItemSlot.MainHand, 0, 0) { Player = 1 });
        Assert.Equal((H(RuneDef.BrandStrike), true), (Worn(me, ItemSlot.MainHand).Rune(0), Bag(me, 0).IsEmpty));
        Ok(new RuneUnsocketCommand((byte)ItemSlot.MainHand, 0, 0) { Player = 1 });
        Assert.Equal((0u, H(RuneDef.BrandStrike), 0L), (Worn(me, ItemSlot.MainHand).Rune(0), Bag(me, 0).Def, Coins(me)));
    }

    [Fact]
    public void GreataxeChopHurtsAMonster()
    {
        Wearing(TwoHanded.Greataxe, ItemSlot.MainHand);
        var wolf = Monster(X + 1200, Y);
        var health = _w.View<IHealthView>();
        int full = health.Hp[(int)wolf.Index];
        var hits = new List<SwingHitEvent>();
        hits.AddRange(_w.Step([new AttackCommand { Player = 1, Target = wolf }]).Events.OfType<SwingHitEvent>());
        for (int t = 0; t < 20; t++) hits.AddRange(_w.Step().Events.OfType<SwingHitEvent>());
        Assert.Equal(AttackCodes.For(HgContent.Shipped).Of(TwoHanded.Set.Moves[0].Attack), hits.Single().Attack);
        Assert.True(health.Hp[(int)wolf.Index] < full);
    }

    [Fact]
    public void StaffBoltsHurtAMonsterAndOneOnItsBurnReacts()
    {
        Wearing(Staff.Item, ItemSlot.MainHand);
        var wolf = Monster(X + 3000, Y);
        var health = _w.View<IHealthView>();
        int full = health.Hp[(int)wolf.Index];
        // The first bolt lights a burn; an attuned fire bolt on the burning wolf flares.
        ReactionEvent? reaction = null;
        for (int t = 0; t < 200 && reaction is null; t++)
            reaction = _w.Step(t % 30 == 0 ? [new AttackCommand { Player = 1, Target = wolf }] : [])
                .Events.OfType<ReactionEvent>().FirstOrDefault();
        Assert.Equal(("base:flare", wolf), (HgContent.Reactions(HgContent.Shipped).At(reaction!.Code)!.Id, reaction.Monster));
        Assert.True(health.Hp[(int)wolf.Index] < full);
    }

    [Fact]
    public void ArmourIsWorn()
    {
        var me = Wearing("base:chest_mail", ItemSlot.Chest);
        Assert.Equal(H("base:chest_mail"), Worn(me, ItemSlot.Chest).Def);
        Assert.True(Bag(me, 0).IsEmpty);
    }

    /// <summary>Player 1 by the smith with <paramref name="coins"/> coins, wearing a linen shirt worn by
    /// <paramref name="wear"/> clicks, the smith's window open.</summary>
    (EntityId Me, EntityId Smith) WornLinenAtTheSmith(int wear, long coins)
    {
        var me = Wearing("base:chest_linen", ItemSlot.Chest, 1_021_000, 1_026_000);
        var smith = Npc("tardale:millbridge_smith");
        var linen = Worn(me, ItemSlot.Chest);
        Ok(new SetWornWearCommand(me, (byte)ItemSlot.Chest, linen.Def, linen.ItemId, (ushort)wear), new CoinsAddCommand(me, coins, CoinReason.Admin));
        Ok(new VendorOpenCommand(smith) { Player = 1 });
        return (me, smith);
    }

    [Fact]
    public void WornArmourIsRepairedAtTheSmith()
    {
        var (me, smith) = WornLinenAtTheSmith(40, 30);
        Ok(new SmithRepairCommand(smith, RepairTarget.All) { Player = 1 });
        Assert.Equal((0, 28L), ((int)Worn(me, ItemSlot.Chest).Wear, Coins(me)));   // 40 of 100 clicks of an 8-coin shirt at half: 2
    }

    [Fact]
    public void ArmourWornInAFightIsRepairedAtTheSmith()
    {
        var (me, smith) = WornLinenAtTheSmith(0, 30);
        Monster(1_022_200, 1_026_000);
        var health = _w.View<IHealthView>();
        for (int t = 0; t < 3000 && !health.IsDown((int)me.Index, _w.Tick); t++) _w.Step();
        // Bitten down: a click for a bite that rolled one in HitsPerWear, and DeathWear.
        Assert.True(Worn(me, ItemSlot.Chest).Wear > DurabilityRules.DeathWear);
        // Risen at the hearth, the player walks west, then north round it to the smith.
        Steps(new CombatTuning().DownTicks + 1);
        Ok(new RiseCommand { Player = 1 });
        for (int t = 0; t < 130; t++) Ok(new MoveCommand(t < 40 ? -100 : 0, t < 40 ? 0 : 100) { Player = 1 });
        Ok(new VendorOpenCommand(smith) { Player = 1 });
        Ok(new SmithRepairCommand(smith, RepairTarget.All) { Player = 1 });
        Assert.Equal(0, Worn(me, ItemSlot.Chest).Wear);
    }

    [Fact]
    public void WornArmourIsRepairedWithAKitBoughtAtTheSmith()
    {
        var (me, smith) = WornLinenAtTheSmith(30, 20);
        Ok(new VendorBuyCommand(smith, DurabilityRules.Kit, 1) { Player = 1 });
        Ok(new UseRepairKitCommand(0) { Player = 1 });
        Assert.Equal((0, 0L, true), ((int)Worn(me, ItemSlot.Chest).Wear, Coins(me), Bag(me, 0).IsEmpty));
    }

    /// <summary>The refusals these jobs rest on: a rune of another family, a piece worn in another
    /// slot, a repair at a vendor who is no smith, and a kit that is no kit.</summary>
    [Fact]
    public void ForeignRuneWrongSlotNonSmithAndNonKitAreRefused()
    {
        var me = Wearing("base:sword", ItemSlot.MainHand, 1_026_000, 1_025_500);
        var store = Npc("tardale:millbridge_general");
        Ok(new GrantItemCommand(me, H(RuneDef.KindlingCleave), 1, ItemSource.Admin, 0),
            new GrantItemCommand(me, H("base:chest_linen"), 1, ItemSource.Admin, 0), new CoinsAddCommand(me, 20, CoinReason.Admin));
        Ok(new VendorOpenCommand(store) { Player = 1 });
        Assert.Equal("rune.family gear.wrong-slot repair.not-smith repair.not-kit", string.Join(' ',
            Do(new RuneSocketCommand((byte)ItemSlot.MainHand, 0, 0) { Player = 1 },
                new EquipCommand(1, (byte)ItemSlot.Head) { Player = 1 },
                new SmithRepairCommand(store, RepairTarget.All) { Player = 1 },
                new UseRepairKitCommand(1) { Player = 1 })));
    }

    [Fact]
    public void ToolIsBoughtAtTheGeneralStore()
    {
        var me = Join(1, 1_026_000, 1_025_500);
        var store = Npc("tardale:millbridge_general");
        Ok(new GrantItemIdBlockCommand(1, 100), new CoinsAddCommand(me, 10, CoinReason.Admin));
        Ok(new VendorOpenCommand(store) { Player = 1 });
        Ok(new VendorBuyCommand(store, H("tardale:fishing_rod"), 1) { Player = 1 });
        Assert.Equal((H("tardale:fishing_rod"), 0L), (Bag(me, 0).Def, Coins(me)));
    }

    [Fact]
    public void UniqueKillDropIsHandedToAPartyMember()
    {
        var w = Hooked(X, Y, out var a);
        Ok(w, new JoinCommand(X + 1000, Y) { Player = 2 });
        w.View<IBodyView>().TryGetPlayer(2, out var b);
        Ok(w, new GrantItemIdBlockCommand(1, 1000), new SetPartyCommand(a, 1), new SetPartyCommand(b, 1));
        var bag = w.View<IInventoryView>();
        ItemStack Cowl(EntityId e) => Enumerable.Range(0, 24).Select(s => bag.At(e, s)).FirstOrDefault(s => s.Def == H("tardale:cellar_cowl"));
        // Root wolves are killed (the test hook) until one drops the cellar cowl.
        for (int k = 0; k < 100 && Cowl(a).IsEmpty; k++)
        {
            Ok(w, new SpawnMonsterCommand(X + 1500, Y));
            Ok(w, new TestKillCommand { Player = 1 });
            w.Step();
        }
        long cowl = Cowl(a).ItemId;
        Ok(w, new GiveItemCommand(cowl, b) { Player = 1 });
        Assert.Equal((true, cowl), (Cowl(a).IsEmpty, Cowl(b).ItemId));
    }

    [Fact]
    public void RunStartedWithAStaffKitAndAHeavyWeightGetsTheirItems()
    {
        var (w, level) = DenLevel();
        Ok(w, new RunLevelCommand(1, 1, 1, 2, 1, RunDownRules.Of(30_000, 30)),
            new JoinCommand(level.File.Zone.SpawnX, level.File.Zone.SpawnY) { Player = 1 }, new GrantItemIdBlockCommand(1, 100));
        w.View<IBodyView>().TryGetPlayer(1, out var me);
        // The kit pick as the client's picker sends it (staff is its 4th family, heavy its 3rd
        // weight), read off data/descent/act1.json by the act's own reader.
        var act = DescentActFile.Load(DungeonFile.Find(DescentActFile.Act1Path, [AppContext.BaseDirectory])!);
        uint[] kit = [.. act.Kit(KitPick.Of(3, 2)).Select(H)];
        Ok(w, [.. RunBody.Commands(me, 1, 1, kit, w.View<IInventoryView>())]);
        w.Step();
        var gear = w.View<ILoadoutView>();
        Assert.Equal((H(Staff.Item), H("base:chest_mail"), H("tardale:cellar_cowl")),
            (gear.WornAt(me, ItemSlot.MainHand).Def, gear.WornAt(me, ItemSlot.Chest).Def, gear.WornAt(me, ItemSlot.Head).Def));
        Assert.Equal(WeightClass.Heavy, w.View<IStatView>().At((int)me.Index, me.Generation).Weight);
    }
}
