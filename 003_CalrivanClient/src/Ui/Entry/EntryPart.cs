/*
 * Wires the mission-entry HUD into the client. A launch part, registered when the module loads,
 * builds an EntryModel from the net host. It reacts to the model's events by spawning windows for
 * run setup, the ready check, the kit rack, the run board and the trinket niche. Tick, handed to
 * the holder node as the per-frame scan, polls the model and finds the door or authored station
 * within reach. It then shows a keycap prompt pill and fires Interact on the interact key's press
 * edge. Each window property is cleared by that window's Closing handler, and Detach unsubscribes
 * and closes them all.
 */
using System;
using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Audio;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Descent;
using Calrivan.Client.Ui.Party;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.World;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Entry;

/// <summary>Registers the mission flow's HUD (FLOW §2 is the design).</summary>
internal static class EntryLaunchParts
{
    /// <summary>
    /// Runs automatically when the module initialises, so the part sits in the catalog without any
    /// explicit registration call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() =>
        LaunchPartCatalog.Register("ui.entry", () => new EntryPart());
}

/// <summary>
/// The flow's client presence: waits on <c>EntryModel</c> and opens the run-setup screen
/// (<c>EntryScreen</c>) on the first server info (FLOW §3.2), the ready check
/// (<c>ReadyCheckDialog</c>), and the door prompt.
/// </summary>
public sealed class EntryPart : ILaunchPart
{
    public string Id => "ui.entry";
    public int Order => 944;

    /// <summary>How long a finished check's result stays shown (FLOW §3.3).</summary>
    public const int OutcomeShownMs = 3000;

    public EntryModel Model { get; private set; }
    public EntryScreen Screen { get; private set; }
    public ReadyCheckDialog Dialog { get; private set; }
    public EntryDoorView Door { get; private set; }

    /// <summary>The interactable the player is in reach of, if any (§2.3).</summary>
    public string Station { get; private set; }

    /// <summary>The kit rack the player is touching.</summary>
    public const string KitRackKey = "kit_rack";

    /// <summary>The run board the player is touching.</summary>
    public const string RunBoardKey = "run_board";

    /// <summary>The trinket niche the player is touching.</summary>
    public const string TrinketNicheKey = "trinket_niche";

    public KitRackWindow RackWindow { get; private set; }

    public RunBoardWindow BoardWindow { get; private set; }

    public TrinketNicheWindow NicheWindow { get; private set; }

    public void Attach(ClientContext context)
    {
        // Outside a played session nothing is built, Model stays null, and Tick, the window
        // openers and the check hooks all return without effect.
        if (!context.Played) return;

        // The as-cast yields null for any other IWindowController implementation, which ends
        // attach at the next check.
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        var host = context.Service<NetSimHost>();
        if (_windows == null || _text == null || host == null) return;
        _keys = context.Keys;
        _locks = context.Locks;
        // These services are fetched through delegates on each call, so a service provided after
        // attach is still found.
        _uiMode = () => context.Service<UiInputMode>();
        // Null when there is no world view or no own position; StationInReach treats that as
        // nothing in reach.
        _own = () => context.Service<NetWorldView>()?.OwnPosition;
        foreach (var key in new[] { KitRackKey, RunBoardKey, TrinketNicheKey })
        {
            // A station is kept only if the scene gives "p" with exactly two values (x, z) and
            // "reach" with exactly one radius. A missing scene or a malformed key is skipped
            // silently, so no prompt ever appears for it.
            var numbers = CozyScene.Of(context.World)?.LayerNumbers(key);
            if (numbers != null && numbers.TryGetValue("p", out var p) && p.Length == 2
                && numbers.TryGetValue("reach", out var reach) && reach.Length == 1)
            {
                _stations.Add((key, p[0], p[1], reach[0]));
            }
        }
        // Both read the host's current client on every call; the check hooks may later replace
        // them with fixed packets.
        _board = () => host.Client?.RunBoard;
        _trinkets = () => host.Client?.Trinkets;
        _toasts = context.Service<ISystemNotifications>();
        _toss = new WellToss(context.World, () => context.Service<GameAudioPart>()?.Sfx, _toasts, _text);

        Model = new EntryModel(() => host.Client, () => host.NowMs, _text.Get("ui.entry.you"), _text.Get("ui.entry.no_name"));
        // These three subscriptions are undone in Detach.
        Model.InfoArrived += OpenScreen;
        Model.CheckStarted += OpenDialog;
        Model.Changed += OnChanged;

        _canvas = new CanvasLayer { Name = "EntryHud", Layer = 50 };
        var holder = new EntryHudHolder(Tick)
        {
            Name = "EntryHudHolder",
            State = StateText,
            ShowWell = ShowWellForChecks,
            WellCheck = WellCheckForChecks,
            ShowRack = ShowKitRackForChecks,
            ShowBoard = ShowRunBoardForChecks,
            ShowNiche = ShowTrinketNicheForChecks,
        };
        holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _pill = new PanelContainer { Name = "DoorPill", Visible = false };
        _pill.MouseFilter = Control.MouseFilterEnum.Ignore;
        _pill.AddThemeStyleboxOverride("panel", PlayerHud.PlateBox(10, 5));
        _pill.SetAnchorsPreset(Control.LayoutPreset.CenterBottom);
        _pill.GrowHorizontal = Control.GrowDirection.Both;
        _pill.GrowVertical = Control.GrowDirection.Begin;
        // Both offsets are equal, so the pill grows upward from its bottom-centre anchor and sits
        // PromptLine pixels above the bottom edge. Tick reapplies this each frame, so a changed
        // PromptLine is picked up.
        _pill.OffsetBottom = _pill.OffsetTop = -PlayerHud.PromptLine;
        _pill.AddToGroup("hud_dock_fit");
        var row = new HBoxContainer { Name = "Row", MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 8);
        var keycap = new PanelContainer
        {
            Name = "Keycap",
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        var box = new StyleBoxFlat { BgColor = PlayerHud.Cream, BorderColor = PlayerHud.Outline };
        box.SetCornerRadiusAll(5);
        box.SetBorderWidthAll(1);
        box.BorderWidthBottom = 3;
        box.ContentMarginLeft = box.ContentMarginRight = 7;
        box.ContentMarginTop = 1;
        box.ContentMarginBottom = 2;
        keycap.AddThemeStyleboxOverride("panel", box);
        _key = new Label
        {
            Name = "Key",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _key.AddThemeColorOverride("font_color", PlayerHud.Outline);
        _key.AddThemeFontSizeOverride("font_size", 13);
        keycap.AddChild(_key);
        row.AddChild(keycap);
        _prompt = new Label
        {
            Name = "DoorPrompt",
            VerticalAlignment = VerticalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _prompt.AddThemeColorOverride("font_color", PlayerHud.Cream);
        _prompt.AddThemeFontSizeOverride("font_size", 15);
        row.AddChild(_prompt);
        _pill.AddChild(row);
        holder.AddChild(_pill);
        _canvas.AddChild(holder);
        context.ScreenRoot.AddChild(_canvas);
        // Provided last, so other parts only find this part once its HUD exists.
        context.Provide<EntryPart>(this);
    }

    public void Detach()
    {
        // Model is null when attach bailed out early, so handlers are only removed when they were
        // added.
        if (Model != null)
        {
            Model.InfoArrived -= OpenScreen;
            Model.CheckStarted -= OpenDialog;
            Model.Changed -= OnChanged;
        }
        // Closing a frame may run its Closing handler, which nulls the matching property; the
        // explicit nulls below also cover windows whose frame was missing.
        Screen?.Frame?.Close();
        Dialog?.Frame?.Close();
        RackWindow?.Frame?.Close();
        BoardWindow?.Frame?.Close();
        NicheWindow?.Frame?.Close();
        // IsInstanceValid avoids queueing a canvas that has already been freed.
        if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
        Screen = null;
        Dialog = null;
        RackWindow = null;
        BoardWindow = null;
        NicheWindow = null;
        _windows = null;
    }

    /// <summary>
    /// Debug summary: each window reports 1 while its frame is open and 0 otherwise, and "-" stands
    /// for no door or station. The model's own state text is appended, e.g. "door=-
    /// station=kit_rack screen=0 ... tosses=2 ...".
    /// </summary>
    public string StateText() =>
        $"door={Door?.DoorId ?? "-"} station={Station ?? "-"} screen={(Screen?.Frame?.IsOpen == true ? 1 : 0)} dialog={(Dialog?.Frame?.IsOpen == true ? 1 : 0)} kit_rack={(RackWindow?.Frame?.IsOpen == true ? 1 : 0)} run_board={(BoardWindow?.Frame?.IsOpen == true ? 1 : 0)} trinket_niche={(NicheWindow?.Frame?.IsOpen == true ? 1 : 0)} tosses={_toss?.Count ?? 0} {Model?.StateText()}";

    public void ShowKitRackForChecks()
    {
        OpenRack();
    }

    public void ShowRunBoardForChecks(RunBoardPacket? board = null)
    {
        // A supplied packet pins _board to that value for the rest of the session, replacing the
        // live read from the host.
        if (board is { } value) _board = () => value;
        OpenBoard();
    }

    public void ShowTrinketNicheForChecks(TrinketsPacket? trinkets = null)
    {
        // Same pinning as the board hook, for the trinket packet.
        if (trinkets is { } value) _trinkets = () => value;
        OpenNiche();
    }

    public void ShowWellForChecks() => Model?.ShowForChecks(EntryDoorView.Well);

    /// <summary>
    /// Passes a time 30000 ms past the model's clock along with the well door.
    /// </summary>
    public void WellCheckForChecks() =>
        Model?.CheckForChecks(EntryDoorView.Well, Model.NowMs + 30000);

    /// <summary>Check-host entry for the same authored trigger as the E prompt.</summary>
    public bool UseDoor() => Door is { } door && Model != null && Model.UseDoor(door);

    /// <summary>
    /// First interactable whose radius covers the player, or null (§2.3). Flat distance
    /// on X and Z.
    /// </summary>
    private string StationInReach()
    {
        // Returns null when there is no position, no model, or the player is already inside.
        if (_own.Invoke() is not { } p || Model is not { Inside: false }) return null;
        foreach (var (name, x, z, reach) in _stations)
        {
            // Compares squared distances on X and Z only, so height is ignored. For example, a
            // player at (3, 4) with a station at (0, 0) and reach 5 gives 9 + 16 = 25 <= 25, which
            // is in reach. Where radii overlap, the first listed station wins.
            if ((p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z) <= reach * reach) return name;
        }
        return null;
    }

    /// <summary>The cheap per-frame scan: label and prompt only we write, then the dialog.</summary>
    public void Tick()
    {
        if (Model == null || _text == null) return;
        Model.Poll();
        Door = Model.DoorInReach();
        // Doors take priority: stations are only scanned when no door is in reach.
        Station = Door == null ? StationInReach() : null;
        // Prompt and key press are suppressed while game input is locked, the UI has focus, or the
        // setup screen, rack, board or niche window is open.
        var inputFree = _locks?.GameInput is not { IsLocked: true }
            && _uiMode() is not { UiHasFocus: true }
            && Screen == null && RackWindow == null && BoardWindow == null && NicheWindow == null;
        if (_pill != null) _pill.OffsetBottom = _pill.OffsetTop = -PlayerHud.PromptLine;
        if (_prompt != null && _pill != null && _key != null)
        {
            _pill.Visible = (Door != null || Station != null) && inputFree;
            if (_pill.Visible)
            {
                // Falls back to "E" when the registry is missing or returns null.
                _key.Text = _keys?.KeyDisplayName("generalInteract") ?? "E";
                // A station uses "ui.<station>.prompt", a descent door uses the well prompt, and
                // any other door uses the generic prompt filled with the dungeon's localized name.
                _prompt.Text = Door == null ? _text.Get("ui." + Station + ".prompt") : Door.IsDescent
                    ? _text.Get("ui.entry.prompt_well")
                    : _text.Get("ui.entry.prompt", _text.Get("dungeon." + Door.DungeonId + ".name"));
            }
        }
        var interactDown = _keys?.IsDown("generalInteract") ?? false;
        // Only the press edge counts, so holding the key does not re-trigger Interact each frame.
        // The key state is recorded even while input is blocked, so releasing a blocked press does
        // not fire later.
        if (interactDown && !_interactWasDown && inputFree) Interact();
        _interactWasDown = interactDown;
        TickDialog();
        TickTrinkets();
    }

    /// <summary>What the key press does now, if anything (§2.3).</summary>
    private void Interact()
    {
        // Follows the same priority as the prompt: a door first, then the three station keys. With
        // no station in reach it does nothing.
        if (Door != null) { UseDoor(); return; }
        if (Station == KitRackKey) { OpenRack(); return; }
        if (Station == RunBoardKey) { OpenBoard(); return; }
        if (Station == TrinketNicheKey) OpenNiche();
    }

    /// <summary>A pickup just landed in the player's niche — say what (§7.3).</summary>
    private void TickTrinkets()
    {
        TrinketsPacket? now = _trinkets();
        // Compares packet values, so toasts fire only when the packet changes, not every frame.
        if (Nullable.Equals(now, _trinketsSeen))
        {
            return;
        }
        // The new packet is remembered before the checks below, so a packet with nothing found is
        // not re-examined next frame.
        _trinketsSeen = now;
        if (!(now is TrinketsPacket seen) || seen.Found == 0 || _text == null || _toasts == null)
        {
            return;
        }
        for (var i = 0; i < DescentTrinkets.Ids.Count; i++)
        {
            // Found is a bitmask indexed like DescentTrinkets.Ids. For example, Found = 5 sets
            // bits 0 and 2, which gives two toasts, for Ids[0] and Ids[2]. Bits beyond the list's
            // count are ignored.
            if ((seen.Found & (1UL << i)) != 0)
            {
                _toasts.Show(_text.Get("ui.trinket.found", _text.Get("trinket." + DescentTrinkets.Ids[i] + ".name")));
            }
        }
    }

    private void TickDialog()
    {
        var current = Model.Current;
        // While there is no check, or it is still open, the timer resets, so the next outcome
        // starts a fresh count.
        if (current == null || current.Outcome == ReadyOutcome.Open)
        {
            _endedAtMs = -1;
            return;
        }
        if (_endedAtMs < 0) _endedAtMs = Model.NowMs;
        // A finished check is dismissed when no dialog is up, when OutcomeShownMs has passed since
        // the outcome was first seen, or when the player is inside. For example, an outcome first
        // seen at 10000 ms clears at 13000 ms. ClearCheck keeps this branch from repeating.
        if (Dialog == null || Model.NowMs - _endedAtMs >= OutcomeShownMs || Model.Inside)
        {
            SetScreenShown(true);
            Dialog?.Frame?.Close();
            Dialog = null;
            _endedAtMs = -1;
            Model.ClearCheck();
        }
    }

    /// <summary>Open the run-setup screen the model's first server info asks for (FLOW §3.2).</summary>
    private void OpenScreen()
    {
        if (_windows == null || _text == null || Model == null) return;
        // An already open screen is kept, so repeated info events never stack screens.
        if (Screen?.Frame is { IsOpen: true }) return;
        var screen = new EntryScreen(Model, _text);
        // A toss travels from the player's current position to the well's scene point.
        screen.Tossed += () => _toss?.Toss(_own(), WorldSpace.ToScene(EntryDoorView.Well.X, EntryDoorView.Well.Y));
        Screen = screen;
        // The identity check stops a late Closing from an older screen clearing a newer one;
        // OpenDialog and OpenRack through OpenNiche use the same pattern.
        _windows.SpawnContent(screen).Closing += () => { if (Screen == screen) Screen = null; };
    }

    private void OpenDialog()
    {
        if (_windows == null || _text == null || Model == null) return;
        // Any dialog still up is closed before the new one replaces it.
        Dialog?.Frame?.Close();
        KitPicker wellPicker = null;
        // Only well checks get a kit picker, wired straight to the model's PickKit.
        if (Model.CheckIsWell)
        {
            wellPicker = new KitPicker(_text, Model.Kit);
            wellPicker.Picked += Model.PickKit;
        }
        var dialog = new ReadyCheckDialog(_text, Model, wellPicker);
        Dialog = dialog;
        // The setup screen stays hidden for the dialog's lifetime; the Closing handler below or
        // TickDialog shows it again.
        SetScreenShown(false);
        _windows.SpawnContent(dialog).Closing += () =>
        {
            if (Dialog == dialog) Dialog = null;
            SetScreenShown(true);
        };
    }

    private void OpenRack()
    {
        if (_windows == null || _text == null || Model == null) return;
        if (RackWindow?.Frame is { IsOpen: true }) return;
        var rack = new KitRackWindow(Model, _text);
        RackWindow = rack;
        _windows.SpawnContent(rack).Closing += () => { if (RackWindow == rack) RackWindow = null; };
    }

    private void OpenBoard()
    {
        // The board needs no model. The delegate itself is passed rather than its value, so the
        // window keeps seeing newer packets.
        if (_windows == null || _text == null) return;
        if (BoardWindow?.Frame is { IsOpen: true }) return;
        var board = new RunBoardWindow(_board, _text);
        BoardWindow = board;
        _windows.SpawnContent(board).Closing += () => { if (BoardWindow == board) BoardWindow = null; };
    }

    private void OpenNiche()
    {
        if (_windows == null || _text == null) return;
        if (NicheWindow?.Frame is { IsOpen: true }) return;
        // Owned reads as 0 while no trinket packet exists.
        var niche = new TrinketNicheWindow(() => _trinkets() is TrinketsPacket t ? t.Owned : 0, _text);
        NicheWindow = niche;
        _windows.SpawnContent(niche).Closing += () => { if (NicheWindow == niche) NicheWindow = null; };
    }

    /// <summary>Hide the setup screen behind the dialog so only one card is up at a time.</summary>
    private void SetScreenShown(bool shown)
    {
        // Visibility is only touched while the frame is a live Control.
        if (Screen?.Frame is Control control && GodotObject.IsInstanceValid(control)) control.Visible = shown;
    }

    private void OnChanged()
    {
        // Once inside, the setup screen no longer applies (§3.2).
        if (Model is { Inside: true } && Screen?.Frame is { IsOpen: true } windows) windows.Close();
    }

    private WindowController _windows;
    private ILocalizer _text;
    private IKeyMappingRegistry _keys;
    private IGameLocks _locks;
    private CanvasLayer _canvas;
    private PanelContainer _pill;
    private Label _key;
    private Label _prompt;
    private bool _interactWasDown;
    private TrinketsPacket? _trinketsSeen;
    private ISystemNotifications _toasts;
    private WellToss _toss;
    /// <summary>
    /// Non-null default delegates let calls made before Attach, or after a failed Attach, run
    /// without a null delegate.
    /// </summary>
    private Func<UiInputMode> _uiMode = () => null;
    private System.Func<System.Nullable<Vector3>> _own = () => default(System.Nullable<Vector3>);
    private Func<RunBoardPacket?> _board = () => null;
    private Func<TrinketsPacket?> _trinkets = () => null;
    /// <summary>
    /// Filled in the key order used in Attach (kit rack, run board, trinket niche), which decides
    /// which station wins on overlap.
    /// </summary>
    private readonly System.Collections.Generic.List<(string Name, float X, float Z, float Reach)> _stations = new();
    /// <summary>
    /// -1 means no finished check is being timed.
    /// </summary>
    private long _endedAtMs = -1;
}
