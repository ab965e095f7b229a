using System.Text;
using Calrivan.Client.Ui.Admin;
using Calrivan.Client.Ui.Chat;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Client.Ui.Quests;
using Calrivan.Client.Ui.Quests.Model;
using Calrivan.Client.Ui.Trade.Model;
using Calrivan.Client.Ui.Vendor.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Client.Tests.Windows;

/// <summary>Each window's model over a GameClient: what the window shows and what it sends.</summary>
public sealed class WindowTests
{
    static readonly uint Log = ContentId.Hash("base:log");

    [Fact]
    public void The_inventory_moves_a_stack_and_splits_only_onto_an_empty_tile()
    {
        var sim = new Sim();
        sim.Bag("base:log", 6, 0, 1);
        var source = new NetInventorySource(() => sim.Client);
        var model = new InventoryViewModel(source);
        source.Poll();
        Assert.Equal(6, model.At(InventoryViewModel.Bag(0))!.Count);

        Assert.True(model.Move(InventoryViewModel.Bag(0), InventoryViewModel.Bag(5), 0).Ok);
        var move = sim.Last<ItemIntentPacket>();
        Assert.Equal((ItemOp.Move, 0, 5), (move.Op, (int)move.From, (int)move.To));

        Assert.True(model.Move(InventoryViewModel.Bag(0), InventoryViewModel.Bag(5), 2).Ok);
        var split = sim.Last<ItemIntentPacket>();
        Assert.Equal((ItemOp.Split, 5, 2), (split.Op, (int)split.To, (int)split.Count));
        Assert.Equal("ui.reject.split_target", model.Move(InventoryViewModel.Bag(0), InventoryViewModel.Bag(1), 2).RejectKey);
    }

    [Fact]
    public void The_vendor_buys_a_stock_line_once_the_purse_covers_it()
    {
        var poor = new Sim();
        var rich = new Sim(coins: 100);
        foreach (var sim in new[] { poor, rich })
            sim.Feed(new VendorOpenPacket { Npc = 40, Vendor = ContentId.Hash("base:trader"), Left = [VendorOpenPacket.Unlimited, 2], Buyback = [] });
        var broke = new VendorModel(new NetVendorSource(() => poor.Client, () => 0), VendorCatalog.Shipped);
        var model = new VendorModel(new NetVendorSource(() => rich.Client, () => 0), VendorCatalog.Shipped);
        broke.Source.Poll();
        model.Source.Poll();

        var logs = model.Line(1)!;
        Assert.Equal((Log, 3L, 2), (logs.Def, logs.Price, logs.Left));
        Assert.Equal(VendorModel.Poor, broke.BuyBlock(broke.Line(1)!, 1));
        Assert.Equal(VendorModel.SoldOut, model.BuyBlock(logs with { Left = 0 }, 1));
        Assert.Equal("", model.BuyBlock(logs, 2));

        Assert.True(model.Source.Buy(logs.Index, 2));
        var buy = rich.Last<VendorIntentPacket>();
        Assert.Equal((VendorOp.Buy, 40u, Log, 2), (buy.Op, buy.Npc, buy.Def, (int)buy.Count));
    }

    [Fact]
    public void The_trade_offers_a_bag_stack_and_confirms_the_revision_it_saw()
    {
        var sim = new Sim();
        sim.Bag("base:log", 4, 3);
        var source = new NetTradeSource(() => sim.Client);
        var model = new TradeModel(source);
        sim.Feed(new TradeStatePacket { Stage = TradeStageWire.Open, Partner = 9, Revision = 1, Mine = [], Theirs = [] });
        source.Poll();
        Assert.True(model.IsOpen);
        Assert.Equal(TradeModel.Empty, model.ConfirmBlock());

        var line = source.Bag[0];
        Assert.Equal("", model.AddBlock(line));
        Assert.True(source.Offer(0, model.Toggled(line)));
        var offer = sim.Last<TradeIntentPacket>();
        Assert.Equal((TradeOp.Offer, 3, Log, 4), (offer.Op, (int)offer.Lines[0].Slot, offer.Lines[0].Def, (int)offer.Lines[0].Count));

        sim.Feed(new TradeStatePacket { Stage = TradeStageWire.Open, Partner = 9, Revision = 2,
            Mine = [new ItemSlotEntry { Slot = 3, Def = Log, Count = 4 }], Theirs = [] });
        source.Poll();
        Assert.True(model.Offered(3));
        Assert.Equal("", model.ConfirmBlock());
        Assert.True(source.Confirm());
        Assert.Equal((TradeOp.Confirm, 2), (sim.Last<TradeIntentPacket>().Op, (int)sim.Last<TradeIntentPacket>().Revision));
    }

    [Fact]
    public void The_chat_box_reads_its_commands_before_speech()
    {
        var sim = new Sim();
        var source = new NetChatSource(() => sim.Client);
        var model = new ChatViewModel(source, new Keys());

        Assert.NotEqual(0, model.Submit("/w Ann hi there"));
        var whisper = sim.Last<ChatSendPacket>();
        Assert.Equal((ChatOp.Whisper, "Ann", "hi there"), (whisper.Op, whisper.Name, whisper.Text));
        Assert.Equal((ChatChannel.Whisper, "Ann"), (model.Channel, model.WhisperTarget));

        Assert.Equal(0, model.Submit("/p"));
        Assert.Equal(ChatChannel.Party, model.Channel);
        model.Submit("all set");
        Assert.Equal((ChatOp.Party, "all set"), (sim.Last<ChatSendPacket>().Op, sim.Last<ChatSendPacket>().Text));

        // An invite names a player, never says the line; an empty line is refused here.
        int sent = sim.Reliable.Count;
        Assert.Equal(0, model.Submit("/invite Nobody"));
        Assert.Equal(0, model.Submit(""));
        Assert.Equal(sent, sim.Reliable.Count);
        source.Poll();
        Assert.True(model.HasLine((int)ChatKind.Game, "", "chat.invite-unknown"));
    }

    [Fact]
    public void The_admin_bench_sends_its_commands_as_chat_lines()
    {
        var sim = new Sim();
        // As AdminPart builds it: the typed command goes out as said.
        var model = new AdminModel(text => sim.Client.SendChat(ChatOp.Say, text));

        Assert.True(model.Give("base:log", 12));
        Assert.Equal((ChatOp.Say, "/give base:log 12"), (sim.Last<ChatSendPacket>().Op, sim.Last<ChatSendPacket>().Text));
        Assert.True(model.Teleport("  Ann "));
        Assert.Equal("/tp Ann", sim.Last<ChatSendPacket>().Text);
        Assert.True(model.TeleportTo(-40, 12));
        Assert.Equal("/tp -40 12", sim.Last<ChatSendPacket>().Text);
        Assert.Equal(["/give base:log 12", "/tp Ann", "/tp -40 12"], model.Sent);
    }

    [Fact]
    public void The_quest_log_shows_an_accepted_quest_at_its_step()
    {
        var sim = new Sim();
        sim.Bag("base:bread", 1, 0);
        var quest = ContentId.Hash("base:bread_run");
        sim.Feed(new QuestUpdatePacket { Kind = QuestUpdateKind.Quest,
            Quest = new QuestRowEntry { Quest = quest, Status = QuestRowEntry.StatusActive, Counters = [0] } });
        var book = new QuestBook(QuestContent.Quests);
        var text = new QuestText { T = k => k, Bag = h => sim.Client.OwnBag.Where(e => e.Def == h).Sum(e => (int)e.Count) };

        var entry = Assert.Single(book.Entries(sim.Client.Quests, text));
        Assert.Equal(("base:bread_run", "quest.bread_run", false, 0), (entry.Id, entry.Title, entry.Done, entry.Step));
        Assert.Equal("quest.bread_run.bring", entry.Now);
        Assert.True(Assert.Single(entry.Ways).Met);
    }

    [Fact]
    public void The_craft_source_starts_a_recipe_at_the_station_in_reach()
    {
        var sim = new Sim();
        sim.Bag("base:log", 4, 0, 2);
        var bench = ContentId.Hash("base:workbench");
        var zone = ZoneData.Empty.WithStations([new ZoneStation(bench, Sim.X + 2000, Sim.Y)]);
        var source = new NetCraftSource(() => sim.Client, () => 1000, () => zone);
        var plank = CraftCatalog.Shipped.Recipe(ContentId.Hash("base:plank"))!;

        Assert.Equal((bench, 8), (source.StationNear, source.Held(Log)));
        Assert.Equal(plank.StationHash, source.StationNear);
        Assert.True(source.Start(plank.Hash, 3));
        var start = sim.Last<CraftIntentPacket>();
        Assert.Equal((CraftOp.Start, plank.Hash, 3), (start.Op, start.Recipe, (int)start.Count));
    }

    [Fact]
    public void The_map_finds_a_cave_mouth_where_its_door_opens()
    {
        const string zone = """
            {"version":2,"origin_mm":[1024000,1024000],"spawn_m":[0,0],"hearth_m":[0,5],"respawn_radius_m":3,
             "colliders":[],"bounds_m":{"min":[-100,-100],"max":[100,100]},"caves":["den.json"]}
            """;
        const string cave = """
            {"version":1,"kind":"shared-cave","id":"base:den","origin_mm":[4000000,4000000],"colliders":[],
             "bounds_m":{"min":[-10,-10],"max":[10,10]},
             "doors":[{"id":"base:den_mouth","kind":"shared-cave","outer_m":[20,-8],"inner_m":[0,0],"outer_facing":"n","inner_facing":"s"}]}
            """;
        var file = ZoneFile.Parse(Encoding.UTF8.GetBytes(zone), _ => Encoding.UTF8.GetBytes(cave));
        var features = MapFeatures.FromOpenWorld(zone, "{}", file);
        var space = new MapSpace(features.OriginXMm, features.OriginYMm, Godot.Vector2.Zero, CellMetres: 4f);

        var mouth = RegionZone.From(features, space).MouthOf("den");
        Assert.Equal<Godot.Vector2?>(space.CellOf(1_044_000, 1_032_000), mouth);
        Assert.Null(RegionZone.From(features, space).MouthOf("elsewhere"));
    }
}
