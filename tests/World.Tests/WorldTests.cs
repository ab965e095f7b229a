/*
 * Each test drives the world only through the PilotWorld helpers: commands go in through a step,
 * and the result is read back through views, through the step's events, or through the reject code
 * the step returns for each command. Most tests run on the shared pilot world _w and join players
 * at the zone's spawn, so positions are given as offsets from X and Y. The save test alone builds
 * a world of its own. A refusal is checked by the exact code string, so a renamed code breaks
 * these tests.
 */
using Calrivan.World;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>One test per world job, through HgWorld as created on the shipped packs, on the
/// pilot zone's spawn and workbench (data/zones/pilot.json).</summary>
public class WorldTests : PilotWorld
{
    [Fact]
    public void ReadmeExample_JoinMoveSaveLoad()
    {
        // A world apart from _w, so the save below holds only this test's own steps.
        var world = HgWorld.Create(seed: 1);                       // the shipped packs under packs/
        world.Step([new JoinCommand(1_024_000, 1_024_000) { Player = 1 }]);
        world.Step([new MoveCommand(120, 0) { Player = 1 }]);      // walk east, 120 mm a tick
        for (int i = 0; i < 50; i++) world.Step();
        world.View<IBodyView>().TryGetPlayer(1, out var me);
        int x = world.View<IBodyView>().X[(int)me.Index];
        byte[] save = world.Save();
        var back = HgWorld.Load(save);

        Assert.True(x > 1_024_000);
        // Matching hashes right after loading show the bytes carry the whole state.
        Assert.Equal(world.StateHash(), back.StateHash());
        // One more step on both must keep the hashes equal, so the loaded world also runs on
        // exactly as the saved one does.
        back.Step(); world.Step();
        Assert.Equal(world.StateHash(), back.StateHash());
    }

    [Fact]
    public void CommandOfAnUnjoinedPlayerIsRefusedWithItsCode()
    {
        // Player 3 has not joined, so the single move gets one reject code, and it is this one.
        Assert.Equal("body.not-joined", Do(new MoveCommand(120, 0) { Player = 3 }).Single());
        Join(3);
        // Joining a second time is refused with its own code, not accepted again.
        Assert.Equal("body.already-joined", Do(new JoinCommand(X, Y) { Player = 3 }).Single());
    }

    [Fact]
    public void AttackOnAMonsterHurtsIt()
    {
        Join(1);
        Ok(new SpawnMonsterCommand(X + 1200, Y));
        var bodies = _w.View<IBodyView>();
        // The first slot of kind Monster is taken as the spawned wolf.
        int wolf = Enumerable.Range(0, bodies.SlotCount).First(i => bodies.Kind[i] == BodyKind.Monster);
        var health = _w.View<IHealthView>();
        int full = health.Hp[wolf];
        Ok(new AttackCommand { Player = 1, Target = bodies.EntityAt(wolf) });
        // Hp is read after 40 further steps, not in the attack's own step.
        Steps(40);
        Assert.True(health.Hp[wolf] < full);
    }

    [Fact]
    public void RecipeIsCraftedAtItsStation()
    {
        var me = Join(1);
        Ok(new GrantItemCommand(me, H("base:log"), 2, ItemSource.Admin, 0));
        Ok(new CraftStartCommand(H("base:plank")) { Player = 1 });
        Steps(50);
        Ok(new CraftBatchStepCommand { Player = 1 });
        // The two logs went in and the plank took their slot.
        Assert.Equal((H("base:plank"), (ushort)1), (Bag(me, 0).Def, Bag(me, 0).Count));
        // Away from the workbench the same recipe is refused.
        Join(2, X + 10_000);
        // Player 2 stands 10_000 east of the spawn, out of the workbench's reach, so the same
        // recipe fails there.
        Assert.Equal("craft.no-station", Do(new CraftStartCommand(H("base:plank")) { Player = 2 }).Single());
    }

    [Fact]
    public void ItemMovesInTheBagAndIsEquipped()
    {
        var me = Join(1);
        // The id block is granted in the same step as the sword, and the sword's ItemId read below
        // is what the move and equip are checked against.
        Ok(new GrantItemIdBlockCommand(1, 100), new GrantItemCommand(me, H("base:sword"), 1, ItemSource.Admin, 0));
        long id = Bag(me, 0).ItemId;
        Ok(new MoveItemCommand(0, 5) { Player = 1 });
        Assert.Equal(id, Bag(me, 5).ItemId);
        // Slot 255 is refused as a foreign slot.
        Assert.Equal("inventory.foreign-slot", Do(new MoveItemCommand(5, 255) { Player = 1 }).Single());
        Ok(new EquipCommand(5, (byte)ItemSlot.MainHand) { Player = 1 });
        Assert.Equal(id, _w.View<ILoadoutView>().WornAt(me, ItemSlot.MainHand).ItemId);
    }

    [Fact]
    public void VendorBuyTakesCoinsAndGivesTheItem()
    {
        var me = Join(1);
        var trader = Npc("base:trader");
        Ok(new VendorOpenCommand(trader) { Player = 1 });
        var buy = new VendorBuyCommand(trader, H("base:bread"), 2) { Player = 1 };
        // With no coins, buying two breads overdraws the wallet.
        Assert.Equal("wallet.overdraw", Do(buy).Single());
        Ok(new CoinsAddCommand(me, 12, CoinReason.Admin));
        Ok(buy);
        // 12 coins in and 2 left means the two breads cost 10 in all.
        Assert.Equal(2, Coins(me));
        Assert.Equal((H("base:bread"), (ushort)2), (Bag(me, 0).Def, Bag(me, 0).Count));
    }

    [Fact]
    public void BankDepositAndWithdraw()
    {
        var me = Join(1);
        var banker = Npc("base:banker");
        Ok(new GrantItemCommand(me, H("base:pelt"), 3, ItemSource.Admin, 0));
        Ok(new BankOpenCommand(banker) { Player = 1 });
        Ok(new BankDepositCommand(banker, 0, H("base:pelt"), 0) { Player = 1 });
        var bank = _w.View<IBankView>();
        Assert.True(Bag(me, 0).IsEmpty);
        Assert.Equal(3, bank.At(me, 0).Count);
        Ok(new BankWithdrawCommand(banker, 0, H("base:pelt"), 0) { Player = 1 });
        Assert.Equal(3, Bag(me, 0).Count);
        Assert.True(bank.At(me, 0).IsEmpty);
    }

    [Fact]
    public void TradeBetweenTwoPlayers()
    {
        var a = Join(1);
        var b = Join(2, X + 1000);
        Ok(new CoinsAddCommand(a, 30, CoinReason.Admin), new GrantItemCommand(b, H("base:pelt"), 2, ItemSource.Admin, 0));
        // The trade runs in order: request, answer by the other player, an offer from each, then a
        // confirm from both.
        Ok(new TradeRequestCommand(b) { Player = 1 });
        Ok(new TradeAnswerCommand(a, true) { Player = 2 });
        Ok(new TradeOfferCommand(10, []) { Player = 1 });
        Ok(new TradeOfferCommand(0, [new TradeLine(0, 0, H("base:pelt"), 2)]) { Player = 2 });
        var trade = _w.View<ITradeView>();
        // Each confirm carries the revision that player sees after both offers.
        Ok(new TradeConfirmCommand(trade.Revision(a)) { Player = 1 }, new TradeConfirmCommand(trade.Revision(b)) { Player = 2 });
        // Player 1 goes from 30 to 20 and player 2 from 0 to 10, so the 10 offered coins moved.
        Assert.Equal((20L, 10L), (Coins(a), Coins(b)));
        Assert.Equal(H("base:pelt"), Bag(a, 0).Def);
        Assert.True(Bag(b, 0).IsEmpty);
    }

    [Fact]
    public void QuestAcceptedAndTurnedIn()
    {
        var me = Join(1);
        var trader = Npc("base:trader");
        var quests = _w.View<IQuestView>();
        int q = quests.IndexOf(H("base:bread_run"));
        Ok(new QuestAcceptCommand(trader, H("base:bread_run")) { Player = 1 });
        Assert.Equal(QuestStatus.Active, quests.Status(me, q, out _));
        var turnIn = new QuestTurnInCommand(trader, H("base:bread_run")) { Player = 1 };
        // Without the bread the turn-in is refused; any reject code passes, and the same command
        // is sent again once the bread is held.
        Assert.NotNull(Do(turnIn).Single());
        Ok(new GrantItemCommand(me, H("base:bread"), 1, ItemSource.Admin, 0));
        Ok(turnIn);
        Assert.Equal(QuestStatus.Done, quests.Status(me, q, out _));
        Assert.Equal(10, Coins(me));
        Assert.True(Bag(me, 0).IsEmpty);
    }

    [Fact]
    public void FoodIsEaten()
    {
        var me = Join(1);
        Ok(new GrantItemCommand(me, H("base:bread"), 2, ItemSource.Admin, 0));
        // Stepped directly, not through Ok, so the step's events can be checked as well.
        var r = _w.Step([new EatCommand(0) { Player = 1 }]);
        Assert.Null(r.Commands.Single().RejectCode);
        Assert.Contains(r.Events, e => e is FoodEvent { Kind: FoodEventKind.MealTaken });
        // Of the two breads granted, one is eaten and one stays in slot 0.
        Assert.Equal(1, Bag(me, 0).Count);
    }
}
