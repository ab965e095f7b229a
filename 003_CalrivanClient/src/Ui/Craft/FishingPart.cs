using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Instance;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft;

/// <summary>
/// Fishing HUD: the reel ring, the bite mark, the catch line and the prompt
/// near a fishing spot, fed by a fish source (<see cref="Model.IFishSource"/>).
/// It is the <see cref="GatherPart"/>'s sibling, with its own holder and canvas.
///
/// <para>
/// A hit flashes the predicted grade at once; the server's result flashes
/// only where it differs from the prediction.
/// </para>
/// </summary>
public sealed class FishingPart : ILaunchPart
{
    /// <summary>How long the catch line stays, seconds.</summary>
    public const float CatchSeconds = 3f;
    /// <summary>Height of the bite mark above the surface.</summary>
    public const float BiteMarkM = 2.2f;

    private static readonly Color Gold = new(1.0f, 0.88f, 0.45f);
    private static readonly Color Pale = new(0.98f, 0.90f, 0.75f);
    private static readonly Color Dim = new(0.85f, 0.78f, 0.70f);

    private static readonly Lazy<Dictionary<uint, FishDef>> s_fish = new(() =>
    {
        var all = new Dictionary<uint, FishDef>();
        foreach (var fish in HgContent.Shipped.All<FishDef>("skills")) all[fish.Hash] = fish;
        return all;
    });
    private static readonly Lazy<IReadOnlyList<FishRodDef>> s_rods = new(() => HgContent.Shipped.All<FishRodDef>("skills"));

    private ILocalizer? _text;
    private IKeyMappingRegistry? _keys;
    private IGameLocks? _locks;
    private NetSimHost? _host;
    private CanvasLayer? _canvas;
    private Control? _holder;
    private Label _caption = null!;
    private Label _prompt = null!;
    private Label _bite = null!;
    private Label _catch = null!;
    private Label _peerCatch = null!;
    private bool _held;
    private int _pressesSeen;
    private long _resultsSeen;
    private long _caughtSeen;
    private bool _surgeWas;
    private float _linger;
    private float _warn;
    private float _catchLeft;
    private float _peerLeft;
    private uint _peerAngler;
    private int _lastSpot = -1;
    private readonly Dictionary<int, List<double>> _catches = new();

    public string Id => "ui.fish";
    public int Order => 946;

    /// <summary>
    /// The source; the net one when played, otherwise whatever
    /// <see cref="UseSource"/> hands in.
    /// </summary>
    public IFishSource? Source { get; private set; }
    public MeterRing? Ring { get; private set; }

    /// <summary>
    /// Where the ring sits, screen pixels; left null it follows the own
    /// predicted position.
    /// </summary>
    public Vector2? FixedAt { get; set; }
    /// <summary>
    /// The clock catch times are kept on, seconds; left null it is the
    /// engine's tick counter.
    /// </summary>
    public System.Func<double>? Clock { get; set; }
    /// <summary>
    /// The input mode gate (<see cref="GatherPart"/>); an unresolved service
    /// counts as no window holding focus.
    /// </summary>
    private System.Func<UiInputMode?> _uiMode = () => null;
    private System.Func<InteractPart?> _interact = () => null;
    private System.Func<RevivePart?> _revive = () => null;
    private System.Func<GatherPart?> _gather = () => null;

    public void Attach(ClientContext context)
    {
        _text = context.Service<ILocalizer>();
        if (_text is null) return;
        _keys = context.Keys;
        _locks = context.Locks;
        _uiMode = () => context.Service<UiInputMode>();
        _interact = () => context.Service<InteractPart>();
        _revive = () => context.Service<RevivePart>();
        _gather = () => context.Service<GatherPart>();
        // A host and the net source exist only in a played session; otherwise a source must come
        // through UseSource.
        _host = context.Played ? context.Service<NetSimHost>() : null;

        _canvas = new CanvasLayer { Name = "FishHud", Layer = 50 };
        var holder = new InstanceHudHolder(Tick)
        {
            Name = "FishHudHolder",
            State = StateText,
        };
        holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _holder = holder;
        Ring = new MeterRing(28f) { Name = "FishRing", Visible = false };
        holder.AddChild(Ring);
        _caption = Readout("FishCaption", 0);
        _bite = Readout("FishBite", 34);
        _bite.AddThemeColorOverride("font_color", Gold);
        _catch = Readout("FishCatch", 0);
        _peerCatch = Readout("FishPeerCatch", 0);
        holder.AddChild(_caption);
        holder.AddChild(_bite);
        holder.AddChild(_catch);
        holder.AddChild(_peerCatch);
        _prompt = InstanceHudHolder.Prompt("FishPrompt");
        holder.AddChild(_prompt);
        _canvas.AddChild(holder);
        context.ScreenRoot.AddChild(_canvas);
        var host = _host;
        if (host is not null) UseSource(new NetFishSource(() => host.Client, () => host.NowMs, () => host.Config.Zone));
        context.Provide(this);
    }

    private static Label Readout(string name, int size)
    {
        var l = new Label
        {
            Name = name,
            Visible = false,
            ThemeTypeVariation = "HudReadout",
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // A size of 0 keeps the theme's font size and outline.
        if (size > 0)
        {
            l.AddThemeFontSizeOverride("font_size", size);
            l.AddThemeColorOverride("font_outline_color", new Color(0.23f, 0.16f, 0.06f));
            l.AddThemeConstantOverride("outline_size", 6);
        }
        return l;
    }

    public void Detach()
    {
        // The validity check skips a canvas Godot has already freed; nulling Ring and Source turns
        // Tick into a no-op.
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
        Ring = null;
        Source = null;
    }

    /// <summary>
    /// Swap the producer and take its current counters as already seen, so the
    /// results already on hand are not flashed.
    /// </summary>
    public void UseSource(IFishSource source)
    {
        // The catch counter (_caughtSeen) is left as it is, so peer catches still flash across a
        // swap.
        Source = source;
        _pressesSeen = source.Presses;
        _resultsSeen = source.Results;
    }

    public bool Fishing
    {
        get { var s = Source; return s is not null && s.CastSpot >= 0; }
    }

    // ── the frame ────────────────────────────────────────────────────────────

    public void Tick()
    {
        var s = Source;
        if (s is null || Ring is null || _text is null) return;
        // Input counts only while no lock and no focused window holds it.
        var free = (_locks is not { GameInput.IsLocked: true }) && _uiMode() is not { UiHasFocus: true };
        var held = _keys?.IsHeld("generalInteract") ?? false;
        var pressed = held && !_held && free;
        // The last cast spot is kept after CastSpot drops back to -1, so the catch result that
        // arrives afterwards is still counted against that spot's fatigue.
        if (s.CastSpot >= 0) _lastSpot = s.CastSpot;
        if (pressed && Fishing) s.Press();
        _held = held;
        var delta = (float)(_holder?.GetProcessDeltaTime() ?? 0);
        var look = s.Ready ? s.Look : default;
        Flashes(s, look);
        var hooked = look.Phase == FishPhase.Reel;
        // The ring stays up 0.7 s after the hook ends, so the final verdict flash can be seen.
        _linger = hooked ? 0.7f : Math.Max(0f, _linger - delta);
        _warn = Math.Max(0f, _warn - delta);
        _catchLeft = Math.Max(0f, _catchLeft - delta);
        Ring.Visible = hooked || _linger > 0f;
        // The fallback subtracts the offset that PlaceRing adds back, so the ring lands on the
        // viewport's centre.
        var at = FixedAt ?? OwnOnScreen(1.2f) ?? Ring.GetViewportRect().Size / 2f - GatherPart.Offset;
        PlaceRing(look, at);
        _bite.Visible = look.Phase == FishPhase.Bite && look.Bite;
        if (_bite.Visible) Place(_bite, _text.Get("ui.fish.bite"), (FixedAt ?? OwnOnScreen(BiteMarkM) ?? at) - new Vector2(0f, 40f));
        _catch.Visible = _catchLeft > 0f;
        if (_catch.Visible) Place(_catch, _catch.Text, at + GatherPart.Offset + new Vector2(0f, Ring.Size.Y / 2f + 26f));
        PeerCatch(delta);
        Prompt(s, free, pressed);
    }

    /// <summary>
    /// Where the ring is and what it shows, with the caption under it while a
    /// line is out; the meter runs only while a fish is hooked.
    /// </summary>
    private void PlaceRing(FishLook look, Vector2 centre)
    {
        var ring = Ring!;
        var cast = look.Phase != FishPhase.None;
        if (look.Phase == FishPhase.Reel)
        {
            ring.SetFish(look.CycleMs, look.Band, look.Surge);
            ring.SetPhase(look.PhaseMs);
            ring.SetPips(look.Progress, look.Need);
            ring.SetTension(look.Tension, look.TensionMax);
        }
        else ring.SetPhase(-1);
        ring.Position = centre + GatherPart.Offset - ring.Size / 2f;
        _caption.Visible = cast;
        if (!cast) return;
        var keys = InstanceHudHolder.InteractLabel(_keys);
        var caption = look.Phase == FishPhase.Bite ? _text!.Get("ui.fish.wait", keys) : _text!.Get("ui.fish.reel", keys) + Skill();
        // While waiting, the caption rises by half the ring's height, since the meter is not
        // running.
        Place(_caption, caption, centre + GatherPart.Offset + new Vector2(0f, ring.Size.Y / 2f + 4f) - new Vector2(0f, look.Phase == FishPhase.Bite ? ring.Size.Y / 2f : 0f));
    }

    private string Skill()
    {
        var kind = Source is { CastKind: not 0 } s ? CraftCatalog.Shipped.Node(s.CastKind) : null;
        if (kind is null) return "";
        var skill = CraftCatalog.Shipped.Skill(kind.SkillHash);
        if (skill is null) return "";
        return " · " + _text!.Get(CraftCatalog.SkillKey(skill.Id)) + " " + LevelIn(skill).ToString(CultureInfo.InvariantCulture);
    }

    private static void Place(Label l, string text, Vector2 centreTop)
    {
        l.Text = text;
        var size = l.GetCombinedMinimumSize();
        l.Size = size;
        l.Position = centreTop - new Vector2(size.X / 2f, 0f);
    }

    // ── flashes ──────────────────────────────────────────────────────────────

    private void Flashes(IFishSource s, FishLook look)
    {
        var ring = Ring!;
        // A local hit flashes the predicted result; the server's result follows
        // only where it differs.
        if (s.Presses != _pressesSeen)
        {
            _pressesSeen = s.Presses;
            if (s.Predicted is { } p) Flash(p.Outcome, p.Grade);
        }
        // The surge flashes once, on the frame it starts.
        if (look.Surge && !_surgeWas) ring.Flash(SwingGrade.Miss, _text!.Get("ui.fish.surge"), MeterRing.SurgeRed);
        _surgeWas = look.Surge;
        // With no result on hand, the counter is not taken, so the result is flashed on the first
        // frame it appears.
        if (s.Results == _resultsSeen || s.LastResult is not { } r) return;
        _resultsSeen = s.Results;
        switch (r.Outcome)
        {
            case FishOutcome.Catch: Caught(r); break;
            case FishOutcome.Stop:
                // A stopped line says why it came in.
                if (r.Stop is FishStop.Moved or FishStop.Idle)
                    ShowCatch(_text!.Get(r.Stop == FishStop.Moved ? "ui.fish.stop_moved" : "ui.fish.stop_idle"));
                break;
            default:
                // A hit predicted on the right grade is already on the ring.
                if (s.Predicted is { } p && p.Outcome == r.Outcome && (r.Outcome != FishOutcome.Reel || p.Grade == r.Grade)) break;
                Flash(r.Outcome, r.Grade);
                break;
        }
    }

    /// <summary>The text and color of a hit's verdict.</summary>
    private void Flash(FishOutcome outcome, ReelGrade grade)
    {
        var ring = Ring!;
        switch (outcome)
        {
            case FishOutcome.Spook: ring.Flash(SwingGrade.Miss, _text!.Get("ui.fish.spook"), Dim); break;
            case FishOutcome.Hook: ring.Flash(SwingGrade.Good, _text!.Get("ui.fish.hook"), Pale); break;
            case FishOutcome.PerfectHook: ring.Flash(SwingGrade.Perfect, _text!.Get("ui.fish.perfect_hook"), Gold); break;
            case FishOutcome.Snap: ring.Flash(SwingGrade.Miss, _text!.Get("ui.fish.snap"), MeterRing.SurgeRed); break;
            case FishOutcome.Reel:
            case FishOutcome.Catch: // the grade word is the meter's own
                if (grade == ReelGrade.SurgePress) ring.Flash(SwingGrade.Miss, _text!.Get("ui.fish.surge"), MeterRing.SurgeRed);
                else
                {
                    // Any grade other than Perfect or Good reads as a miss. The key is built from
                    // the name, so Perfect gives "ui.meter.perfect".
                    var g = grade == ReelGrade.Perfect ? SwingGrade.Perfect : grade == ReelGrade.Good ? SwingGrade.Good : SwingGrade.Miss;
                    ring.Flash(g, _text!.Get("ui.meter." + g.ToString().ToLowerInvariant()));
                }
                break;
            default:
                break;
        }
    }

    private void Caught(FishResultPacket r)
    {
        var line = CatchLine(r.Fish, r.SizeCm);
        if (s_fish.Value.TryGetValue(r.Fish, out var def) && def.Legendary) line = _text!.Get("ui.fish.legendary", line);
        var treasure = FindLine(r);
        ShowCatch(treasure is null ? line : line + "\n" + treasure);
        if (r.Perfect) Ring!.Flash(SwingGrade.Perfect, _text!.Get("ui.fish.perfect_catch", 1.ToString(CultureInfo.InvariantCulture)), Gold);
        // A catch with no cast spot seen yet is not counted toward fatigue.
        if (_lastSpot >= 0)
        {
            if (!_catches.TryGetValue(_lastSpot, out var list)) _catches[_lastSpot] = list = new List<double>();
            list.Add(Now());
        }
    }

    private void ShowCatch(string text)
    {
        _catch.Text = text;
        _catchLeft = CatchSeconds;
    }

    /// <summary>The catch line: the fish's name and its size in cm.</summary>
    private string CatchLine(uint fish, int sizeCm)
    {
        // An unknown hash shows "?". An item id "a:b" becomes the key "item.a.b".
        var kind = s_fish.Value.TryGetValue(fish, out var def) ? _text!.Get("item." + def.Item.Replace(':', '.')) : "?";
        return _text!.Get("ui.fish.caught", kind, sizeCm.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>A rider from the treasure slot, an item or coins; null when none.</summary>
    private string? FindLine(FishResultPacket r)
    {
        // An item wins over coins; both are never shown together.
        if (r.FoundItem != 0) return _text!.Get("ui.fish.treasure", _text.Get(ItemCatalog.Shipped.NameKeyOf(r.FoundItem)));
        if (r.FoundCoins > 0) return _text!.Get("ui.fish.treasure_coins", r.FoundCoins.ToString(CultureInfo.InvariantCulture));
        return null;
    }

    // ── others cast in view ──────────────────────────────────────────────────

    /// <summary>
    /// Another player's catch, taken once off the client's catch counter and
    /// shown over that angler for a few seconds.
    /// </summary>
    private void PeerCatch(float delta)
    {
        _peerLeft = Math.Max(0f, _peerLeft - delta);
        var client = _host?.Client;
        // Only the latest catch is read, so several catches between two frames show as one. The
        // player's own catches are skipped, since the result path shows them.
        if (client is not null && client.Welcomed && client.CaughtCount != _caughtSeen)
        {
            _caughtSeen = client.CaughtCount;
            if (client.LastCaught is { } r && r.Angler != client.Self)
            {
                _peerAngler = r.Angler;
                _peerLeft = CatchSeconds;
                _peerCatch.Text = CatchLine(r.Fish, r.SizeCm);
            }
        }
        // Hidden every frame and shown again only while the timer runs, the angler has a snapshot,
        // and the point is in front of the camera.
        _peerCatch.Visible = false;
        if (_peerLeft <= 0f || _host?.Client is not { } view || !view.TryLatest(_peerAngler, out var s, out _)) return;
        var cam = _holder?.GetViewport()?.GetCamera3D();
        if (cam is null) return;
        // Above the angler's latest position.
        var at = WorldSpace.ToScene(s.X, s.Y) + new Vector3(0f, BiteMarkM, 0f);
        if (cam.IsPositionBehind(at)) return;
        _peerCatch.Visible = true;
        Place(_peerCatch, _peerCatch.Text, cam.UnprojectPosition(at) - new Vector2(0f, 20f));
    }

    // ── the zone prompt ──────────────────────────────────────────────────────

    /// <summary>
    /// The prompt near a fishing spot (<see cref="InstanceHudHolder.Prompt"/>),
    /// or the reason a cast is not possible.
    /// </summary>
    private void Prompt(IFishSource s, bool free, bool pressed)
    {
        var prompt = _prompt;
        // The prompt gives way to a gather node in reach and to any interact, talk, board or
        // revive target.
        prompt.Visible = free && !Fishing && s.Ready && s.SpotNear >= 0 && (_gather() is not { Source.NodeNear: not 0 }) && NothingElseInReach();
        if (prompt.Visible)
        {
            var kind = CraftCatalog.Shipped.Node(s.SpotKind);
            if (kind is not null)
            {
                var need = Need(s, kind);
                // A blocked press tints the prompt for 1.2 s.
                if (need is not null && pressed) _warn = 1.2f;
                prompt.Text = need ?? _text!.Get("ui.fish.prompt", InstanceHudHolder.InteractLabel(_keys), _text.Get(CraftCatalog.NodeKey(kind.Id)));
            }
        }
        // The tint is set even while the prompt is hidden, so the warning timer runs out without
        // being seen.
        prompt.Modulate = _warn > 0f ? GatherPart.WarnTint : Colors.White;
    }

    /// <summary>
    /// Why a cast is not possible; null when it is. Skill level first, then a
    /// rod, then a tired spot.
    /// </summary>
    private string? Need(IFishSource s, NodeKindDef kind)
    {
        var skill = CraftCatalog.Shipped.Skill(kind.SkillHash);
        if (skill is not null && LevelIn(skill) < kind.Level)
            return _text!.Get("ui.gather.need_level", _text.Get(CraftCatalog.SkillKey(skill.Id)), kind.Level.ToString(CultureInfo.InvariantCulture));
        var held = false;
        // Any shipped rod in the inventory counts; the message is keyed by the spot's tool, ':'
        // turned to '.'.
        foreach (var rod in s_rods.Value) held |= s.Held(rod.Hash) > 0;
        if (!held) return _text!.Get("ui.fish.need." + kind.Tool.Replace(':', '.'));
        if (Tired(s.SpotNear)) return _text!.Get("ui.fish.tired");
        return null;
    }

    /// <summary>
    /// Fatigue, kept locally: six catches at one spot inside the window put
    /// that spot off until the quiet period after the last has passed.
    /// </summary>
    public bool Tired(int spot)
    {
        if (!_catches.TryGetValue(spot, out var list)) return false;
        var now = Now();
        const double window = 180, quiet = 180;
        // Times older than window plus quiet (360 s) can no longer matter and are dropped.
        list.RemoveAll(t => now - t > window + quiet);
        var n = list.Count;
        // Example: catches at 0, 30, 60, 90, 120 and 150 s span 150 s, which is within the 180 s
        // window, so the spot is tired until 330 s.
        return n >= 6
               && list[n - 1] - list[n - 6] <= window
               && now - list[n - 1] < quiet;
    }

    /// <summary>
    /// Ticks are milliseconds, so 90500 gives 90.5 s.
    /// </summary>
    private double Now() => Clock?.Invoke() ?? Time.GetTicksMsec() / 1000d;

    private int LevelIn(SkillDef skill)
    {
        var xp = 0;
        foreach (var entry in Source!.Skills)
        {
            // The last matching entry wins. With none, the level is that of 0 xp.
            if (entry.Skill == skill.Hash) xp = (int)entry.Xp;
        }
        return skill.LevelOf(xp);
    }

    private bool NothingElseInReach()
    {
        var interact = _interact();
        if (interact is null) return true;
        if (interact.Target.Id != 0 || interact.TalkNpc is not null || interact.BoardNear is not null) return false;
        // A revive target of uint.MaxValue counts as none here.
        return _revive() is not { } revive || revive.Target == uint.MaxValue;
    }

    private Vector2? OwnOnScreen(float heightM)
    {
        var client = _host?.Client;
        // Null without a prediction or a camera, or with the point behind the camera; callers fall
        // back then.
        if (client is null || !client.HasPrediction) return null;
        var cam = _holder?.GetViewport()?.GetCamera3D();
        if (cam is null) return null;
        var at = WorldSpace.ToScene(client.Predicted.X, client.Predicted.Y) + new Vector3(0f, heightM, 0f);
        if (cam.IsPositionBehind(at)) return null;
        return cam.UnprojectPosition(at);
    }

    public string StateText()
    {
        var ring = Ring;
        // Spaces become underscores so every key=value stays one token; a hidden label reads "-".
        return $"ring={(ring is not null && ring.Visible ? 1 : 0)} phase={ring?.PhaseMs ?? -1} cycle={ring?.CycleMs ?? 0} "
               + $"band={(ring?.Band is { } b ? b.CenterMs : -1)} pips={ring?.Filled ?? 0}/{ring?.Pips ?? 0} "
               + $"tension={ring?.Tension ?? 0}/{ring?.TensionMax ?? 0} surge={(ring is { Surge: true } ? 1 : 0)} "
               + $"bite={(_bite is { Visible: true } ? 1 : 0)} flash={(ring?.FlashText is { Length: > 0 } t ? t.Replace(' ', '_') : "-")} "
               + $"caption={VisibleText(_caption)} catch={VisibleText(_catch)} peer={VisibleText(_peerCatch)} prompt={VisibleText(_prompt)} presses={Source?.Presses ?? 0}";
    }

    internal static string VisibleText(Label? l) => l is not null && l.Visible ? l.Text.Replace(' ', '_') : "-";
}
