using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>One test per job of the shipped quests, notice board, village, herd and level
/// region on the pilot zone, and of the first steps a newcomer takes from Inga.</summary>
public class VillageJobTests : PilotWorld
{
    static readonly uint FirstSteps = ContentId.Hash("tardale:first_steps");

    QuestStatus Status(EntityId me, string quest, out int step)
    {
        var quests = _w.View<IQuestView>();
        return quests.Status(me, quests.IndexOf(H(quest)), out step);
    }

    [Fact]
    public void BreadRunIsHandedInThroughTheTradersDialogue()
    {
        var me = Join(1);
        var trader = Npc("base:trader");
        Ok(new TalkCommand(trader) { Player = 1 }, new DialogueChooseCommand(trader, 1, 0) { Player = 1 });
        Ok(new GrantItemCommand(me, H("base:bread"), 1, ItemSource.Admin, 0));
        Ok(new TalkCommand(trader) { Player = 1 }, new DialogueChooseCommand(trader, 1, 1) { Player = 1 });
        Assert.Equal(QuestStatus.Done, Status(me, "base:bread_run", out _));
        Assert.True(Bag(me, 0).IsEmpty);
        Assert.Equal(10, Coins(me));
    }

    [Fact]
    public void FirstStepsIsTakenFromIngaByTheHearth()
    {
        var me = Join(1, 1_022_000, 1_015_500);                   // beside Inga, by the farmstead hearth
        var inga = Npc("tardale:inga");
        Ok(new TalkCommand(inga) { Player = 1 }, new DialogueChooseCommand(inga, 1, 0) { Player = 1 });
        Assert.Equal(QuestStatus.Active, Status(me, "tardale:first_steps", out _));
    }

    [Fact]
    public void QuestPointIsReachedAtTheWoodpile()
    {
        var me = Join(1, 1_020_000, 1_016_000);                   // a metre from the woodpile
        Ok(new QuestGrantCommand(me, FirstSteps));
        Ok(new QuestInteractCommand(FirstSteps, 0) { Player = 1 });
        Assert.Equal(QuestStatus.Active, Status(me, "tardale:first_steps", out var step));
        Assert.Equal(1, step);                                    // back to Inga
    }

    [Fact]
    public void BoardRequestIsTakenAndTurnedIn()
    {
        var me = Join(1, 1_058_000, 998_000);                     // a metre from the camp board
        var board = _w.View<IQuestView>().Boards.Single(b => b.Id == "tardale:camp_board");
        var logs = board.Requests[0].Quest;                       // slot 0 posts its first request at world time 0
        Ok(new BoardAcceptCommand(board.Hash, logs.Hash) { Player = 1 });
        Ok(new GrantItemCommand(me, H("base:log"), 3, ItemSource.Admin, 0));
        Ok(new BoardTurnInCommand(board.Hash, logs.Hash) { Player = 1 });
        Assert.True(Bag(me, 0).IsEmpty);
        Assert.Equal(NoticeBoardRules.WithRested(logs.Coins, board.RestedMaxPct), Coins(me));
    }

    /// <summary>The refusals the quest jobs rest on: a quest asked of an npc who doesn't give it, one taken
    /// twice or handed in unready, and a board request taken out of the board's reach.</summary>
    [Fact]
    public void QuestOfAStrangerTakenTwiceOrUnreadyAndABoardOutOfReachAreRefused()
    {
        Join(1);
        var trader = Npc("base:trader");
        var board = _w.View<IQuestView>().Boards.Single(b => b.Id == "tardale:camp_board");
        Ok(new QuestAcceptCommand(trader, H("base:bread_run")) { Player = 1 });
        Assert.Equal("quest.not-giver quest.taken quest.not-ready board.out-of-range", string.Join(' ', Do(
            new QuestAcceptCommand(trader, FirstSteps) { Player = 1 },
            new QuestAcceptCommand(trader, H("base:bread_run")) { Player = 1 },
            new QuestTurnInCommand(trader, H("base:bread_run")) { Player = 1 },
            new BoardAcceptCommand(board.Hash, board.Requests[0].Quest.Hash) { Player = 1 })));
    }

    [Fact]
    public void CharcoalCampIsKindledAndItsKilnsLit()
    {
        var me = Join(1, 1_054_000, 995_000);                     // at the camp's fire, between its kilns
        var camp = H("tardale:charcoal_camp");
        Ok(new ActivateVillagesCommand(H("pilot")), new QuestGrantCommand(me, H("tardale:quiet_kilns")));
        Ok(new KindleCommand(camp) { Player = 1 });
        Ok(new CarryBrandCommand(camp, 0) { Player = 1 }, new CarryBrandCommand(camp, 1) { Player = 1 });
        Steps(2);
        var villages = _w.View<IVillageView>();
        Assert.Equal(VillageState.Lit, villages.State(villages.IndexOf(camp)));
        var quests = _w.View<IQuestView>();
        Assert.True(quests.ReadyToTurnIn(me, quests.IndexOf(H("tardale:quiet_kilns")), _w.View<IInventoryView>()));
    }

    [Fact]
    public void CowIsPettedInTheMeadow()
    {
        var herds = _w.View<IHerdView>();
        // Wait for the first cow to stand still for a second.
        bool Still(long t) => herds.Pose(0, t) is { Moving: false, Clip: not "turn" } p && p.Pos == herds.Pose(0, t + 50).Pos;
        while (!Still(_w.Tick)) _w.Step();
        var cow = herds.Pose(0, _w.Tick).Pos;
        var me = Join(1, cow.X + 1200, cow.Z);
        Ok(new PetCowCommand(0) { Player = 1 });
        Assert.Equal(me, herds.Pet(0).By);
    }

    [Fact]
    public void PartyIsSyncedToTheRegionsTop()
    {
        var high = Join(1);
        var low = Join(2, X + 1000, Y);
        Ok(new AdminLevelCommand(15) { Player = 1 });
        Ok(new SetPartyCommand(high, 1), new SetPartyCommand(low, 1));
        Steps(2);
        var sync = _w.View<ILevelSyncView>();
        Assert.Equal((10, 0), (sync.PartySyncOf((int)high.Index, high.Generation), sync.PartySyncOf((int)low.Index, low.Generation)));
    }
}
