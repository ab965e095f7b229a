using System;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.World;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.FishLog;

/// <summary>The fish log: the fish catalogue window, opened from a hotkey or the pause menu and refreshed
/// while open whenever the host sends a new catalogue. A small holder node under ScreenRoot drives the
/// per-frame watch.</summary>
public sealed class FishLogPart : ILaunchPart
{
    private WindowController? _windows;
    private ILocalizer? _text;
    private WindowHotkeys? _keys;
    private NetSimHost? _host;
    private Node? _holder;

    public string Id => "ui.fishlog";

    public int Order => 947;

    /// <summary>The open catalogue window (null while closed). Tests read its Frame and StateText.</summary>
    public FishLogWindow? Window { get; private set; }

    /// <summary>Test hook: the catalogue reads these lines instead of the client's.</summary>
    public FishLogLine[]? TestLines { get; set; }

    /// <summary>
    /// Minus one until the first open; Toggle resets it to the host's count, so this start value
    /// never triggers a refresh.
    /// </summary>
    private long _logsSeen = -1;

    /// <summary>The lines the catalogue shows: the test hook, else the host's last packet, else empty.</summary>
    private FishLogLine[] Lines => TestLines ?? _host?.Client?.FishLog ?? [];

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        // Without any of these services the part stays inert: no hotkey, holder, menu entry or
        // Provide.
        if (_windows is null || _text is null || _keys is null)
            return;
        // Only played sessions read the host; otherwise Lines falls back to the test hook or
        // empty, and the arrival count stays 0.
        _host = context.Played ? context.Service<NetSimHost>() : null;
        _keys.Bind("interfaceFishLog", Toggle);
        _holder = new FishLogHolder(Tick)
        {
            Name = "FishLogHolder",
            State = StateText,
        };
        context.ScreenRoot.AddChild(_holder);
        // The pause menu's FishLog entry: close the menu, open the catalogue.
        context.Service<PauseMenu>()?.AddEntry("FishLog", _text.Get("ui.fishlog.menu"), () =>
        {
            // The menu closes first, so the catalogue is not opened underneath it.
            context.Service<PauseMenu>()?.Close();
            Toggle();
        });
        context.Provide(this);
    }

    public void Detach()
    {
        _keys?.Unbind("interfaceFishLog");
        Window?.Frame?.Close();
        if (_holder is not null && GodotObject.IsInstanceValid(_holder)) _holder.QueueFree();
        _holder = null;
        // With the controller cleared, a hotkey or menu press after Detach is a no-op.
        _windows = null;
    }

    /// <summary>Open/close the catalogue. Without a window controller or localizer the key is a no-op.</summary>
    public void Toggle()
    {
        if (_windows is null || _text is null) return;
        // A second press while open closes instead of stacking another window.
        if (Window?.Frame is { IsOpen: true } open) { open.Close(); return; }
        var window = new FishLogWindow(FishLogModel.Shipped(Lines), _text);
        // The window's own close request goes through its frame, so the Closing handler below
        // still runs.
        window.Closed += () => window.Frame?.Close();
        Window = window;
        // Record the count at open, so Tick does not rebuild the lines just built from the same
        // data.
        _logsSeen = _host?.Client?.FishLogs ?? 0;
        _windows.SpawnContent(window).Closing += () =>
        {
            // Only clear Window if it is still this one, so a late Closing from an older window
            // cannot null a newer one.
            if (ReferenceEquals(Window, window)) Window = null;
        };
    }

    private void Tick()
    {
        var seen = _host?.Client?.FishLogs ?? 0;
        // Refresh only while open and when the count moved. While closed the count is left alone,
        // and the next Toggle re-reads it.
        if (seen == _logsSeen || Window?.Frame is not { IsOpen: true }) return;
        _logsSeen = seen;
        Window.Show(FishLogModel.Shipped(Lines));
    }

    public string StateText() => $"open={(Window?.Frame is { IsOpen: true } ? 1 : 0)} {Window?.StateText()}";
}

/// <summary>The record boards: one notice-board model per records board in the world, and a window that
/// mirrors the host's last FishBoardPacket when one arrives.</summary>
public sealed class RecordsBoardPart : ILaunchPart
{
    private readonly System.Collections.Generic.List<Node3D> _props = [];
    private WindowController? _windows;
    private ILocalizer? _text;
    private NetSimHost? _host;
    private Node? _holder;
    /// <summary>
    /// Minus one differs from any count, including the test hook's starting 0, so the first packet
    /// seen opens the board.
    /// </summary>
    private long _seen = -1;
    private FishBoardPacket? _test;
    private long _testSets;

    public string Id => "ui.records";

    public int Order => 948;

    /// <summary>The open board (null while closed). Tests read its Frame and StateText.</summary>
    public RecordsBoardWindow? Window { get; private set; }

    /// <summary>Test hook: the board reads this instead of the client's last packet (setting it marks an
    /// arrival).</summary>
    public FishBoardPacket? Test
    {
        get => _test;
        // Every set counts as an arrival, even re-setting the same packet or null.
        set { _test = value; _testSets++; }
    }

    public void Attach(ClientContext context)
    {
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        if (_windows is null || _text is null)
            return;
        _host = context.Played ? context.Service<NetSimHost>() : null;
        // Boards are placed only in played sessions that have a world.
        if (context.Played && context.World is { } world) PlaceBoards(world);
        _holder = new FishLogHolder(Tick) { Name = "RecordsHolder", State = StateText };
        context.ScreenRoot.AddChild(_holder);
        context.Provide(this);
    }

    public void Detach()
    {
        Window?.Frame?.Close();
        foreach (var model in _props)
            if (GodotObject.IsInstanceValid(model))
                model.QueueFree();
        _props.Clear();
        if (_holder is not null && GodotObject.IsInstanceValid(_holder)) _holder.QueueFree();
        _holder = null;
        _windows = null;
    }

    /// <summary>Places a notice-board model at each records board's spot, raised to the ground when the
    /// scene provides a ground height.</summary>
    private void PlaceBoards(Node3D world)
    {
        if (CozyScene.Of(world) is not { } scene) return;
        var ground = scene.GroundHeight();
        foreach (var def in Calrivan.World.HgContent.Shipped.All<FishBoardDef>("skills"))
        {
            // A missing model stops placement for the remaining boards, and ones already placed
            // stay.
            if (scene.Model("notice_board") is not { } model) return;
            var spot = Net.WorldSpace.ToScene(def.X, def.Y);
            // The ground function takes scene X and Z and returns the height at that spot.
            model.Position = ground is null ? spot : new Vector3(spot.X, ground(spot.X, spot.Z), spot.Z);
            model.Name = "RecordsBoard";
            model.SetMeta("model", "records_board");
            world.AddChild(model);
            _props.Add(model);
        }
    }

    public int Props => _props.Count;

    /// <summary>Mirror + watch: a new packet (client or test hook) opens the board or replaces the open
    /// board's lines; the absence of one closes it.</summary>
    private void Tick()
    {
        if (_windows is null || _text is null) return;
        var packet = Test ?? _host?.Client?.FishBoard;
        // When a host client exists its counter decides arrivals; test-hook sets count only
        // otherwise.
        var sets = _host?.Client?.FishBoards ?? _testSets;
        // No packet means nothing to mirror, so an open board is closed.
        if (packet is not { } board)
        {
            if (Window?.Frame is { IsOpen: true } noneOpen) noneOpen.Close();
            return;
        }
        if (Window?.Frame is { IsOpen: true })
        {
            // An open board reloads only on a new arrival, and _seen always follows the count.
            if (sets != _seen) Window.Show(board);
            _seen = sets;
            return;
        }
        // A board closed by hand stays closed until a new arrival, instead of reopening from the
        // same packet.
        if (sets == _seen) return;
        _seen = sets;
        var window = new RecordsBoardWindow(board, _text);
        window.Closed += () => window.Frame?.Close();
        Window = window;
        _windows.SpawnContent(window).Closing += () =>
        {
            if (ReferenceEquals(Window, window)) Window = null;
            // Closing drops the client's board and the test packet, so the next Tick sees no
            // packet.
            _host?.Client?.CloseFishBoard();
            _test = null;
        };
    }

    public string StateText() => $"open={(Window?.Frame is { IsOpen: true } ? 1 : 0)} props={_props.Count} {Window?.StateText()}";
}

/// <summary>A plain holder node: forwards each frame to a Tick action and exposes a State for the state
/// dump.</summary>
public partial class FishLogHolder : Node
{
    private readonly System.Action _tick;

    /// <summary>
    /// Parameterless form for engine-created instances; it ticks nothing.
    /// </summary>
    public FishLogHolder() : this(static () => { }) { }

    /// <summary>Supplies the state text for the dump.</summary>
    public System.Func<string> State { get; init; } = static () => "";

    public FishLogHolder(System.Action tick) => _tick = tick;

    public override void _Process(double delta) => _tick();

    public string StateText() => State();
}
