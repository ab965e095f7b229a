using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace ClientCore.Tests;

/// <summary>Each feature the client holds state for: fed the server's packet, then the intent it sends.</summary>
public class FeatureTests
{
    [Fact]
    public void InventoryHoldsTheBagAndAnItemIntentsRejectLandsOnItsLane()
    {
        var s = Sim.InWorld();
        s.Feed(new ItemsPacket { Container = ItemContainer.Inventory, Full = true, Slots = [new() { Slot = 3, Def = 42, Count = 2, ItemId = 9 }] });
        Assert.True(s.Client.HasBag);
        Assert.Equal(42u, s.Client.OwnBag[3].Def);
        ushort seq = s.Client.SendItemIntent(ItemOp.Move, 3, 4);
        Assert.Equal(PacketType.ItemIntent, s.LastIntentOf(seq));
        s.Feed(new IntentRejectPacket { Intent = PacketType.ItemIntent, Seq = seq, Code = "item.locked" });
        Assert.Equal((seq, "item.locked"), s.Client.LastItemReject);
        Assert.Equal(0, s.Client.LootRejects);
    }

    [Fact]
    public void LootPilesAreKeptUntilGoneAndPickedUpByIntent()
    {
        var s = Sim.InWorld();
        s.Feed(new LootGrantedPacket { Item = new() { Def = 5, Count = 1 }, Pile = 11, X = Sim.X + 500, Y = Sim.Y });
        Assert.Equal(11u, GameClient.PileNear(s.Client.Piles, Sim.X, Sim.Y)?.Pile);
        Assert.True(s.Client.TryTakeLoot(out var loot) && loot.Pile == 11);
        Assert.Equal(PacketType.LootIntent, s.LastIntentOf(s.Client.PickUpPile(11)));
        s.Feed(new LootGrantedPacket { Pile = 11, IsPileGone = true });
        Assert.Empty(s.Client.Piles);
    }

    [Fact]
    public void VendorOpensAndCloses()
    {
        var s = Sim.InWorld();
        s.Feed(new VendorOpenPacket { Npc = 3, Vendor = 8, Left = [], Buyback = [] });
        Assert.Equal(8u, s.Client.Vendor?.Vendor);
        Assert.Equal(PacketType.VendorIntent, s.LastIntentOf(s.Client.SendVendorIntent(VendorOp.Buy, 3, def: 42, count: 1)));
        s.Feed(new VendorOpenPacket { Npc = 3, Left = [], Buyback = [] });
        Assert.Null(s.Client.Vendor);
    }

    [Fact]
    public void TradeStateIsHeldAndAnEndedTradeDropped()
    {
        var s = Sim.InWorld();
        s.Feed(new TradeStatePacket { Stage = TradeStageWire.Asking, Partner = 8, Mine = [], Theirs = [] });
        Assert.Equal(8u, s.Client.Trade?.Partner);
        Assert.Equal(PacketType.TradeIntent, s.LastIntentOf(s.Client.SendTradeIntent(TradeOp.Answer, 8, accept: true)));
        s.Feed(new TradeStatePacket { Stage = TradeStageWire.Ended, End = TradeEndWire.Closed, Mine = [], Theirs = [] });
        Assert.Null(s.Client.Trade);
        Assert.Equal(TradeEndWire.Closed, s.Client.LastTradeEnd);
    }

    [Fact]
    public void BankContentsAreHeldUntilClosed()
    {
        var s = Sim.InWorld();
        s.Feed(new BankContentsPacket { Npc = 3, Capacity = 40, Slots = [new() { Slot = 1, Def = 42, Count = 1 }] });
        Assert.Equal(42u, s.Client.Bank?.Slots[0].Def);
        Assert.Equal(PacketType.BankIntent, s.LastIntentOf(s.Client.SendBankIntent(BankOp.Deposit, 3, slot: 2)));
        s.Feed(new BankContentsPacket { Npc = 3, Slots = [] });
        Assert.Null(s.Client.Bank);
    }

    [Fact]
    public void CraftMeterTakesOneSwingACycleAndCraftIntentsGoOut()
    {
        var s = Sim.InWorld();
        s.Feed(new WorkMeterPacket { Work = WorkKind.Craft, StartMs = 0 });
        Assert.NotNull(s.Client.RequestSwing(1100));
        Assert.Null(s.Client.RequestSwing(1100));
        s.Run(1100, 1200);
        Assert.Contains(s.Inputs(), e => e.ActionId == InputActionId.WorkSwing);
        Assert.Equal(PacketType.CraftIntent, s.LastIntentOf(s.Client.SendCraftIntent(CraftOp.Craft, recipe: 6, nowMs: 1200)));
    }

    [Fact]
    public void PartyInviteIsHeldApartFromTheParty()
    {
        var s = Sim.InWorld();
        PartyMember ada = new() { CharacterId = 99, Entity = 8, Name = "Ada" };
        s.Feed(new PartyStatePacket { PartyId = 4, Invite = true, Members = [ada] });
        Assert.Equal(4u, s.Client.Invite?.PartyId);
        Assert.Equal(0u, s.Client.PartyId);
        Assert.Equal(PacketType.PartyIntent, s.LastIntentOf(s.Client.SendPartyIntent(PartyOp.Accept, 4)));
        s.Feed(new PartyStatePacket { PartyId = 4, Members = [ada] });
        Assert.Equal(4u, s.Client.PartyId);
        Assert.Null(s.Client.Invite);
    }

    [Fact]
    public void ChatLinesComeInUnlessMutedAndSayGoesOut()
    {
        var s = Sim.InWorld();
        ChatMessagePacket line = new() { MessageId = 1, Kind = ChatKind.Say, Entity = 8, CharacterId = 99, Name = "Ada", Text = "hello" };
        s.Feed(line);
        Assert.Equal("hello", s.Client.ChatLines[^1].Text);
        s.Client.Mute(99);
        s.Feed(line with { MessageId = 2, Text = "again" });
        Assert.Single(s.Client.ChatLines);
        Assert.Equal(2, s.Client.ChatReceived);
        Assert.Equal(PacketType.ChatSend, s.LastIntentOf(s.Client.Say("hi")));
    }

    [Fact]
    public void QuestsFollowSnapshotAndUpdateAndAnAbandonRidesTheInput()
    {
        var s = Sim.InWorld();
        s.Feed(new QuestSnapshotPacket { Quests = [new() { Quest = 77, Status = QuestRowEntry.StatusActive, Counters = [] }], Villages = [] });
        Assert.Equal(QuestRowEntry.StatusActive, s.Client.Quests[77].Status);
        s.Feed(new QuestUpdatePacket { Kind = QuestUpdateKind.Quest, Quest = new() { Quest = 77, Status = QuestRowEntry.StatusDone, Step = 2, Counters = [] } });
        Assert.Equal(2, s.Client.Quests[77].Step);
        Assert.True(s.Client.RequestQuestAbandon(0, 1100));
        s.Run(1100, 1200);
        Assert.Contains(s.Inputs(), e => e.ActionId == InputActionId.QuestAbandon);
    }

    [Fact]
    public void FishingCastOpensTheLineAndAPressRidesTheInput()
    {
        var s = Sim.InWorld();
        Assert.Null(s.Client.RequestFishPress(1100));
        s.Feed(new FishCastPacket { Spot = 1, Fish = 2, Seed = 3, CastMs = 0, Behaviours = FishBehaviour.Steady, Need = 3, EaseMs = 10, TensionMax = 3 });
        Assert.NotNull(s.Client.FishCast);
        Assert.NotNull(s.Client.RequestFishPress(1100));
        s.Run(1100, 1200);
        Assert.Contains(s.Inputs(), e => e.ActionId == InputActionId.WorkSwing);
        // The server's hook starts the reel; its stop closes the line.
        s.Feed(new FishResultPacket { Outcome = FishOutcome.Hook, JudgedMs = 1100, Fish = 2 });
        Assert.Equal(FishPhase.Reel, s.Client.FishAt(1200).Phase);
        s.Feed(new FishResultPacket { Outcome = FishOutcome.Stop, Stop = FishStop.Moved });
        Assert.Null(s.Client.FishCast);
        Assert.Equal(FishPhase.None, s.Client.FishAt(1300).Phase);
    }

    [Fact]
    public void TalentsAndRunesAreMirroredAndTheirIntentsGoOut()
    {
        var s = Sim.InWorld();
        var learned = TalentSlotState.Empty with { Ranks = [new(5, 2)] };
        s.Feed(new TalentStatePacket { Active = 1, Slots = [TalentSlotState.Empty, learned] });
        Assert.Equal(2, s.Client.ActiveTalents.Rank(5));
        Assert.Equal(PacketType.TalentIntent, s.LastIntentOf(s.Client.SendTalentIntent(TalentOp.Rank, value: 5)));
        s.Feed(new RuneCastPacket { Kind = RuneCastPacket.KindCast, Caster = 8, CasterGen = 1, Rune = 12 });
        Assert.Equal(12u, s.Client.RuneEvents[^1].Rune);
        Assert.Equal(PacketType.RuneIntent, s.LastIntentOf(s.Client.SendRuneIntent(RuneOp.Socket, ItemSlot.MainHand, 0, 4)));
    }

    [Fact]
    public void DescentRunStateMakesTheWispAndTheShopIntentGoesOut()
    {
        var s = Sim.InWorld();
        s.Feed(new RunStatePacket { Act = 1, Depth = 1, LastDepth = 3, Life = RunLife.Dead });
        Assert.True(s.Client.OwnWisp);
        Assert.Equal(PacketType.RunShop, s.LastIntentOf(s.Client.BuyModifier(1)));
    }
}
