using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Obririx.Sim.Kernel;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Client.Ui.Onboarding.Model;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Onboarding;

/// <summary>
/// The early-game guidance: the opening controls card, the first-arrival reading line, the just-in-time
/// hints, the always-on objective line, and the current target's pin on the minimap and the region map.
/// </summary>
public sealed partial class OnboardingPart : ILaunchPart
{
    public const float HintSeconds = 9f;
    public const float ArrivalSeconds = 6f;
    public const string QuestDefsModule = "quests";

    private ClientContext? _context;
    private INetSimHost? _host;
    private ISettingsStore? _settings;
    private IKeyMappingRegistry? _keys;
    private ILocalizer? _text;
    private CanvasLayer? _canvas;
    private PlaceNameCard? _placeCard;
    private Calrivan.Client.Ui.Map.RegionMapPart? _regionMap;
    private readonly HintWatcher _hints = new HintWatcher();
    private readonly Queue<HintKind> _pending = new();
    private InputDevice _device;
    /// <summary>
    /// Starts true so an interact press already held when the card first opens can't dismiss it.
    /// Only a press that begins after the card is up counts.
    /// </summary>
    private bool _interactHeld = true;
    private System.Collections.Generic.IReadOnlyList<Calrivan.Client.Hud.TrackedQuestView>? _tracker;
    /// <summary>
    /// Quest packets received, quest book version, bag updates and fake version. The tracker views
    /// are rebuilt only when one of these four moves.
    /// </summary>
    private System.ValueTuple<long, int, int, int> _trackerSeen;

    public string Id => "ui.onboarding";
    public int Order => 950;

    public ControlCard? Card { get; private set; }
    public Calrivan.Client.Hud.ObjectiveLine? Objective { get; private set; }
    public OnboardingNotice? Arrival { get; private set; }
    public OnboardingNotice? Hint { get; private set; }
    public MapBody? Target { get; private set; }

    /// <summary>
    /// Tests only: pretend we're standing in the world without a live connection.
    /// </summary>
    public bool FakeInWorld { get; set; }
    public OnboardingSignals? FakeSignals { get; set; }
    public Dictionary<uint, QuestRowEntry>? FakeQuests { get; set; }
    public int FakeVersion { get; private set; }

    /// <summary>
    /// Tests only: sets a quest's step without a server; a negative step removes the quest.
    /// </summary>
    public void FakeQuest(string questId, int step)
    {
        // Bumped on removal too, so the cached tracker notices a faked quest disappearing.
        FakeVersion++;
        FakeQuests ??= new Dictionary<uint, QuestRowEntry>();
        uint hash = Calrivan.World.Ports.ContentId.Hash(questId);
        if (step < 0)
        {
            FakeQuests.Remove(hash);
            return;
        }
        int steps = 0;
        // Only a def whose hash matches the quest contributes a step count. If none matches, the
        // count stays 0.
        foreach (QuestDef d in Quests.QuestContent.Quests)
            if (d.Hash == hash)
                steps = d.Steps.Count;
        FakeQuests[hash] = new QuestRowEntry
        {
            Quest = hash,
            Status = step < steps ? (byte)1 : (byte)2,
            Step = (byte)System.Math.Min(step, 255),
            Counters = System.Array.Empty<ushort>(),
        };
    }

    public void Attach(ClientContext context)
    {
        // No played session, nothing to describe.
        if (!context.Played || context.Service<INetSimHost>() is not INetSimHost host || context.Service<ILocalizer>() is not ILocalizer text)
            return;
        // Past this point every node exists. An early return leaves them null and adds no ticker,
        // so Tick never runs.
        _context = context;
        _host = host;
        _settings = context.Settings;
        _keys = context.Keys;
        _text = text;

        _canvas = new CanvasLayer { Name = "OnboardingHud", Layer = 51 };
        var root = new Control { Name = "OnboardingRoot", MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _canvas.AddChild(root);

        Objective = new Calrivan.Client.Hud.ObjectiveLine { Visible = false };
        root.AddChild(Objective);

        Arrival = new OnboardingNotice("ArrivalCard", 0.27f, 17, 520f);
        root.AddChild(Arrival);
        Hint = new OnboardingNotice("HintCard", 0.72f, 16, 520f);
        root.AddChild(Hint);

        Card = new ControlCard(T, _keys) { Visible = false };
        Card.Dismissed += DismissCard;
        root.AddChild(Card);

        // The per-frame watcher can't override _Process on the part itself; a ticker node does the calling.
        root.AddChild(new OnboardingTicker(Tick) { Name = "OnboardingTicker" });

        context.ScreenRoot.AddChild(_canvas);

        _regionMap = context.Service<Calrivan.Client.Ui.Map.RegionMapPart>();
        // Aims at the opening objective before any quest data, so the map pins exist from the
        // start.
        AimAt("b6", "Talk to Inga by the farmstead hearth");
        _placeCard = context.Service<PlaceNameCard>();
        // The place card is optional. Without it, no arrival lines are shown.
        if (_placeCard != null)
            _placeCard.Arrived += OnArrived;
        context.Provide(this);
    }

    /// <summary>
    /// Shows the card, re-reading its pictures for the current theme and device.
    /// </summary>
    private void OpenCard(InputDevice device)
    {
        Card!.Wear(
            _settings?.Current.Interface.ColourTheme != ColourTheme.HighContrast);
        Card.Refresh(device);
        Card.Visible = true;
    }

    /// <summary>
    /// Where a mapped place sits, in whole megametres, or null when nothing maps it or the content fails
    /// to parse. Broken content must not take the HUD down.
    /// </summary>
    private static Godot.Vector2I? ExactMm(string mapPlace)
    {
        // A place with no exact definition falls back to its region-map cell in AimAt.
        string? id = ExactPlaces.DefOf(mapPlace);
        if (id == null)
            return null;
        try
        {
            foreach (PlaceDef p in HgContent.Places(HgContent.Shipped))
                if (p.Id == id)
                    return new Godot.Vector2I(p.X, p.Y);
        }
        catch (System.Exception e) when (e is IOException or System.FormatException or SimFormatException)
        {
            GD.PushWarning("onboarding: " + e.Message);
        }
        return null;
    }

    public void Detach()
    {
        if (_placeCard != null)
            _placeCard.Arrived -= OnArrived;
        // The canvas may already have been freed with the screen root.
        if (_canvas != null && GodotObject.IsInstanceValid(_canvas))
            _canvas.QueueFree();
        _canvas = null;
        Card = null;
        Objective = null;
        Arrival = null;
        Hint = null;
    }

    private OnboardingSettings Settings =>
        (_settings == null ? null : GameSettings.Onboarding(_settings.Current)) ?? OnboardingSettings.Default;

    public bool InWorld
    {
        get
        {
            if (FakeInWorld)
                return true;
            GameClient? c = _host?.Client;
            // In the world means welcomed, predicting, and not inside an instance.
            return c is { Welcomed: true, HasPrediction: true, InInstance: false };
        }
    }

    /// <summary>What the hints watch: the test's fake signals, else the live client's down flag,
    /// loot grants and open vendor.</summary>
    private OnboardingSignals Signals(bool inWorld)
    {
        if (FakeSignals is { } fake)
            return fake;
        GameClient? c = _host?.Client;
        return new OnboardingSignals(inWorld, c?.OwnDown ?? false, c?.LootGrants ?? 0, c?.Vendor is not null);
    }

    /// <summary>A couple of field names for tests; deeper state isn't worth poking from outside.</summary>
    public string Probe() =>
        $"card={Card?.Visible ?? false} prompt='{Card?.PromptText}' objective='{(Objective is { Visible: true } o ? o.Text : "")}' " +
        $"distance='{Objective?.DistanceText}' arrival='{(Arrival is { Showing: true } a ? a.Text : "")}' " +
        $"hint='{(Hint is { Showing: true } h ? h.Text : "")}' hints={Settings.Hints} seen={string.Join(",", Settings.Seen)}";

    /// <summary>Closes the card and marks the controls as seen.</summary>
    public void DismissCard()
    {
        if (Card is not { Visible: true })
            return;
        Card.Visible = false;
        MarkSeen("controls");
    }

    /// <summary>From the place card, the moment scripted movement reports a transfer.</summary>
    public void OnArrived(string placeId)
    {
        // With hints off an arrival line is dropped, not held for later.
        if (!Settings.Hints || Arrivals.Line(placeId) is not { } line)
            return;
        string id = OnboardingIds.Arrival(placeId);
        if (Settings.HasSeen(id))
            return;
        // Not over the card, and not before the controls card has been seen: hold it until then.
        if (Card is { Visible: true } || !Settings.HasSeen("controls"))
        {
            // Only the latest held arrival is kept; a later one replaces it.
            _arrivalWaiting = placeId;
            return;
        }
        // Marked before showing, so a repeat arrival at the same place stays silent.
        MarkSeen(id);
        Arrival?.Show(T(line), ArrivalSeconds);
    }

    /// <summary>Persists a seen id.</summary>
    private void MarkSeen(string id)
    {
        // Already seen means no duplicate entry and no needless save.
        if (_settings == null || Settings.HasSeen(id))
            return;
        // The seen list is rebuilt with the new id rather than the stored list being changed in
        // place.
        _settings.Update(s => s.With(GameSettings.Onboarding(s) with { Seen = new List<string>(GameSettings.Onboarding(s).Seen) { id } }));
        _settings.Save();
    }

    private void Tick(double delta)
    {
        // Nothing runs after Detach has cleared the nodes.
        if (Card == null || Objective == null || Arrival == null || Hint == null)
            return;
        bool inWorld = InWorld;
        // Follow the device as the player switches, for the card and any reading line still on screen.
        InputDevice device = _context?.Service<IActiveInput>()?.Device ?? ActiveInputTracker.Last;

        // The card's first appearance; a dismissing interact press only counts once it starts after that.
        if (inWorld && !Card.Visible && !Settings.HasSeen("controls"))
        {
            OpenCard(device);
            _device = device;
            // Re-armed on each opening so the press that triggered it isn't taken as a dismissal.
            _interactHeld = true;
        }
        if (Card.Visible)
        {
            if (device != _device)
            {
                _device = device;
                Card.Refresh(device);
            }
            bool focused = ((Control?)Card.GetViewport()?.GuiGetFocusOwner()) is not null;
            bool held = _keys?.IsHeld(new[] { "generalInteract" }) ?? false;
            // Rising edge: held now but not on the previous frame. Holding the key across frames
            // dismisses at most once.
            bool fresh = held && !_interactHeld;
            _interactHeld = held;
            // While a control has GUI focus, the interact press belongs to that control and leaves
            // the card open.
            if (fresh && !focused)
                DismissCard();
        }
        // Replays the held arrival once the card has been dismissed and the controls are marked
        // seen.
        if (Card is { Visible: false } && Settings.HasSeen("controls") && _arrivalWaiting is { } waiting)
        {
            _arrivalWaiting = null;
            OnArrived(waiting);
        }

        UpdateObjective(inWorld);
        Arrival.Step((float)delta);
        Hint.Step((float)delta);
        foreach (HintKind kind in _hints.Step(Signals(inWorld)))
        {
            string id = OnboardingIds.For(kind);
            // Each kind is queued at most once. Kinds already seen are dropped, as are all kinds
            // while hints are off.
            if (Settings.Hints && !Settings.HasSeen(id) && !_pending.Contains(kind))
                _pending.Enqueue(kind);
        }
        // One hint at a time, and never while the card is up.
        if (!Hint.Showing && Card is { Visible: false } && _pending.Count > 0)
        {
            HintKind kind = _pending.Dequeue();
            // Marked seen when shown, not when queued. A kind still queued when the session ends
            // was never marked.
            MarkSeen(OnboardingIds.For(kind));
            Hint.Show(HintText(kind), HintSeconds);
        }
    }

    private string HintText(HintKind kind) => kind switch
    {
        HintKind.Death => T("You're down! A party member can lift you back up, or rise at your hearth once the timer runs out. Each fall wears your gear a little; a smith mends it."),
        HintKind.Unguardable => T("Red flash: roll, guard won't hold."),
        HintKind.FireArrow => T("Shoot through fire to light your arrows."),
        HintKind.Loot => T("First loot! It's in your bag ({0}). Wear what fits; better gear shows on you.").Replace("{0}", BagKey(), System.StringComparison.Ordinal),
        _ => T("Vendors buy what you don't need and sell supplies. Sold the wrong thing? You can buy it back."),
    };

    /// <summary>
    /// The inventory key named for the input the player last used, so a line reading this doesn't tell a
    /// controller user about a key they don't have. Falls back to the default key name.
    /// </summary>
    private string BagKey()
    {
        // A gamepad as either the current or the last-used device gives the stick name.
        if (_device != InputDevice.Gamepad && ActiveInputTracker.Last != InputDevice.Gamepad)
            return _keys?.KeyDisplayName("interfaceInventory") ?? "I";
        return T("Right stick (press)");
    }

    private void UpdateObjective(bool inWorld)
    {
        if (Objective == null)
            return;
        Calrivan.Client.Ui.Map.Minimap? minimap = _context?.Service<Calrivan.Client.Ui.Map.MinimapPart>()?.Map;
        // The run's map is the dungeon's, and the target isn't in it.
        if (_host?.Client?.RunState != null || _context?.Service<Calrivan.Client.Ui.Descent.RunScreensPart>()?.FakeRun.HasValue == true)
        {
            HideObjective(minimap);
            return;
        }
        if (minimap != null)
            minimap.Objective = Target;

        // The objective a newcomer sees: talk to Inga, until the quest log says otherwise.
        string text = "Talk to Inga by the farmstead hearth";
        string mapPlace = "b6";
        IReadOnlyDictionary<uint, QuestRowEntry>? rows = FakeQuests
            ?? (_host?.Client is { QuestReceived: > 0 } w ? w.Quests : null);
        IReadOnlyList<TrackedQuestView>? tracker = null;
        // No quest rows: the newcomer default objective stays.
        if (rows is { Count: > 0 })
        {
            ObjectiveFromQuests.Line line;
            if (TopLine(rows) is { } top)
                line = top;
            else
            {
                // Nothing to name: hide rather than leave a stale objective.
                HideObjective(minimap);
                return;
            }
            text = line.Text;
            mapPlace = line.Place;
            tracker = Tracker(rows);
        }
        AimAt(mapPlace, text);
        if (minimap != null)
            minimap.Objective = Target;

        // Hidden outside the world, but AimAt above still keeps the map pins current.
        Objective.Visible = inWorld;
        if (!inWorld)
            return;
        string distance = "";
        // Distance appears only when the minimap's source is ready. Otherwise it is an empty
        // string.
        if (Target is { } target && minimap != null
            && minimap.Source is { Ready: true } && minimap.Offset(target) is var d)
        {
            int m = MinimapRules.RoundedMetres(d);
            // Invariant culture keeps the digits free of locale grouping.
            distance = T("{0} m").Replace("{0}", m.ToString(System.Globalization.CultureInfo
                .InvariantCulture), System.StringComparison.Ordinal);
        }
        if (tracker != null)
            Objective.SetQuests(tracker, distance);
        else
            Objective.Set(T(text), distance);
        // Anchored to the minimap's stack only while the minimap is visible. The corner decides
        // the side.
        bool over = minimap is { Visible: true };
        Objective.Place(over ? minimap!.StackRect : null, over && minimap!.Settings.Corner == MinimapCorner.BottomRight);
    }

    /// <summary>
    /// The tracked quests as the quest log reads them, or null without a quest log. Rebuilt only when the
    /// quests, the book, the bag or a faked quest changed.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<Calrivan.Client.Hud.TrackedQuestView>? Tracker(
        IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        Calrivan.Client.Ui.Quests.QuestLogPart? log = _context?.Service<Calrivan.Client.Ui.Quests.QuestLogPart>();
        if (log is null)
            return null;
        // The bag is what a turn-in reads; a pick-up or a drop changes what the reader says without a
        // quest packet.
        System.ValueTuple<long, int, int, int> seen = (_host?.Client?.QuestReceived ?? 0, log.Book.Version,
            _host?.Client?.BagUpdates ?? 0, FakeVersion);
        if (_tracker == null || seen != _trackerSeen)
        {
            _tracker = TrackerViews(log, rows);
            _trackerSeen = seen;
        }
        return _tracker;
    }

    /// <summary>Each tracked quest as the quest log reads it: its title, its current line, and each
    /// objective with whether its way is met.</summary>
    private static System.Collections.Generic.List<Calrivan.Client.Hud.TrackedQuestView> TrackerViews(
        Calrivan.Client.Ui.Quests.QuestLogPart log, System.Collections.Generic.IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        var list = new System.Collections.Generic.List<Calrivan.Client.Hud.TrackedQuestView>();
        Calrivan.Client.Ui.Quests.Model.QuestText? text = log.Text();
        // Without quest text the tracker is empty rather than null, so the caller still takes the
        // tracker branch.
        if (text is null)
            return list;
        foreach (uint quest in log.Book.Tracked(rows))
        {
            // A tracked quest with no row is skipped.
            if (!rows.TryGetValue(quest, out QuestRowEntry row))
                continue;
            var defs = log.Book.Defs;
            foreach (QuestDef quest_ in defs)
            {
                if (quest_.Hash != quest)
                    continue;
                Calrivan.Client.Ui.Quests.Model.QuestEntry entry = Calrivan.Client.Ui.Quests.Model.QuestBook.Entry(quest_, row, text);
                System.Collections.Generic.List<(string Text, bool Met)> objectives = new();
                // A lone objective ending in ')' is still listed beneath the quest's line.
                if (entry.Ways is [{ Objectives: [var one] }] && !one.EndsWith(')'))
                {
                    // A single plain objective: the quest's line already says it, so none are listed.
                    list.Add(new Calrivan.Client.Hud.TrackedQuestView(entry.Title, entry.Now, objectives));
                    continue;
                }
                for (int w = 0; w < entry.Ways.Count; w++)
                    for (int i = 0; i < entry.Ways[w].Objectives.Count; i++)
                        objectives.Add(((w > 0 && i == 0 ? text.T("ui.quests.way.or") + " " : "")
                            + entry.Ways[w].Objectives[i], entry.Ways[w].Met));
                list.Add(new Calrivan.Client.Hud.TrackedQuestView(entry.Title, entry.Now, objectives));
            }
        }
        return list;
    }

    /// <summary>The quest to name: the quest log's pick first, else the first line the quests give.
    /// Null when that quest has no line.</summary>
    private ObjectiveFromQuests.Line? TopLine(IReadOnlyDictionary<uint, QuestRowEntry> rows)
    {
        uint? focus = _context?.Service<Calrivan.Client.Ui.Quests.QuestLogPart>()?.LineQuest(rows)
            ?? ObjectiveFromQuests.From(rows, Quests.QuestContent.Quests)?.Quest;
        // The line must belong to the focused quest itself. A line for some other quest counts as
        // none, and the objective is hidden.
        return focus is { } q && ObjectiveFromQuests.From(rows, Quests.QuestContent.Quests, q) is { Quest: var quest } line
            && quest == q ? line : null;
    }

    /// <summary>Hides the objective line and its pins on the minimap and the region map.</summary>
    private void HideObjective(Calrivan.Client.Ui.Map.Minimap? minimap)
    {
        Objective!.Visible = false;
        if (minimap != null)
            minimap.Objective = null;
        if (_regionMap?.Screen is { } r)
            r.Canvas.Objective = null;
        // Forgetting the place makes the next AimAt rebuild the target and its pins, even for the
        // same place.
        _targetPlace = null;
    }

    private string? _arrivalWaiting;

    private string? _targetPlace;

    /// <summary>Aims the target at a place: its exact position when one is mapped, else its cell on the
    /// region map; a place in neither clears the target.</summary>
    private void AimAt(string place, string text)
    {
        // Same place and same localized name: the target is unchanged, so ExactMm's content scan
        // and the map pins are skipped.
        if (_targetPlace == place && Target is { } t && t.Name == T(text))
            return;
        _targetPlace = place;
        // An exact position wins over the region-map cell.
        if (ExactMm(place) is { } m)
            Target = new MapBody(m.X, m.Y, T(text), 0, "");
        else if (_regionMap?.Layout?.Place(place) is { } p)
        {
            var cell = _regionMap.Space.MmOf(p.Cell);
            Target = new MapBody(cell.X, cell.Y, T(text), 0, "");
        }
        else
        {
            Target = null;
            return;
        }
        if (Target is { } target && _regionMap?.Screen is { } r)
            r.Canvas.Objective = _regionMap.Space.CellOf(target.X, target.Y);
    }

    private string T(string s) => _text?.Get(s) ?? s;
}

/// <summary>
/// Calls the given action once per frame.
/// </summary>
public partial class OnboardingTicker : Node
{
    private readonly System.Action<double> _tick;

    // Godot creates nodes through the parameterless constructor.
    public OnboardingTicker() : this(_ => { }) { }
    public OnboardingTicker(System.Action<double> tick) => _tick = tick;
    public override void _Process(double delta) => _tick(delta);
}
