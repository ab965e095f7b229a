/*
 * Runs the village's NPCs and the dialogue sessions players hold with them. Everything goes
 * through one shared NpcTable, which is registered as a table, as two views and as the save
 * section. The host spawns each zone's NPCs once. Players then open a session with Talk, advance
 * it with Choose and end it with Close, and each command is validated before it executes. Each
 * tick, Update imports character standing data and ends sessions whose talker is gone, down or out
 * of range. Barks queues ambient lines, and Publish drains the journal that all of these steps
 * fill.
 */
using System;
using System.Collections.Generic;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The village and its people. NPCs are spawned per zone, stand still, and
/// turn to face whoever is talking to them. A talker opens a dialogue
/// session, picks choices whose actions shift faction standing or compose
/// quest commands, and closes it again; walking off or being struck down
/// ends the session.
///
/// <para>Dialogue conditions read <see cref="IQuestView"/>,
/// <see cref="IVillageView"/> and <see cref="IInventoryView"/>.</para>
/// </summary>
internal sealed class NpcsModule : IModule
{
    public const string Id = "npcs";

    // -----------------------------------------------------------------------
    // Save format 1: the NPC table.
    // -----------------------------------------------------------------------
    public const int FormatTable = 1;

    /// <summary>
    /// Ranges are kept squared so they compare directly with BodyRange.DistSq without a square
    /// root; 3000 squared is 9,000,000.
    /// </summary>
    private const long TalkRangeSq = 3000L * 3000L;
    /// <summary>
    /// The leave range is twice the talk range, so a session opened at up to 3000 units stays open
    /// until the talker passes 6000.
    /// </summary>
    private const long LeaveRangeSq = 6000L * 6000L;
    private const long BarkRangeSq = 8000L * 8000L;
    /// <summary>
    /// Each NPC's bark check runs once every 25 ticks, offset by its slot. Slot 3, for example,
    /// checks at ticks 22, 47, 72, because (22 + 3) % 25 == 0.
    /// </summary>
    private const long BarkCheckInterval = 25;
    /// <summary>
    /// Cooldown in ticks after an NPC barks before it may bark again.
    /// </summary>
    private const long BarkInterval = 1500;

    public ModuleManifest Manifest { get; } = new(
        Id,
        FormatTable,
        ["bodies", "combat", "descent", "inventory", "monsters", "quests", "tuning"]);

    /// <summary>
    /// The single state store behind every command and system below, and the same object that is
    /// saved and loaded.
    /// </summary>
    private readonly NpcTable _t = new();

    public void Build(IModuleBuilder b)
    {
        b.DefType<NpcDef>("npc", NpcDef.Parse);
        b.DefType<DialogueDef>("dialogue", DialogueDef.Parse);
        // The table keeps the def database, so later lookups such as Defs, TreeOf and NpcDefIndex
        // resolve against it.
        _t.SetDefs(b.Defs);

        b.Table(_t);
        b.View<INpcView, NpcTable>(_t);
        b.View<IStandingSection, NpcTable>(_t);

        // Each command registers a writer and a reader that must handle the same fields in the
        // same order, or replayed commands would decode wrongly.
        b.Command<SpawnNpcsCommand>("hg.npcs.spawn", ValidateSpawn, ExecuteSpawn,
            (w, c) => w.WriteUInt32(c.Zone),
            (ref SimReader r) => new SpawnNpcsCommand(r.ReadUInt32()));
        b.Command<TalkCommand>("hg.talk", ValidateTalk, ExecuteTalk,
            (w, c) => w.WriteEntity(c.Npc),
            (ref SimReader r) => new TalkCommand(r.ReadEntity()));
        b.Command<DialogueChooseCommand>("hg.dialogue-choose", ValidateChoose, ExecuteChoose,
            (w, c) =>
            {
                w.WriteEntity(c.Npc);
                w.WriteInt32(c.Node);
                w.WriteInt32(c.Choice);
            },
            (ref SimReader r) => new DialogueChooseCommand(r.ReadEntity(), r.ReadInt32(), r.ReadInt32()));
        // Close carries no payload; the talker comes from the command's Player.
        b.Command<DialogueCloseCommand>("hg.dialogue-close", ValidateClose, ExecuteClose,
            (w, c) => { },
            (ref SimReader r) => new DialogueCloseCommand());
        b.Command<SetDialogueTagsCommand>("hg.dialogue-tags", ValidateTags, ExecuteTags,
            (w, c) =>
            {
                w.WriteEntity(c.Character);
                w.WriteByte(c.Origin);
                w.WriteByte(c.StokerRank);
                w.WriteBool(c.FolkCharm);
            },
            (ref SimReader r) => new SetDialogueTagsCommand(r.ReadEntity(), r.ReadByte(), r.ReadByte(), r.ReadBool()));
        b.Command<TestStandingCommand>("hg.test-standing", ValidateTestStanding, ExecuteTestStanding,
            (w, c) =>
            {
                w.WriteByte((byte)c.Faction);
                w.WriteInt32(c.Value);
            },
            (ref SimReader r) => new TestStandingCommand((Faction)r.ReadByte(), r.ReadInt32()));

        // Update runs after character import and body integration, so it sees this tick's
        // positions and imported sections.
        b.System("update", Phase.Update, Update)
            .Reads<IBodyView>().Reads<IHealthView>().Writes<NpcTable>()
            .After("combat/import-character").After("bodies/integrate");
        // Barks is ordered before descent/lives, and it skips every NPC entirely while a descent
        // is active.
        b.System("barks", Phase.Events, Barks)
            .Reads<IBodyView>().Reads<IDescentView>().Writes<NpcTable>()
            .Before("descent/lives").After("bodies/aftermath");
        b.System("publish", Phase.Publish, Publish).Writes<NpcTable>();

        // Save format 1 has no migrations, so a save at any other version has no upgrade path
        // here.
        b.SaveSection(FormatTable, SaveWrite, SaveRead, Array.Empty<SaveMigration>());
    }

    /// <summary>
    /// Content check: beyond the per-type hash checks, every NPC's Dialogue must match an existing
    /// dialogue id exactly (ordinal comparison). The first NPC that fails throws
    /// SimFormatException.
    /// </summary>
    internal static void CheckDefs(DefDb defs)
    {
        HgContent.CheckType<DialogueDef>(defs, Id, "dialogue", d => d.Hash);
        HgContent.CheckType<NpcDef>(defs, Id, "npc", d => d.Hash);

        var dialogues = new SortedSet<string>(StringComparer.Ordinal);
        foreach (DialogueDef d in defs.All<DialogueDef>(Id)) dialogues.Add(d.Id);
        foreach (NpcDef n in defs.All<NpcDef>(Id))
            if (!dialogues.Contains(n.Dialogue))
                throw new SimFormatException($"content: npc '{n.Id}' names unknown dialogue '{n.Dialogue}'");
    }

    private void SaveWrite(SimWriter w) => _t.Write(w);

    private void SaveRead(ref SimReader r, int v) => _t.Read(ref r, v);

    // ===================================================================
    // Spawn (host, at world start)
    // ===================================================================

    private CommandResult ValidateSpawn(CommandReadContext ctx, SpawnNpcsCommand c)
    {
        // Only player 0, the host, may spawn, and each zone hash may be spawned only once.
        if (c.Player != 0) return CommandResult.Reject("npc.host-only");
        if (_t.SpawnedZones.Contains(c.Zone)) return CommandResult.Reject("npc.spawned");
        // Every NPC body for the zone is pre-checked, so one rejected placement rejects the whole
        // spawn before any entity is created.
        foreach (NpcDef d in _t.Defs)
        {
            if (d.ZoneHash != c.Zone) continue;
            var r = ctx.Check(new AddBodyCommand(EntityId.None, BodyKind.Npc, d.X, d.Y));
            if (!r.Ok) return r;
        }
        return CommandResult.Accept;
    }

    private void ExecuteSpawn(CommandContext ctx, SpawnNpcsCommand c)
    {
        // The zone is marked first; each matching def then gets a new entity, a table row that
        // stores the def index and the spawn tick plus 1500, a body at the authored position, and
        // its authored facing.
        _t.SpawnedZones.Add(c.Zone);
        for (int i = 0; i < _t.Defs.Length; i++)
        {
            NpcDef d = _t.Defs[i];
            if (d.ZoneHash != c.Zone) continue;

            var e = ctx.Entities.Create();
            _t.AddNpc(e, i, ctx.Tick + 1500);
            ctx.Issue(new AddBodyCommand(e, BodyKind.Npc, d.X, d.Y));
            var face = new FaceMessage(d.Facing);
            ctx.Send(e, ref face);
        }
    }

    // ===================================================================
    // Talk / choose / close (the talker's commands)
    // ===================================================================

    private static string? Talker(CommandReadContext ctx, int player, out EntityId me)
    {
        // Resolves the player's body entity; a non-null return is the rejection reason.
        if (!ctx.View<IBodyView>().TryGetPlayer(player, out me))
            return "body.not-joined";
        return null;
    }

    private CommandResult ValidateTalk(CommandReadContext ctx, TalkCommand c)
    {
        if (Talker(ctx, c.Player, out EntityId me) is { } bad) return CommandResult.Reject(bad);
        if (!_t.IsNpc(c.Npc)) return CommandResult.Reject("npc.not-npc");

        IBodyView bodies = ctx.View<IBodyView>();
        int me2 = (int)me.Index, np = (int)c.Npc.Index;
        // The talker must be within 3000 units of the NPC.
        if (BodyRange.DistSq(bodies, me2, np) > TalkRangeSq)
            return CommandResult.Reject("npc.out-of-range");

        // Not while down, nor while a monster has the talker targeted.
        if (ctx.View<IHealthView>().IsDown(me2, ctx.Tick)
            || Targeted(ctx.View<IBrainView>(), me))
            return CommandResult.Reject("npc.busy");

        // The one thing a talk needs is a root to enter.
        DialogueDef? tree = _t.TreeOf(_t.Defs[_t.NpcDefIndex[np]]);
        // RootFor returns 0 when no root node's condition holds for this talker. Node 0 is never a
        // real node: it also marks "no session" in OpenNode and "terminal" in choice.Next.
        return tree is not null
            && _t.RootFor(me, tree, Facts(ctx.View<IQuestView>(), ctx.View<IVillageView>(), ctx.View<IInventoryView>())) != 0
            ? CommandResult.Accept
            : CommandResult.Reject("npc.nothing-to-say");
    }

    /// <summary>
    /// Linear scan over every monster target; the talker counts as targeted if any brain targets
    /// it.
    /// </summary>
    private static bool Targeted(IBrainView brain, EntityId me)
    {
        System.ReadOnlySpan<EntityId> target = brain.Target;
        for (int i = 0; i < target.Length; i++) if (target[i] == me) return true;
        return false;
    }

    private void ExecuteTalk(CommandContext ctx, TalkCommand c)
    {
        IBodyView bodies = ctx.View<IBodyView>();
        bodies.TryGetPlayer(c.Player, out EntityId me);
        // Ensure returns the talker's row, creating it if needed, so a first talk also sets up
        // standing storage.
        int row = _t.Ensure(me, c.Player);

        // Talking to a new man closes the session still open with another;
        // re-talking to the same man just reopens.
        if (_t.OpenNode[row] != 0 && _t.OpenNpc[row] != c.Npc)
            _t.Journal.Add(new DialogueClosedEvent(c.Player, _t.OpenNpc[row]));

        NpcDef def = _t.Defs[_t.NpcDefIndex[(int)c.Npc.Index]];
        // The non-null assertion relies on ValidateTalk having already rejected NPCs without a
        // tree.
        Open(ctx, row, me, c.Npc, def, _t.RootFor(me, _t.TreeOf(def)!, Facts(ctx.View<IQuestView>(), ctx.View<IVillageView>(), ctx.View<IInventoryView>())));
        // "Have spoken to X" is history, not a condition: it stays true
        // however the tree moves on.
        var credit = new QuestCreditMessage(QuestObjectiveKind.Talk, def.Hash, 1);
        ctx.Send(me, ref credit);

        int m = (int)me.Index, n = (int)c.Npc.Index;
        // The octant uses the vector from NPC to talker, so the NPC turns toward the player. A
        // talker directly east gives (+dx, 0).
        var face = new FaceMessage(IntGeometry.Octant(bodies.X[m] - bodies.X[n], bodies.Y[m] - bodies.Y[n]));
        ctx.Send(c.Npc, ref face);
    }

    /// <summary>
    /// Every open, including moving to a next node, bumps Seq so each DialogueOpenedEvent carries a
    /// fresh sequence number. It also puts the talker into Talk work for 60 ticks.
    /// </summary>
    private void Open(CommandContext ctx, int row, EntityId me, EntityId npc, NpcDef def, int node)
    {
        _t.OpenNpc[row] = npc;
        _t.OpenNode[row] = node;
        _t.Seq[row]++;
        _t.Journal.Add(new DialogueOpenedEvent(_t.Player[row], npc, def.Hash, node, _t.Seq[row]));
        ctx.Issue(new SetWorkCommand(me, WorkKind.Talk, ctx.Tick + 60));
    }

    /// <summary>
    /// Clears the session and emits a closed event. The NPC is turned to its authored facing only
    /// when asked and only if the entity is still an NPC.
    /// </summary>
    private void Close(int row, bool faceHome, Action<EntityId, byte>? face)
    {
        EntityId npc = _t.OpenNpc[row];
        _t.Journal.Add(new DialogueClosedEvent(_t.Player[row], npc));
        _t.OpenNpc[row] = EntityId.None;
        _t.OpenNode[row] = 0;
        if (faceHome && face is not null && _t.IsNpc(npc))
            face(npc, _t.Defs[_t.NpcDefIndex[(int)npc.Index]].Facing);
    }

    private CommandResult ValidateChoose(CommandReadContext ctx, DialogueChooseCommand c)
    {
        if (Talker(ctx, c.Player, out EntityId me) is { } bad) return CommandResult.Reject(bad);

        // Select-before-mutate: the pick names the open node it was picked
        // from, so a confirm raced by a walk retargets nothing.
        if (
            !_t.OpenDialogue(me, out EntityId npc, out int node, out _)
            || npc != c.Npc || node != c.Node
            || !_t.IsNpc(npc))
            return CommandResult.Reject("dialogue.not-open");

        DialogueNode? n = _t.TreeOf(_t.Defs[_t.NpcDefIndex[(int)npc.Index]])?.Node(c.Node);
        // Casting to uint also rejects negative indexes: -1 becomes 4294967295, which is never
        // below Count. The choice's When condition must still hold.
        if (n is null || (uint)c.Choice >= (uint)n.Choices.Count
            || !_t.Holds(me, n.Choices[c.Choice].When, Facts(ctx.View<IQuestView>(), ctx.View<IVillageView>(), ctx.View<IInventoryView>())))
            return CommandResult.Reject("dialogue.choice-not-offered");

        // The choice's quest actions are checked ahead so a decline names
        // the cause.
        foreach (var a in n.Choices[c.Choice].Actions)
        {
            // Only QuestAccept and QuestTurnIn produce commands; any other action kind passes this
            // check.
            var r = QuestAction(a, c.Npc, c.Player) is { } q ? ctx.Check(q) : CommandResult.Accept;
            if (!r.Ok) return r;
        }
        return CommandResult.Accept;
    }

    private static DialogueFacts Facts(IQuestView quests, IVillageView villages, IInventoryView bags)
        => new(quests, villages, bags);

    private static Command? QuestAction(DialogueAction a, EntityId npc, int player) => a.Kind switch
    {
        DialogueActionKind.QuestAccept => new QuestAcceptCommand(npc, (uint)a.A) { Player = player },
        DialogueActionKind.QuestTurnIn => new QuestTurnInCommand(npc, (uint)a.A) { Player = player },
        _ => null,
    };

    /// <summary>
    /// Execution does not repeat the checks; it relies on ValidateChoose having accepted the same
    /// node and choice.
    /// </summary>
    private void ExecuteChoose(CommandContext ctx, DialogueChooseCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
        int row = (int)me.Index;
        NpcDef def = _t.Defs[_t.NpcDefIndex[(int)c.Npc.Index]];
        DialogueChoice choice = _t.TreeOf(def)!.Node(c.Node).Choices[c.Choice];

        // In authored order: standing shifts, quest marks and quest commands.
        foreach (DialogueAction a in choice.Actions)
        {
            if (a.Kind == DialogueActionKind.Standing)
                _t.SetStanding(row, (Faction)a.A, _t.StandingCol[(row * 4) + a.A - 1] + a.B);
            else if (a.Kind == DialogueActionKind.QuestMark)
            {
                // A mark credits the quest's objective.
                var credit = new QuestCreditMessage(QuestObjectiveKind.Mark, (uint)a.A, 1);
                ctx.Send(me, ref credit);
            }
            else if (QuestAction(a, c.Npc, c.Player) is { } q)
                ctx.Issue(q);
        }

        // A terminal node closes the session and turns the man home;
        // otherwise the next node opens.
        if (choice.Next == 0)
            Close(row, faceHome: true, (e, f) =>
            {
                var face = new FaceMessage(f);
                ctx.Send(e, ref face);
            });
        else
            Open(ctx, row, me, c.Npc, def, choice.Next);
    }

    /// <summary>
    /// Close is accepted without an open session; execution then does nothing.
    /// </summary>
    private static CommandResult ValidateClose(CommandReadContext ctx, DialogueCloseCommand c)
        => Talker(ctx, c.Player, out _) is { } bad ? CommandResult.Reject(bad) : CommandResult.Accept;

    private void ExecuteClose(CommandContext ctx, DialogueCloseCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
        if (_t.OpenDialogue(me, out EntityId _, out int _, out _))
            Close((int)me.Index, true, (e, f) =>
            {
                var face = new FaceMessage(f);
                ctx.Send(e, ref face);
            });
    }

    // ===================================================================
    // Dialogue subject tags (host, at join / level transfer / world init)
    // ===================================================================

    private static CommandResult ValidateTags(CommandReadContext ctx, SetDialogueTagsCommand c)
    {
        if (c.Player != 0) return CommandResult.Reject("npc.host-only");
        // Preview checks skip the liveness test, because the character may not exist yet when the
        // command is previewed.
        return ctx.IsPreview || ctx.IsAlive(c.Character) ? CommandResult.Accept : CommandResult.Reject("body.no-entity");
    }

    private void ExecuteTags(CommandContext ctx, SetDialogueTagsCommand c)
    {
        // Tag rows are created with player 0, since the host issues this command for any
        // character.
        int row = _t.Ensure(c.Character, 0);
        _t.Origin[row] = c.Origin;
        _t.Rank[row] = c.StokerRank;
        _t.Charm[row] = c.FolkCharm;
    }

    // ===================================================================
    // TestStanding [test-hooks-on]: sets a faction's raw standing. Gated
    // on the tuning knob.
    // ===================================================================

    private static CommandResult ValidateTestStanding(CommandReadContext ctx, TestStandingCommand c)
    {
        if (!ctx.View<ITuningView>().Tuning.TestHooks) return CommandResult.Reject("monsters.test-hooks-off");
        // Faction values outside 1 to 4 would index past the four standing columns.
        if ((byte)c.Faction is < 1 or > 4)
            return CommandResult.Reject("npc.bad-faction");
        return Talker(ctx, c.Player, out _) is { } bad ? CommandResult.Reject(bad) : CommandResult.Accept;
    }

    private void ExecuteTestStanding(CommandContext ctx, TestStandingCommand c)
    {
        ctx.View<IBodyView>().TryGetPlayer(c.Player, out EntityId me);
        _t.SetStanding(_t.Ensure(me, c.Player), c.Faction, c.Value);
    }

    // ===================================================================
    // Systems
    // ===================================================================

    private static void Update(SystemContext ctx)
    {
        NpcTable t = ctx.Write<NpcTable>();

        // Only section 11 is imported, and only for characters that are still alive.
        foreach (var m in ctx.Messages<CharacterSectionMessage>())
        {
            if (m.Payload.Section != 11 || !ctx.Entities.IsAlive(m.Entity)) continue;
            t.Import(t.Ensure(m.Entity, 0), m.Payload.Version, m.Payload.Bytes);
        }

        // The stale-NPC sweep.
        for (int i = 0; i < t.NpcSlots; i++)
            if (t.NpcGen[i] != 0 && !ctx.Entities.IsAlive(new EntityId((uint)i, t.NpcGen[i])))
                t.RemoveNpc(i);

        var bodies = ctx.Read<IBodyView>();
        var health = ctx.Read<IHealthView>();
        for (int i = 0; i < t.Slots; i++)
        {
            // Generation 0 marks an empty talker slot.
            if (t.Gen[i] == 0) continue;
            if (!ctx.Entities.IsAlive(new EntityId((uint)i, t.Gen[i])))
            {
                EntityId old = t.OpenNpc[i];
                // A dead talker's row is dropped. If a session was open, its NPC is sent back to
                // its authored facing first.
                if (t.OpenNode[i] != 0 && t.IsNpc(old))
                {
                    var face = new FaceMessage(t.Defs[t.NpcDefIndex[(int)old.Index]].Facing);
                    ctx.Send(old, ref face);
                }
                t.Remove(i);
                continue;
            }

            // Walking out of range, or being struck down, ends the session
            // and turns the man home.
            if (t.OpenNode[i] != 0)
            {
                EntityId npc = t.OpenNpc[i];
                // A session also ends when its NPC is no longer valid.
                bool far = !t.IsNpc(npc)
                    || health.IsDown(i, ctx.Tick)
                    || BodyRange.DistSq(bodies, i, (int)npc.Index) > LeaveRangeSq;
                if (far)
                {
                    t.Journal.Add(new DialogueClosedEvent(t.Player[i], npc));
                    t.OpenNpc[i] = EntityId.None;
                    t.OpenNode[i] = 0;
                    if (t.IsNpc(npc))
                    {
                        var face = new FaceMessage(t.Defs[t.NpcDefIndex[(int)npc.Index]].Facing);
                        ctx.Send(npc, ref face);
                    }
                }
            }
        }
    }

    private static void Barks(SystemContext ctx)
    {
        NpcTable t = ctx.Write<NpcTable>();
        if (t.NpcSlots == 0 || ctx.Read<IDescentView>().Active) return;

        IBodyView bodies = ctx.Read<IBodyView>();
        System.ReadOnlySpan<BodyKind> kind = bodies.Kind;
        long tick = ctx.Tick;

        for (int i = 0; i < t.NpcSlots; i++)
        {
            // An NPC is skipped while its cooldown runs or when this tick is not its staggered
            // check tick.
            if (t.NpcGen[i] == 0 || t.NextBark[i] > tick || (tick + i) % BarkCheckInterval != 0) continue;
            NpcDef def = t.Defs[t.NpcDefIndex[i]];
            if (def.Barks.Count == 0) continue;

            bool near = false;
            // Stops at the first player body within 8000 units of the NPC.
            for (int b = 0; b < kind.Length && !near; b++)
                near = kind[b] == BodyKind.Player
                    && BodyRange.DistSq(bodies, i, b) <= BarkRangeSq;
            if (!near) continue;

            EntityId e = new((uint)i, t.NpcGen[i]);
            // The line index comes from the simulation RNG, given the NPC entity and the bark
            // count. The cooldown then restarts.
            t.Journal.Add(new NpcBarkEvent(e, def.Hash, (int)ctx.Rng.Below(e, 0, (uint)def.Barks.Count)));
            t.NextBark[i] = tick + BarkInterval;
        }
    }

    private static void Publish(SystemContext ctx)
    {
        NpcTable t = ctx.Write<NpcTable>();
        // Journal entries are published in the order they were added, then cleared so the next
        // tick does not publish them again.
        for (int i = 0; i < t.Journal.Count; i++) ctx.Publish(t.Journal[i]);
        t.Journal.Clear();
    }
}
