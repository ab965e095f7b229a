using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// Places found by walking over them. The table is the whole memory: which bit each
/// player has found, nothing else — the rest is presentation's business. Play feeds
/// it with the same commands a client would send, so the recorded history replays it
/// without the world hearing about it again (docs/07, the rule the fishing catch and
/// the checkpoints follow too).
/// </summary>
internal sealed class DiscoveryModule : IModule
{
    public const string Id = "discovery";

    private readonly DiscoveryTable _t = new();

    public ModuleManifest Manifest { get; } = new(Id, 1,
        ["bodies", "combat", "inventory", "quests", "tuning", "wallet"]);

    internal static void CheckDefs(DefDb defs)
    {
        HgContent.CheckType<PlaceDef>(defs, Id, "place", d => d.Hash);
        // Keyed by bit, so a clash can name the place that took the bit first as well as the one
        // now claiming it.
        var bits = new SortedDictionary<int, string>();
        foreach (var place in defs.All<PlaceDef>(Id))
        {
            if (!bits.TryAdd(place.Bit, place.Id))
                throw new SimFormatException($"content: places '{bits[place.Bit]}' and '{place.Id}' share bit {place.Bit}");

            PlaceReward r = place.Reward;
            // Items and quests only go through validated paths in play: this is where
            // a bad name in content turns into a load error instead of a mid-game one.
            if (r.Item != null)
            {
                if (!defs.TryGet<ItemDef>("loadout", r.Item, out var item))
                    throw new SimFormatException($"content: place '{place.Id}' holds unknown item '{r.Item}'");
                // A place hands out its whole count as one grant, so a count above the item's
                // stack max is refused at load time.
                if (r.Count > item.StackMax)
                    throw new SimFormatException($"content: place '{place.Id}': {r.Item} count over its stack max {item.StackMax}");
            }
            if (r.Quest != null && !defs.TryGet<QuestDef>("quests", r.Quest, out _))
                throw new SimFormatException($"content: place '{place.Id}' starts unknown quest '{r.Quest}'");
        }
    }

    public void Build(IModuleBuilder b)
    {
        b.DefType<PlaceDef>("place", PlaceDef.Parse);
        _t.SetDefs(b.Defs);
        b.Table<DiscoveryTable>(_t);
        b.View<IDiscoveryView, DiscoveryTable>(_t);
        b.View<IDiscoverySection, DiscoveryTable>(_t);

        // The world names the level to check against; until its config has been read
        // there is no table to hold at all.
        b.Command<SetDiscoveryZoneCommand>("hg.discovery.zone",
            ValidateZone, ExecuteZone,
            (w, c) => w.WriteUInt32(c.Zone),
            (ref SimReader r) => new SetDiscoveryZoneCommand(r.ReadUInt32()));

        b.Command<FindSecretCommand>("hg.discovery.find",
            ValidateFind, ExecuteFind,
            (w, c) => w.WriteUInt32(c.Place),
            (ref SimReader r) => new FindSecretCommand(r.ReadUInt32()));

        b.System("update", Phase.Update, Update).Writes<DiscoveryTable>()
            .After("combat/import-character");
        b.System("scan", Phase.World, Scan).Reads<IBodyView>().Writes<DiscoveryTable>()
            .After("bodies/aftermath");
        // Presentation is fed here, at the same stage the loot receipts are: the client
        // hears what the world decided, after it is settled.
        b.System("publish", Phase.Publish, Publish).Writes<DiscoveryTable>();

        b.SaveSection(1, Write, Read, []);
    }

    private void Write(SimWriter w) => _t.Write(w);

    private void Read(ref SimReader r, int version) => _t.Read(ref r, version);

    // --- commands ---

    private CommandResult ValidateZone(CommandReadContext ctx, SetDiscoveryZoneCommand c)
        // The table is empty until the level is named, so day one names it; after
        // that a wrong name is a loader mistake, not somebody's request.
        => c.Zone == 0 || (_t.Zone != 0 && _t.Zone != c.Zone) ? CommandResult.Reject("discovery.zone") : CommandResult.Accept;

    private void ExecuteZone(CommandContext ctx, SetDiscoveryZoneCommand c) => _t.SetZone(c.Zone);

    private CommandResult ValidateFind(CommandReadContext ctx, FindSecretCommand c)
    {
        var bodies = ctx.View<IBodyView>();
        if (!bodies.TryGetPlayer(c.Player, out EntityId me))
            return CommandResult.Reject("body.not-joined");

        int place = _t.LiveIndexOf(c.Place);
        // A live place that is not a secret gets the same refusal as an unknown one, because Scan
        // finds those by walking.
        if (place < 0 || _t.Defs[place].Kind != PlaceKind.Secret)
            return CommandResult.Reject("discovery.not-secret");

        PlaceDef def = _t.Defs[place];
        // Refusing a repeat find keeps the rewards from being paid twice for one bit.
        if (_t.Has(me, def.Bit))
            return CommandResult.Reject("discovery.found");

        // The squares are taken in long because a 50,000 mm offset squares to 2.5e9, past
        // int.MaxValue. A distance exactly on the radius counts as in reach.
        int dx = bodies.X[(int)me.Index] - def.X, dy = bodies.Y[(int)me.Index] - def.Y;
        if ((long)dx * dx + (long)dy * dy > (long)def.RadiusMm * def.RadiusMm)
            return CommandResult.Reject("discovery.out-of-reach");

        // A night-only reward outside night gets the out-of-reach reason, so the two refusals look
        // alike to the client.
        if (def.Reward.Night && !ctx.View<ITuningView>().Tuning.NightAt(ctx.Tick))
            return CommandResult.Reject("discovery.out-of-reach");

        if (ctx.View<IHealthView>().IsDown((int)me.Index, ctx.Tick))
            return CommandResult.Reject("npc.busy");

        string? full = QuestOf(ctx.View<IQuestView>(), me, def.Reward);
        if (full != null)
            return CommandResult.Reject(full);

        // Each reward command is tried through ctx.Check, and the first refusal becomes the find's
        // own result, so a find is accepted only when every part of its reward would be.
        foreach (Command reward in Rewards(ctx.View<IQuestView>(), me, def))
        {
            CommandResult check = ctx.Check(reward);
            if (!check.Ok) return check;
        }
        return CommandResult.Accept;
    }

    private void ExecuteFind(CommandContext ctx, FindSecretCommand c)
    {
        // The result is not tested here, since ValidateFind refused the command unless the player
        // is joined and the place is a live secret.
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
        PlaceDef def = _t.Defs[_t.LiveIndexOf(c.Place)];

        // The bit is set before the rewards are issued. Rewards reads quest status again, the same
        // way ValidateFind did.
        _t.Set(me, def.Bit);
        _t.Journal.Add(new PlaceDiscoveredEvent(c.Player, me, def.Hash));

        foreach (Command r in Rewards(ctx.View<IQuestView>(), me, def)) ctx.Issue(r);

        // XP goes out as a message to the player's entity, not as a checked command, so it was not
        // part of the validation.
        if (def.Reward.PaysXp)
        {
            var xp = new XpEarnedMessage(XpSource.Find, def.Reward.Level, def.Reward.XpPerMille);
            ctx.Send(me, ref xp);
        }
    }

    // --- helpers ---

    /// <summary>Why the reward cannot be handed over, or null when it can. Checked
    /// *before* the table mutates, so a refusal leaves nothing half-done (docs/47).</summary>
    private static string? QuestOf(IQuestView quests, EntityId me, PlaceReward r)
    {
        if (r.Quest is null) return null;
        int quest = quests.IndexOf(r.QuestHash);
        if (quest < 0) return "quest.unknown";
        // Already on it, or already carried: nothing to refuse, nothing to grant again.
        if (quests.Status(me, quest, out _) != QuestStatus.None) return null;
        return quests.CanAccept(me, quest) ? null : "quest.full";
    }

    /// <summary>The reward as commands the command model gives out, never touched
    /// the other way round: the wallet and the loadout own their ledgers.</summary>
    private static IEnumerable<Command> Rewards(IQuestView quests, EntityId me, PlaceDef place)
    {
        PlaceReward r = place.Reward;
        if (r.Item != null)
            yield return new GrantItemCommand(me, r.ItemHash, (ushort)r.Count, ItemSource.Loot, place.Hash);
        if (r.Coins > 0)
            yield return new CoinsAddCommand(me, r.Coins, CoinReason.Loot, place.Hash);
        // An unknown quest hash, or a quest the player already has in any status, yields no quest
        // command. ValidateFind already refused the unknown case.
        if (r.Quest is not null && quests.IndexOf(r.QuestHash) is { } quest and >= 0
            && quests.Status(me, quest, out _) == QuestStatus.None)
            yield return new QuestFoundCommand(me, r.QuestHash);
    }

    // --- systems ---

    private static void Update(SystemContext ctx)
    {
        DiscoveryTable table = ctx.Write<DiscoveryTable>();
        var sections = ctx.Messages<CharacterSectionMessage>();
        for (int i = 0; i < sections.Count; i++)
        {
            var m = sections[i];
            // Only section 14 of an imported character belongs to this table, and messages for
            // entities no longer alive are dropped.
            if (m.Payload.Section != 14 || !ctx.Entities.IsAlive(m.Entity)) continue;
            table.Import(m.Entity, m.Payload.Version, m.Payload.Bytes);
        }
        // Rows of dead entities are pruned after the imports, so nothing imported this tick for
        // them survives.
        table.Rows.PruneDead(ctx.Entities);
    }

    /// <summary>Walking over a place that is not a secret finds it. Secrets are only
    /// found on request; this scan runs on a stride: the areas are metres across and
    /// people do not run.</summary>
    private static void Scan(SystemContext ctx)
    {
        DiscoveryTable table = ctx.Write<DiscoveryTable>();
        // This runs one tick in 25, and with no live places there is nothing to scan.
        if (table.Live.Length == 0 || ctx.Tick % 25 != 0) return;

        IBodyView bodies = ctx.Read<IBodyView>();

        for (int i = 0; i < bodies.SlotCount; i++)
        {
            if (bodies.Generation[i] == 0 || bodies.Kind[i] != BodyKind.Player) continue;

            foreach (int place in table.Live)
            {
                PlaceDef def = table.Defs[place];
                if (def.Kind == PlaceKind.Secret) continue;

                long dx = bodies.X[i] - def.X, dy = bodies.Y[i] - def.Y;
                if (dx * dx + dy * dy > (long)def.RadiusMm * def.RadiusMm) continue;

                // Rows are keyed by EntityId, so the slot's generation goes in along with its
                // index.
                EntityId me = new((uint)i, bodies.Generation[i]);
                // When Set returns false, the bit was already there, so no event and no XP follow.
                // Each place is reported once per player.
                if (!table.Set(me, def.Bit)) continue;

                table.Journal.Add(new PlaceDiscoveredEvent(bodies.PlayerAt(i), me, def.Hash));
                // The maxed-level party earns nothing and hears nothing, the way quest
                // turn-ins pay nothing at the cap (docs/37): the find still happened.
                if (def.Reward.PaysXp)
                {
                    var xp = new XpEarnedMessage(XpSource.Find, def.Reward.Level,
                        def.Reward.XpPerMille);
                    ctx.Send(me, ref xp);
                }
            }
        }
    }

    /// <summary>Publishes what was found. Presentation reads its own queues and this
    /// is the only hand it is given (docs/27 §3.3.1), the same rule the loot receipts
    /// and the wallet's receipts follow.</summary>
    private static void Publish(SystemContext ctx)
    {
        DiscoveryTable table = ctx.Write<DiscoveryTable>();
        // The journal is published and then cleared every tick. Finds from both the command and
        // Scan go out through here.
        for (int i = 0; i < table.Journal.Count; i++) ctx.Publish(table.Journal[i]);
        table.Journal.Clear();
    }
}
