/*
 * Picks the single `E` prompt by probing a fixed list of candidates, each pairing a query with a
 * label. Each query reads the predicted player state from Host.Client, and on a match it stores
 * what it found (Target, Quest, TalkNpc, BoardNear, Cow, Lantern or a name key) in this part's
 * fields. The label lambdas then build the prompt text from those fields. Services are reached
 * through closures that Attach installs, and while a scripted Test cursor is set, only the dungeon
 * probe still runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Village;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui;
using Calrivan.Client.Ui.Quests;
using Calrivan.Client.Ui.Quests.Model;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Instance;

/// Proximity prompt for everything `E` can act on: objective lanterns, dungeon points, village
/// quest points, notice and records boards, NPCs, and cows. Each candidate probes its own reach
/// and gate; the lowest priority that matches claims the prompt.
public sealed class InteractPart : PromptHudPart
{
    /// Extra reach around a cow for its prompt.
    const int CowPromptMarginMm = 200;

    /// <summary>
    /// These defaults return null, so every probe that needs a zone, view or herd fails until
    /// Attach replaces them with closures that look the service up on each call.
    /// </summary>
    Func<InstanceZones?> _zones = static () => null;
    Func<NetWorldView?> _view = static () => null;
    Func<HerdView?> _herds = static () => null;
    /// <summary>
    /// _npcName and _boardKey are written by FindNpc and FindBoard and read only by the talk and
    /// board labels.
    /// </summary>
    string _npcName = "";
    string _boardKey = "";

    /// <summary>
    /// -1 means no cow. FindCow resets it before probing, and the cow candidate's Clear resets it
    /// too.
    /// </summary>
    public int Cow { get; private set; } = -1;

    public LanternPrompt Lantern { get; private set; } = LanternPrompt.None;
    string _recordsKey = "";

    /// <summary>
    /// Lazy, so the shipped place list is read on first use and then shared by every instance.
    /// </summary>
    static readonly Lazy<IReadOnlyList<PlaceDef>> s_places = new(() => HgContent.Places(HgContent.Shipped));

    /// <summary>
    /// The fish records boards come from the shipped "skills" content, loaded once on first access.
    /// </summary>
    static readonly Lazy<IReadOnlyList<FishBoardDef>> s_records = new(static () => HgContent.Shipped.All<FishBoardDef>("skills"));

    public InteractPart()
    {
    }

    public override string Id => "instance.interact";
    public override int Order => 947;
    /// The dungeon point the prompt currently targets (Id 0 for none).
    public InteractTarget Target { get; private set; }

    /// <summary>
    /// The hash of the nearest notice board, set by FindBoard and cleared by the dungeon
    /// candidate's Clear.
    /// </summary>
    public uint? BoardNear { get; private set; }

    /// The village quest point the prompt resolved.
    public QuestPrompt Quest { get; private set; }

    /// <summary>
    /// Quest kinds without their own key, None included, fall back to the generic quest point text.
    /// </summary>
    public static string QuestKey(QuestPromptKind kind) => kind switch
    {
        QuestPromptKind.Kindle => "ui.interact.kindle",
        QuestPromptKind.Kiln => "ui.interact.kiln",
        QuestPromptKind.Secret => "ui.interact.search",
        _ => "ui.interact.quest_point",
    };

    protected override string HudName => "InteractHud";
    protected override string PromptName => "InteractPrompt";
    public uint? TalkNpc { get; private set; }

    /// A scripted cursor (x, y, trapped): while set, dungeon points are picked at the cursor in
    /// the Rootcellar and every other probe stands down.
    public (int Px, int Py, bool Trapped)? Test { get; set; }

    public override void Attach(ClientContext context)
    {
        _zones = () => context.Service<InstanceZones>();
        _view = () => context.Service<NetWorldView>();
        _herds = () => context.Service<HerdView>();
        // The part registers itself as a service only when AttachHud returns true.
        if (AttachHud(context))
        {
            context.Provide(this);
        }
    }

    /// <summary>
    /// One space-separated key=value line. Spaces in the visible prompt text become underscores so
    /// the text stays a single field, and numbers are formatted with the invariant culture.
    /// </summary>
    public override string StateText()
        => $"point={Target.Id} kind={(int)Target.Kind} quest={(byte)Quest.Kind}:{Quest.Index} npc={TalkNpc?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} prompt={((Prompt != null && Prompt.Visible) ? 1 : 0)} text={(Prompt != null && Prompt.Visible ? Prompt.Text.Replace(' ', '_') : "")} board={BoardNear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-"} cow={Cow}";

    /// The position of the nth dungeon point of a kind in the Rootcellar, or (-1, -1).
    public Godot.Vector2I TestPoint(int kind, int nth)
    {
        // Without a loaded Rootcellar there are no points to search, so this returns (-1, -1).
        if (Rootcellar() is not { } rootcellar)
        {
            return new Godot.Vector2I(-1, -1);
        }

        ReadOnlySpan<DungeonPoint> points = rootcellar.File.Dungeon.Points;
        for (int i = 0; i < points.Length; i++)
        {
            // nth counts down only on points of the requested kind. With nth = 1, the first match
            // compares 1 to 0 and fails, leaving nth at 0, and the second match is returned.
            if ((int)points[i].Kind == kind && nth-- == 0)
            {
                return new Godot.Vector2I(points[i].X, points[i].Y);
            }
        }

        return new Godot.Vector2I(-1, -1);
    }

    /// <summary>
    /// Looked up by the hash of the content id, the same key InstanceZones registers the zone
    /// under.
    /// </summary>
    InstanceZone? Rootcellar() => _zones()?.Get(ContentId.Hash("tardale:rootcellar"));

    // Priority: lantern 15, dungeon 50, quest 60, notice board 70, records board 75, NPC 80.

    protected override PromptCandidate[] Candidates() =>
    [
        new PromptCandidate { Name = "lantern", Priority = 15, Prompt = Prompt, Query = FindObjectiveLantern, Label = () => Text.Get("ui.interact.lantern", KeyLabel) },
        new PromptCandidate
        {
            Name = "lantern_channel",
            Priority = 16,
            Prompt = Prompt,
            Forward = false,
            Query = () => FindLantern(true),
            Label = LanternStateLabel,
        },
        new PromptCandidate
        {
            Name = "dungeon",
            Priority = 50,
            Prompt = Prompt,
            Clear = () =>
            {
                // This one Clear resets the target, NPC, board and quest fields together.
                Target = default;
                TalkNpc = null;
                BoardNear = null;
                Quest = default;
            },
            Query = FindDungeonObject,
            Label = () => Text.Get(Key(Target), KeyLabel),
        },
        new PromptCandidate { Name = "quest", Priority = 60, Prompt = Prompt, Query = FindQuestPoint, Label = () => Text.Get(QuestKey(Quest.Kind), KeyLabel) },
        new PromptCandidate { Name = "board", Priority = 70, Prompt = Prompt, Query = FindBoard, Label = () => Text.Get("ui.interact.board", KeyLabel, Text.Get(_boardKey)) },
        new PromptCandidate { Name = "records", Priority = 75, Prompt = Prompt, Query = FindRecordsBoard, Label = () => Text.Get("ui.interact.board", KeyLabel, Text.Get(_recordsKey)) },
        new PromptCandidate { Name = "talk", Priority = 80, Prompt = Prompt, Query = FindNpc, Label = () => Text.Get("ui.interact.talk", KeyLabel, _npcName) },
        new PromptCandidate { Name = "cow", Priority = 90, Prompt = Prompt, Query = FindCow, Clear = () => Cow = -1, Label = () => Text.Get("ui.interact.cow", KeyLabel) },
        new PromptCandidate
        {
            Name = "lantern_state",
            Priority = 92,
            Prompt = Prompt,
            Query = () => FindLantern(false),
            Clear = () => Lantern = LanternPrompt.None,
            Label = LanternStateLabel,
        },
    ];

    /// <summary>
    /// This probe serves two candidates. With own = true it matches only the player's own channel
    /// (priority 16); otherwise it matches a guarded or foreign channel (priority 92).
    /// </summary>
    bool FindLantern(bool own)
    {
        // A downed player passes the gate only as a wisp.
        if (Test.HasValue || Host.Client is not { InInstance: true, Welcomed: true, HasPrediction: true, ClockReady: true } gate
            || gate.Objective is not { } objective
            || (gate.OwnDown && !gate.OwnWisp))
        {
            return false;
        }

        // Lantern is assigned even when the kind then fails to match. LanternStateLabel reads it
        // at the server time estimated for Host.NowMs.
        Lantern = ObjectiveReach.PromptAt(objective, gate.Predicted.X, gate.Predicted.Y, gate.Self, gate.ServerTimeEstimate(Host.NowMs));
        return own ? Lantern.Kind == LanternPromptKind.OwnChannel
            : Lantern.Kind is LanternPromptKind.Guarded or LanternPromptKind.Channel;
    }

    string LanternStateLabel()
        => Lantern.Kind switch
        {
            LanternPromptKind.Guarded => Text.Get("ui.interact.lantern_guarded"),
            LanternPromptKind.OwnChannel => Text.Get("ui.interact.lantern_channel", Lantern.SecondsLeft.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            _ => Text.Get("ui.interact.lantern_other"),
        };

    bool FindCow()
    {
        Cow = -1;
        // Cows are prompted only outside instances and only for a player who is not down.
        if (Test.HasValue || Host.Client is not { Welcomed: true, HasPrediction: true, OwnDown: false, InInstance: false, ClockReady: true } gate
            || _herds()?.Plan is not { } plan)
        {
            return false;
        }

        long bell = gate.RenderTime(Host.NowMs);
        // No prompt is offered while ScratchingCow returns a non-negative value for the player at
        // the current render time.
        if (gate.ScratchingCow(gate.Self, bell) >= 0)
        {
            return false;
        }

        // The pick widens the reach around each cow by 200 mm.
        Cow = CowReach.Pick(plan, gate.CowPets, bell, gate.Predicted.X, gate.Predicted.Y, CowPromptMarginMm);
        return Cow >= 0;
    }

    /// An objective lantern ready to light within reach of the player.
    bool FindObjectiveLantern() =>
        !Test.HasValue
        && Host.Client is { InInstance: true, Welcomed: true, HasPrediction: true } lantern
        && lantern.Objective is { } board
        && (!lantern.OwnDown || lantern.OwnWisp)
        && ObjectiveReach.ReadyLantern(board, lantern.Predicted.X, lantern.Predicted.Y) >= 0;

    /// Nearest point of the current zone within 1800mm of the player — or of the scripted
    /// cursor in the Rootcellar.
    bool FindDungeonObject()
    {
        // The client state is read once so that both branches see the same snapshot.
        GameClient? state = Host.Client;

        if (Test is var (cx, cy, trapped))
        {
            if (Rootcellar() is { } rootcellar)
            {
                // In test mode there is no mutation source, and the trapped flag takes the place
                // of the carried brand. The pick is made at the cursor within 1800 mm.
                Target = DungeonInteract.Pick(rootcellar.File.Dungeon.Points, null, trapped, cx, cy, 1800);
            }
        }
        else if (state is { InInstance: true, Welcomed: true, HasPrediction: true, OwnDown: false }
                 && _zones()?.Get(state.ZoneId) is { } zone)
        {
            // The live zone's points are checked against the dungeon's mutation state and against
            // whether this player carries a brand.
            IDungeonStateSource mutations = state.DungeonState;
            Target = DungeonInteract.Pick(zone.File.Dungeon.Points, mutations, mutations.CarriesBrand(state.Self),
                state.Predicted.X, state.Predicted.Y, 1800);
        }

        // A Target with Id 0 means no point was found.
        return Target.Id != 0;
    }

    bool FindQuestPoint()
    {
        if (Test is not null || Host.Client is not { Welcomed: true, HasPrediction: true, OwnDown: false, InInstance: false } state)
        {
            return false;
        }

        // The pick combines village and quest progress, the carried brand, discovered places and
        // whether the lights are on.
        QuestPrompt prompt = VillagePrompt.Pick(QuestContent.Villages, state.Villages, state.DungeonState.CarriesBrand(state.Self),
            QuestContent.Quests, state.Quests, state.Predicted.X, state.Predicted.Y, s_places.Value,
            state.HasDiscovered, Host.LightsOn());
        // Quest is overwritten only on a match, so a miss keeps the last resolved prompt.
        if (prompt.Kind == QuestPromptKind.None)
        {
            return false;
        }

        Quest = prompt;
        return true;
    }

    /// Nearest notice board within 2800mm, while no board is open.
    bool FindBoard()
    {
        // The probe is suppressed while a board is already open, and it matches only when
        // BoardCatalog finds one within 2800 mm.
        if (Test is not null || Host.Client is not { Welcomed: true, HasPrediction: true, OwnDown: false, InInstance: false } state || state.Board is not null
            || BoardCatalog.Shipped.Near(state.Predicted.X, state.Predicted.Y, 2800) is not { } near)
        {
            return false;
        }

        // The hash identifies the board, and the name key feeds the label's board name.
        BoardNear = near.Hash;
        _boardKey = BoardCatalog.NameKey(near.Id);
        return true;
    }

    /// First fish records board within 2800mm, while no records board is open.
    bool FindRecordsBoard()
    {
        if (Test is not null || Host.Client is not { Welcomed: true, HasPrediction: true, OwnDown: false, InInstance: false } state
            || state.FishBoard is not null)
        {
            return false;
        }

        // Squared distances are compared against reach squared, so no square root is needed. A
        // board 2000 mm away on each axis gives 8,000,000, which exceeds 7,840,000 and is skipped.
        long reach = 2800;
        long reach2 = reach * reach;
        foreach (FishBoardDef def in s_records.Value)
        {
            long dx = def.X - state.Predicted.X;
            long dy = def.Y - state.Predicted.Y;
            if (dx * dx + dy * dy > reach2)
            {
                continue;
            }

            // This takes the first board in list order that is in reach, not the nearest one.
            _recordsKey = def.Name;
            return true;
        }

        return false;
    }

    /// Nearest NPC to talk to, while no dialogue is open.
    bool FindNpc()
    {
        // Unlike the village probes, this one does not check InInstance, so NPCs can be prompted
        // inside instances.
        if (Test is not null || Host.Client is not { Welcomed: true, HasPrediction: true, OwnDown: false } state || state.Dialogue is not null
            || _view()?.NpcNear(state.Predicted.X, state.Predicted.Y) is not { } npc)
        {
            return false;
        }

        // The NPC id is stored for the talk action, and its name is used for the label.
        TalkNpc = npc.Id;
        _npcName = npc.Name;
        return true;
    }

    /// A dungeon point's label key by its kind and live state (held, on).
    public static string Key(InteractTarget t) => t.Kind switch
    {
        DungeonPointKind.BrandHearth => "ui.interact.brand",
        DungeonPointKind.Lantern => t.Held ? "ui.interact.lantern_held" : "ui.interact.lantern",
        DungeonPointKind.Brazier => "ui.interact.brazier",
        DungeonPointKind.Vent => t.On ? "ui.interact.vent_close" : "ui.interact.vent_open",
        _ => t.Held ? "ui.interact.hearth_held" : "ui.interact.hearth",
    };
}
