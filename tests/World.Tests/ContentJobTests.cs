/*
 * Runs the shipped content jobs end to end through world commands and views. Each test joins
 * players, grants tools, items or coins, sends the job's commands, steps the simulation, and then
 * checks bags, coins, skill xp, discoveries, runes or talents. Until steps the shared world `_w`
 * inherited from `PilotWorld` until the clock reaches a target time, so swings and presses can
 * land at fixed offsets after a start or bite. The full-bag test builds its own world from a
 * copied content tree, and the rune test uses the world that `Hooked` returns.
 */
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Tests;

/// <summary>One test per job of the shipped gathering, fishing, market, discovery, rune and
/// talent content, on the pilot zone's nodes and spot (data/zones/pilot.json) and its npcs.</summary>
public class ContentJobTests : PilotWorld
{
    /// <summary>Steps until the next step is judged at <paramref name="ms"/> on the shared clock.</summary>
    void Until(long ms) { while (Rewind.StateMs(_w.Tick) < ms) _w.Step(); }

    [Fact]
    public void TreeIsChoppedWithTheHatchet()
    {
        var me = Join(1, X + 4000, Y + 1500);                      // beside the birch at (4, -3) m
        Ok(new SpawnNodesCommand());
        var start = new GatherStartCommand(0) { Player = 1 };
        // The start is rejected while the player has no tool; the same command object is sent
        // again after the hatchet arrives.
        Assert.Equal("skills.no-tool", Do(start).Single());
        Ok(new GrantItemIdBlockCommand(1, 100), new GrantItemCommand(me, H("tardale:hatchet"), 1, ItemSource.Admin, 0));
        // The clock is read before the start is accepted, so the swings at 900 and 2100 ms count
        // from the step that begins gathering.
        long at = Rewind.StateMs(_w.Tick);
        Ok(start);
        // Two dead-centre swings fill the bar.
        Until(at + 900); Ok(new GatherSwingCommand { Player = 1, ViewMs = -1 });
        Until(at + 2100); Ok(new GatherSwingCommand { Player = 1, ViewMs = -1 });
        Assert.Equal(H("base:log"), Bag(me, 1).Def);
        var skills = _w.View<ISkillsView>();
        // The skill's index is its position in the view's `Skills` list, and `Xp` takes that
        // position.
        int woodcutting = skills.Skills.Select(s => s.Id).ToList().IndexOf("base:woodcutting");
        Assert.True(skills.Xp(me, woodcutting) > 0);
    }

    [Fact]
    public void PerchIsCaughtAtThePond()
    {
        var me = Join(1, X - 4500, Y - 3000);                      // on the shore of the spot at (-6, 3) m
        Ok(new SpawnNodesCommand());
        Ok(new GrantItemIdBlockCommand(1, 100), new GrantItemCommand(me, H("tardale:fishing_rod"), 1, ItemSource.Admin, 0));
        // Stepping directly, rather than through the helper, exposes the command results and
        // events, which carry the cast setup.
        var cast = _w.Step([new FishCastCommand(3) { Player = 1 }]);
        Assert.Null(cast.Commands.Single().RejectCode);
        var setup = cast.Events.OfType<FishCastEvent>().Single().Setup;
        // The bite time comes from the cast setup. The first press at that time hooks the fish,
        // and the two reel presses follow at 900 and 2100 ms after it.
        long hook = FishLine.BiteMs(setup, 0, setup.CastMs);
        Until(hook); Ok(new FishPressCommand { Player = 1, ViewMs = -1 });
        // A steady perch: two dead-centre reel presses land it.
        Until(hook + 900); Ok(new FishPressCommand { Player = 1, ViewMs = -1 });
        Until(hook + 2100);
        // The last press is stepped directly so its events can be searched for the catch.
        var r = _w.Step([new FishPressCommand { Player = 1, ViewMs = -1 }]);
        Assert.Contains(r.Events, e => e is FishCaughtEvent);
        Assert.Equal(H("tardale:pond_perch"), Bag(me, 1).Def);
    }

    /// <summary>A perch hooked with a find in a pond that holds treasure lands into a bag whose only room is
    /// on the perch stack: the find that will not fit is lost, and the line closes.</summary>
    [Fact]
    public void PerchWithAFindIsLandedIntoAFullBag()
    {
        // The whole shipped content tree is copied to a temp folder, so an extra def can be added
        // without touching the shipped files.
        var packs = Directory.CreateTempSubdirectory().FullName;
        var shipped = HgContent.DefaultRoot();
        foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(packs, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(file, to);
        }
        // With a chance of 1000 per mille in pond waters, every catch here comes with a find, and
        // the only entry is a log.
        File.WriteAllText(Path.Combine(packs, "tardale", "defs", "skills", "fish_treasure.json"), """
            { "type": "fish_treasure", "defs": [{ "id": "tardale:pond_finds", "waters": ["pond"], "chance_per_mille": 1000,
              "entries": [{ "item": "base:log", "weight": 1 }] }] }
            """);
        var w = HgWorld.Create(7, zone: Pilot.Zone, defs: HgContent.Load(packs));
        Ok(w, new JoinCommand(X - 4500, Y - 3000) { Player = 1 });
        w.View<IBodyView>().TryGetPlayer(1, out var me);
        Ok(w, new SpawnNodesCommand());
        // One perch and then 23 rods fill the bag, so a newly caught perch can only stack onto the
        // granted one.
        Ok(w, [new GrantItemIdBlockCommand(1, 100), new GrantItemCommand(me, H("tardale:pond_perch"), 1, ItemSource.Admin, 0),
            .. Enumerable.Range(0, 23).Select(_ => new GrantItemCommand(me, H("tardale:fishing_rod"), 1, ItemSource.Admin, 0))]);
        var cast = w.Step([new FishCastCommand(3) { Player = 1 }]);
        var setup = cast.Events.OfType<FishCastEvent>().Single().Setup;
        long hook = FishLine.BiteMs(setup, 0, setup.CastMs);
        // Each of the three presses must be accepted: the hook at the bite, then the reels at +900
        // and +2100 ms. Only the last one lands the fish.
        foreach (var at in new[] { hook, hook + 900, hook + 2100 })
        {
            while (Rewind.StateMs(w.Tick) < at) w.Step();
            var r = w.Step([new FishPressCommand { Player = 1, ViewMs = -1 }]);
            Assert.Null(r.Commands.Single().RejectCode);
            if (at == hook + 2100) Assert.Contains(r.Events, e => e is FishCaughtEvent);
        }
        // A perch stack above 1 in slot 0 shows the catch was landed even though the log find had
        // no room.
        Assert.True(w.View<IInventoryView>().At(me, 0).Count > 1);
    }

    [Fact]
    public void MarketListingIsBoughtAndCollected()
    {
        var seller = Join(1, X, Y - 2000);
        var buyer = Join(2, X + 1000, Y - 2000);
        var broker = Npc("base:broker");
        Ok(new GrantItemCommand(seller, H("base:log"), 2, ItemSource.Admin, 0),
            new CoinsAddCommand(seller, 1, CoinReason.Admin), new CoinsAddCommand(buyer, 11, CoinReason.Admin));
        Ok(new MarketOpenCommand(broker) { Player = 1 }, new MarketOpenCommand(broker) { Player = 2 });
        Ok(new MarketPlaceCommand(broker, 1, MarketSide.Sell, H("base:log"), 5, 2) { Player = 1 });
        // One open order is counted for the sell listing before the buy is placed.
        Assert.Equal(1, _w.View<IMarketView>().OrderCount(H("base:market")));
        Ok(new MarketPlaceCommand(broker, 2, MarketSide.Buy, H("base:log"), 5, 2) { Player = 2 });
        Ok(new MarketCollectCommand(broker, 2, 0) { Player = 2 }, new MarketCollectCommand(broker, 1, 255) { Player = 1 });
        Assert.Equal((H("base:log"), (ushort)2), (Bag(buyer, 0).Def, Bag(buyer, 0).Count));
        Assert.True(Bag(seller, 0).IsEmpty);
        // The starting 1 and 11 coins end as 10 for the seller and 0 for the buyer, while the two
        // logs move to the buyer's slot 0.
        Assert.Equal((10L, 0L), (Coins(seller), Coins(buyer)));
    }

    [Fact]
    public void PlacesAreFoundByWalkingAndSecretsBySearching()
    {
        var me = Join(1, X, Y - 5000);                             // at the hearth
        var seeker = Join(2, X + 7000, Y + 7000);                  // a metre and a half from the cache
        Ok(new SetDiscoveryZoneCommand(H("base:pilot")));
        // Twenty-five steps give walking discovery time to run for both players.
        Steps(25);
        var found = _w.View<IDiscoveryView>();
        Assert.Equal(12, found.Places.Count);
        Assert.True(found.Has(me, 0));
        // Standing near the cache does not find it, because secrets need an explicit search.
        Assert.False(found.Has(seeker, 2));
        Ok(new FindSecretCommand(H("base:pilot_cache")) { Player = 2 });
        // The view was fetched before the search, yet it reports the new find, so it reflects the
        // current state.
        Assert.True(found.Has(seeker, 2));
        Assert.Equal(10, Coins(seeker));
    }

    [Fact]
    public void StarterRuneIsSocketedAndItsMendHeals()
    {
        // Focus and a wound come from the test hooks.
        var w = Hooked(X, Y, out var me);
        OkEach(w, new GrantItemIdBlockCommand(1, 100), new GrantItemCommand(me, H("base:sword"), 1, ItemSource.Admin, 0),
            new EquipCommand(0, (byte)ItemSlot.MainHand) { Player = 1 }, new StarterRuneCommand(me),
            new TestFocusCommand(100) { Player = 1 }, new TestHealthCommand(50) { Player = 1 },
            new RuneCastCommand(0) { Player = 1, ViewMs = -1 });
        // After the starter rune command, rune slot 0 of the sword in the main hand holds the mend
        // rune.
        Assert.Equal(H(RuneDef.EmberMend), w.View<ILoadoutView>().WornAt(me, ItemSlot.MainHand).Rune(0));
        // 150 steps give the mend cast time to finish healing.
        for (int i = 0; i < 150; i++) w.Step();
        Assert.Equal(80, w.View<IHealthView>().Hp[(int)me.Index]);   // half health and 30% of it mended
    }

    [Fact]
    public void LevelTwoBuysAnAttributeAndATalent()
    {
        var me = Join(1);
        var spend = new AttributeSpendCommand(CoreAttribute.Lore) { Player = 1 };
        var rank = new TalentRankCommand(H("base:ember_fireball")) { Player = 1 };
        // At level 1 the attribute spend is rejected for lack of points.
        Assert.Equal("talent.no-points", Do(spend).Single());
        Ok(new AdminLevelCommand(2) { Player = 1 });
        Steps(2);
        Ok(spend, rank);
        // After the first rank succeeds, a second rank is rejected, so level two gives this player
        // one talent point.
        Assert.Equal("talent.no-points", Do(rank).Single());
        var talents = _w.View<ITalentView>();
        Assert.Equal(1, talents.Rank(me, 0, H("base:ember_fireball")));
        Assert.Equal(1, talents.Spread(me, 0)[CoreAttribute.Lore]);
    }
}
