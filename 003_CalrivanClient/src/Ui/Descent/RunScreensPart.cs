using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Instance;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Client.Ui.Map;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Descent;

/// <summary>The Descent's overlay parts: the run HUD, the camp window, the run-end card and the
/// stair vote. They launch with the world as <c>ui.descent</c> and sit on their own
/// <see cref="CanvasLayer"/> (49).
///
/// They draw from the wire, never the engine: the run, its objective, the camp and the run's end
/// as the client last heard them.</summary>
public sealed class RunScreensPart : ILaunchPart
{
    public string Id => "ui.descent";

    public int Order => 949;

    public RunHud Hud { get; private set; }
    public CampWindow Camp { get; private set; }
    public RunEndWindow End { get; private set; }
    /// <summary>The vote card's own slot on the HUD layer.</summary>
    public Control VoteSlot { get; private set; }

    /// <summary>Stand-ins for the wire's packets, for scripted screenshots.</summary>
    public RunStatePacket? FakeRun { get; set; }
    public ObjectivePacket? FakeObjective { get; set; }
    public RunCampPacket? FakeCamp { get; set; }

    public void Attach(ClientContext context)
    {
        // With no run to show, nothing is built. Hud stays null and Tick does nothing.
        if (!context.Played) return;           // a piece of art has no run on it
        _windows = context.Service<IWindowController>() as WindowController;
        _text = context.Service<ILocalizer>();
        _host = context.Service<NetSimHost>();
        // If a service is missing, the part stays unbuilt the same way.
        if (_windows is null || _text is null || _host is null) return;
        _context = context;
        _actions = new SessionCampActions(this);

        _canvas = new CanvasLayer { Name = "RunHudLayer", Layer = 49 };
        Hud = new RunHud(_text);
        _canvas.AddChild(Hud);
        // Ignore lets clicks pass through the full-screen slot to what lies beneath.
        VoteSlot = new Control { Name = "VoteSlot", MouseFilter = Control.MouseFilterEnum.Ignore };
        VoteSlot.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _canvas.AddChild(VoteSlot);
        AttachVote(context);
        _holder = new RunScreensHolder(this) { Name = "RunScreensHolder" };
        _canvas.AddChild(_holder);
        context.ScreenRoot.AddChild(_canvas);

        // Loot effects from the wire, drawn in the world.
        _fx = new ModifierFxView(
            (x, z) => context.Service<NetWorldView>()?.GroundHeight(x, z) ?? 0f);
        context.World.AddChild(_fx);

        // The pause menu's camp entry, shown only while a camp is open.
        context.Service<PauseMenu>()?.AddEntry("Camp", _text.Get("descent.camp.menu"), () =>
        {
            // The pause menu closes before the camp window opens over it.
            context.Service<PauseMenu>()?.Close();
            OpenCamp();
        }, () => CampNow() is { Open: true });
        context.Provide(this);
    }

    public void Detach()
    {
        Camp?.Frame?.Close();
        End?.Frame?.Close();
        // Checked first, since the node may already be freed along with its parent.
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        if (_fx is not null && GodotObject.IsInstanceValid(_fx)) _fx.QueueFree();
        DetachVote();
        _canvas = null;
        _fx = null;
        _windows = null;
    }

    // --- the wire ---

    /// <summary>The real client, null until the sim host is up. The one place these views read
    /// the connection through - FakeRun/FakeObjective/FakeCamp stand in for its packets.</summary>
    internal GameClient? Client => _host?.Client;

    RunStatePacket? Run => FakeRun ?? Client?.RunState;
    RunCampPacket? CampPacket => FakeCamp ?? Client?.RunCamp;
    ObjectivePacket? Objective => FakeObjective ?? Client?.Objective;

    /// <summary>The camp's view of the wire.</summary>
    public CampView? CampNow() =>
        CampRules.Of(CampPacket, Run);

    // --- what the probe reads ---

    public string StateText()
    {
        // The probe reads one line of space and bar separated facts. Absent parts report defaults
        // such as run=0.
        return $"{Hud?.StateText() ?? "run=0"} | camp_window={(Camp?.Frame?.IsOpen == true ? 1 : 0)} {Camp?.StateText() ?? CampRules.StateText(CampNow())} | end_window={(End?.Frame?.IsOpen == true ? 1 : 0)} {End?.StateText() ?? ""} | {_fx?.StateText() ?? ""} | {VoteStateText()} | map_pings={Minimap()?.Pings.Count ?? 0} pings_drawn={Minimap()?.PingsDrawn ?? 0}";
    }

    // --- open/close ---

    /// <summary>Opens the camp window while a camp is open; does nothing if it is already showing.</summary>
    public void OpenCamp()
    {
        if (_windows is null || _text is null || _actions is null) return;
        if (CampNow() is not { Open: true } camp) return;
        if (Camp?.Frame?.IsOpen == true) return;
        // A forced camp gets actions that act on the holder and send nothing over the wire.
        var holder = FakeCamp is not null && _holder is not null ? new FakeCampActions(this, _holder) : _actions;
        var window = new CampWindow(_text, holder);
        Camp = window;
        // Cleared so the first tick after opening redraws once and then redraws only on change.
        _campShown = "";
        window.Show(camp);
        // Whoever closed it (the bar's close, Esc in the shell), parked is not open.
        _windows.SpawnContent(window, null, true).Closing += () =>
        {
            // Only clears if this is still the current window, so a newer window opened before
            // this one's close is not dropped.
            if (Camp == window) Camp = null;
        };
    }

    /// <summary>Opens the run-end card, replacing any card already shown.</summary>
    public void ShowEnd(RunEndView end)
    {
        if (_windows is null || _text is null) return;
        // The old card's Closing handler fires here, and the End == window check in it keeps the
        // new card from being cleared.
        End?.Frame?.Close();
        var window = new RunEndWindow(_text, end);
        End = window;
        _windows.SpawnContent(window, null, true).Closing += () =>
        {
            // Same guard as the camp window: a newer card must survive the old card's close.
            if (End == window) End = null;
        };
    }

    // --- the per-frame beams ---

    /// <summary>Per frame: the HUD and the camp draw their packets (cheaply, on change), the
    /// world's loot effects expire, and the run's end is noticed.</summary>
    public void Tick(double delta)
    {
        if (Hud is null || _host is null) return;
        var client = Client;
        var run = Run;
        // Server time reads 0 until the clock has synced.
        var serverMs = client is { ClockReady: true } ? client.ServerTimeEstimate(_host.NowMs) : 0;
        var rise = client?.OwnRiseInMs(_host.NowMs) ?? -1;
        var self = client?.Self ?? 0U;
        var paused = _context?.Service<PauseMenu>() is { IsOpen: true };
        var key = RunHudRules.KeyOf(run, Objective, serverMs, rise, self, paused);
        // _hudDrawn forces the first draw even when the key equals its default value.
        if (!_hudDrawn || key != _hudKey)
        {
            _hudKey = key;
            _hudDrawn = true;
            var view = RunHudRules.Of(run, Objective, serverMs, rise, self);
            Hud.Show(view, paused);
            ShowPings(view);
        }
        PlaceHud();
        TickCamp(client);
        TickFx(client, (float)delta);
        TickVote(client, serverMs);
        if (FakeRun is null && client is not null)
        {
            // Only the real wire reports a run's end. A forced run never raises the end card.
            var end = _endWatch.Observe(client, client.RunEnds, client.RunEnd, client.InInstance);
            if (end is not null) ShowEnd(end);
        }
    }

    /// <summary>Mirrors the objective's pings onto the minimap, clearing them when there are none.</summary>
    private void ShowPings(RunHudView view)
    {
        var map = Minimap();
        if (map is null) return;
        var pings = view?.Objective?.Pings;
        // The setter runs only when pings need clearing, so an empty map is not reassigned.
        if (pings is null || pings.Count == 0) { if (map.Pings.Count > 0) map.Pings = []; return; }
        var bodies = new MapBody[pings.Count];
        for (var i = 0; i < bodies.Length; i++)
            bodies[i] = new MapBody(pings[i].X, pings[i].Y, "", 0, "");
        map.Pings = bodies;
    }

    /// <summary>The HUD's place: beside whatever the minimap draws over its own corner, or, when
    /// the minimap is hidden, the viewport's top edge. The work waits for a change - the stack's
    /// rect, the viewport and the plate's size are what the placement reads.</summary>
    private (Rect2? Stack, bool Left, Vector2 View, Vector2 Plate, int Draws) _hudPlaced = (null, false, default, default, -1);

    private void PlaceHud()
    {
        var map = Minimap();
        var visible = map is not null && map.Visible;
        var stack = visible ? map!.StackRect : (Rect2?)null;
        // With the minimap in the bottom-right corner, the HUD goes to the stack's left.
        var left = visible && map!.Settings.Corner == MinimapCorner.BottomRight;
        var view = Hud.GetViewportRect();
        var placed = (stack, left, view.Size, Hud.PlateSize, Hud.Draws);
        // The tuple compares by value. Draws is part of it, so a HUD redraw that may change the
        // plate re-places it.
        if (_hudPlaced == placed) return;
        _hudPlaced = placed;
        Hud.Place(stack, left);
    }

    /// <summary>The camp beam's own gates: it opens the window on entering a camp (once per camp),
    /// and when the camp moves while the window is open it only redraws. A window parked on a
    /// camp that is gone closes.</summary>
    private int _campOpenedFor = -1;
    private int _levelsSeen = -1;
    private string _campShown = "";

    private void TickCamp(GameClient? client)
    {
        var camp = CampNow();
        // A new run: the tallies back to zero at its first level.
        var levels = client?.RunLevels ?? 0;
        // Any change in the level tally clears the marker, so a camp id seen in an earlier run
        // opens again in the next.
        if (levels != _levelsSeen) { _levelsSeen = levels; _campOpenedFor = -1; }
        if (camp is { Open: true } && _campOpenedFor != camp.Camp)
        {
            // A forced card (FakeCamp) is not opened on its own.
            if (FakeCamp is null)
            {
                // Marked before opening, so a player who closes the window is not pushed it again
                // every frame for the same camp.
                _campOpenedFor = camp.Camp;
                OpenCamp();
            }
        }
        var window = Camp?.Frame;
        if (window is null || !window.IsOpen) return;
        if (camp is not { Open: true })
        {
            // The window closes when the camp is over or the run has ended.
            window.Close(); // the end, or a camp that is over
            return;
        }
        var shown = CampRules.StateText(camp);
        if (shown != _campShown)
        {
            _campShown = shown;
            Camp!.Show(camp);
        }
        // A counter and not a flag, so each new reject shows once, with the latest message.
        if (client is not null && client.RunShopRejects != _rejectsSeen)
        {
            _rejectsSeen = client.RunShopRejects;
            Camp!.ShowReject(client.LastRunShopReject.Item2);
        }
    }

    private int _rejectsSeen;

    private void TickFx(GameClient? client, float dt)
    {
        if (_fx is null) return;
        if (client is not null)
            foreach (var fx in client.TakeModifierFx())
                _fx.Add(fx, client.Self);
        var view = _context?.Service<NetWorldView>();
        _fx.Step(dt, view?.Quiet, view?.OwnPosition);
    }

    /// <summary>A loot effect added by hand, as if it were one's own or another's.</summary>
    public void FakeFx(ModifierFxPacket fx, bool own) => _fx?.Add(fx, own ? fx.Entity : fx.Entity + 1U);

    private ModifierFxView? _fx;
    private RunHudKey _hudKey;
    private bool _hudDrawn;
    private Minimap? Minimap() => _context?.Service<MinimapPart>()?.Map;
    private WindowController? _windows;
    private ILocalizer? _text;
    private ICampActions? _actions;

    /// <summary>The level's stair voting card, on the HUD layer's vote slot.</summary>
    public StairVotePanel Vote { get; private set; }

    /// <summary>A forced vote and its clock, standing in for the wire.</summary>
    public RunStairsPacket? FakeStairs { get; set; }
    public long FakeNowTick { get; set; }

    /// <summary>Whose pick the card reads as one's own: the client's entity once welcomed, else
    /// <see cref="FakeSelf"/>.</summary>
    internal uint SelfEntity => Client is { Welcomed: true } c ? c.Self : FakeSelf;

    /// <summary>Self's entity on a client not yet welcomed.</summary>
    public const uint FakeSelf = 1u;

    /// <summary>What the camp actions sent, in order.</summary>
    public System.Collections.Generic.List<string> Sent { get; } = [];
    private System.Func<InstanceZones?> _zones = () => null;
    private VoteKey _voteKey;
    private bool _voteDrawn;

    private void AttachVote(ClientContext context)
    {
        Vote = new StairVotePanel(_text);
        VoteSlot.AddChild(Vote);
        // Its props in the world: one per stair, plus the exit stair.
        _stairProps = new StairPropsView((x, z) =>
            context.Service<NetWorldView>()?.GroundHeight(x, z) ?? 0f);
        context.World.AddChild(_stairProps);
        _zones = () => context.Service<InstanceZones>();
    }

    private void DetachVote()
    {
        if (_stairProps is not null && GodotObject.IsInstanceValid(_stairProps)) _stairProps.QueueFree();
        _stairProps = null;
    }

    /// <summary>The card's facts for the probe: the presenter's state, then the props view's.</summary>
    private string VoteStateText() =>
        StairVoteRules.StateText(Vote?.View) + " "
        + (_stairProps?.StateText() ?? "props=0");

    /// <summary>The card's beam: redraw on a changed view (a new vote, a new pick, a new pull,
    /// the count stepping), and the climb's own props: the stairs while a vote runs, else the
    /// exit stair with the level's rise.</summary>
    private void TickVote(GameClient? client, long serverMs)
    {
        if (Vote is null) return;
        // The vote's clock counts in 20 ms steps, so server time divides by 20: 1000 ms is tick
        // 50. A forced card uses FakeNowTick instead.
        var now = FakeStairs is not null ? FakeNowTick : serverMs / 20L;
        var stairs = FakeStairs ?? client?.RunStairs;
        var self = FakeStairs is not null ? SelfEntity : client?.Self ?? 0U;
        VoteKey key;
        if (stairs is { } s)
        {
            var pull = s.PullInMs(now);
            var view = stairs;
            var rise = StairVoteRules.RisePercent(in s, now);
            // Whole seconds left, rounded up, so the key changes once per second rather than per
            // frame: 1 ms and 1000 ms both read 1, 1001 ms reads 2. A pull below zero becomes -1.
            var pullSeconds = pull >= 0 ? (int)((pull + 999) / 1000) : -1;
            // The party list goes in as an object, so record equality compares it by reference and
            // only a different roster object forces a redraw. FakeNames.Count makes an added
            // forced name redraw too.
            key = new VoteKey(view, rise, pullSeconds, self, FakeStairs is not null ? null : client?.PartyMembers, FakeNames.Count, null);
        }
        else
        {
            // No vote running: the exit stair carries the level's rise.
            var level = ExitStair();
            // -1 means no exit stair to carry a rise.
            int rise = -1;
            if (level is not null)
            {
                rise = StairVoteRules.ExitRisePercent(
                    Run, Objective, now, client?.RunLevel?.RiseTicks ?? 0);
            }
            key = new VoteKey(null, rise, -1, self, null, 0, level);
        }
        if (_voteDrawn && key == _voteKey) return;
        _voteKey = key;
        _voteDrawn = true;
        if (stairs is { } sv)
        {
            var view = StairVoteRules.Of(sv, now, sv.PullInMs(now), self,
                FakeStairs is null && client is not null ? Names(client) : FakeNames);
            Vote.Show(view);
            _stairProps?.Show(view, Vote.PropText);
        }
        else
        {
            Vote.Show(null);
            // With no vote, the props show the exit stair if there is one, else nothing.
            if (key.Exit is { } p)
                _stairProps?.ShowExit(p.X, p.Y, key.Rise,
                    client?.RunLevel?.RiseTicks ?? 0);
            else _stairProps?.Show(null, Vote.PropText);
        }
    }

    /// <summary>The level's exit stair: the first of its stairs, if it has any.</summary>
    private ObjectivePoint? ExitStair()
    {
        var level = _zones()?.Level;
        // The exit stair is the first in the level's list. With no level or no stairs there is
        // none.
        if (level?.Stairs is not { Count: > 0 }) return null;
        return level.Stairs[0];
    }

    /// <summary>Ids to names off the party roster. One dictionary kept for the part's life and
    /// cleared per call, so a redraw does not allocate a new one.</summary>
    private System.Collections.Generic.Dictionary<uint, string> Names(GameClient client)
    {
        // The same dictionary is returned on every call, so a caller must not keep it past the
        // next call.
        _names.Clear();
        foreach (var m in client.PartyMembers)
            if (m.Entity != uint.MaxValue) _names[m.Entity] = m.Name;
        return _names;
    }

    private readonly System.Collections.Generic.Dictionary<uint, string> _names = [];
    private readonly record struct VoteKey(RunStairsPacket? Stairs, int Rise, int Pull, uint Self, object? Party, int Names, ObjectivePoint? Exit);

    /// <summary>Names by entity id for a forced card.</summary>
    public System.Collections.Generic.Dictionary<uint, string> FakeNames { get; } = [];

    /// <summary>The stairs' props in the world, plus the exit stair.</summary>
    private StairPropsView? _stairProps;

    /// <summary>The camp's actions sent over the wire, each also recorded in <see cref="Sent"/>.</summary>
    private sealed class SessionCampActions(RunScreensPart part) : ICampActions
    {
        public void Buy(int offer, int slot)
        {
            part.Sent.Add($"buy {offer} {slot}");
            // Offer and slot go out as bytes, so 0 to 255.
            part.Client?.BuyModifier((byte)offer, (byte)slot);
        }

        public void Reroll()
        {
            part.Sent.Add("reroll");
            part.Client?.RerollOffers();
        }

        public void ChipIn(int pot, int embers)
        {
            part.Sent.Add($"chip {pot} {embers}");
            // The pot goes out as a byte and the embers as an unsigned count.
            part.Client?.ChipIn((byte)pot, (uint)embers);
        }
    }

    private NetSimHost? _host;
    private ClientContext? _context;
    private CanvasLayer? _canvas;
    private RunScreensHolder? _holder;
    private readonly RunEndWatch _endWatch = new();
}
