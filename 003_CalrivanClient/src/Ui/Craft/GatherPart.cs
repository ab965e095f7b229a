using System;
using System.Globalization;
using Calrivan.Client.Hud;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Craft.Model;
using Godot;
using Calrivan.Client.Instance;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft;

/// <summary>Gathering: strike a world node with the generalInteract key.</summary>
public sealed class GatherPart : ILaunchPart
{
  /// <summary>A touch above chest-high - where a hand would work on the trunk
  /// - so the wheel reads on the thing being struck rather than floating at
  /// head height.</summary>
  public const float HeadHeightM = 1.2f;
  public static readonly Vector2 Offset = new(78f, -96f);

  /// <summary>A warning stays visible this long, so the player who pressed
  /// for no reason still reads why nothing happened.</summary>
  public const float WarnSeconds = 1.2f;
  public static readonly Color WarnTint = new(1.0f, 0.55f, 0.45f, 1.0f);

  private ILocalizer _text;
  private IKeyMappingRegistry _keys;
  private IGameLocks _locks;
  private Func<UiInputMode> _uiMode = () => null;
  private Func<InteractPart> _interact = () => null;
  private Func<RevivePart> _revive = () => null;
  private NetSimHost _host;
  private CanvasLayer _canvas;
  private Control _holder;
  private Label _caption;
  private Label _prompt;
  private bool _held;
  private int _swingsSeen;
  private SwingResultPacket? _answerSeen;
  private uint _gatherStart;
  private bool _flawed;
  private float _linger;
  private float _warn;

  public string Id => "ui.gather";
  public int Order => 946;
  public ICraftSource Source { get; private set; }
  public MeterRing Ring { get; private set; }

  /// <summary>Where the meter sits on the viewport. <c>null</c> follows the
  /// local player.</summary>
  public Vector2? FixedAt { get; set; }

  public void Attach(ClientContext context)
  {
    _text = context.Service<ILocalizer>();
    // Without a localizer, nothing is built or provided. Ring stays null, so Tick returns at once.
    if (_text == null) return;
    _keys = context.Keys;
    _locks = context.Locks;
    _uiMode = () => context.Service<UiInputMode>();
    _interact = () => context.Service<InteractPart>();
    _revive = () => context.Service<RevivePart>();
    // Outside a played session there is no host, so no source exists until UseSource is called.
    _host = context.Played ? context.Service<NetSimHost>() : null;
    _canvas = new CanvasLayer { Name = "GatherHud", Layer = 50 };
    var holder = new InstanceHudHolder(Tick)
    {
      Name = "GatherHudHolder",
      State = StateText
    };
    holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    _holder = holder;

    Ring = new MeterRing(28f) { Visible = false };
    holder.AddChild(Ring);

    _caption = new Label
    {
      Name = "GatherCaption",
      Visible = false,
      ThemeTypeVariation = "HudReadout",
      HorizontalAlignment = HorizontalAlignment.Center,
      MouseFilter = Control.MouseFilterEnum.Ignore
    };
    holder.AddChild(_caption);
    _prompt = InstanceHudHolder.Prompt("GatherPrompt", 0f);
    holder.AddChild(_prompt);

    _canvas.AddChild(holder);
    context.ScreenRoot.AddChild(_canvas);
    if (_host is { } host)
      UseSource(new NetCraftSource(() => host.Client, () => host.NowMs,
        () => host.Config.Zone));
    context.Provide<GatherPart>(this);
  }

  public void Detach()
  {
    // The canvas may already have been freed with its tree.
    if (_canvas != null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
    _canvas = null;
    Ring = null;
    Source = null;
  }

  public void UseSource(ICraftSource source)
  {
    Source = source;
    // Swings already answered on a previous source are not this one's.
    _swingsSeen = source.Swings;
    _answerSeen = source.LastSwing;
  }

  public bool Gathering => Source?.Meter is { Running: true };

  public void Tick()
  {
    var source = Source;
    if (source == null || Ring == null || _caption == null || _prompt == null ||
        _text == null) return;
    // Missing lock or mode services count as unlocked and unfocused.
    var open = (!(_locks?.GameInput?.IsLocked ?? false) &&
                !(_uiMode()?.UiHasFocus ?? false));
    var held = _keys?.IsHeld("generalInteract") ?? false;
    // A fresh press swings a gather already in progress. Nothing happens when
    // there is nothing to swing at - the prompt already said why - except the
    // warning, which is what tells the player the key reached this part.
    var press = held && !_held && open;
    if (press && Gathering) source.Swing();
    // This is recorded even when input isn't open, so a key held while a UI closes doesn't count
    // as a fresh press.
    _held = held;
    Flashes(source);

    var swinging = source.Ready && Gathering;
    var dt = (float)(_holder?.GetProcessDeltaTime() ?? 0d);
    // While a swing runs, this resets to 0.7 s every frame. Afterwards it counts down, so the ring
    // and its last flash stay up briefly.
    _linger = swinging ? 0.7f : Math.Max(0f, _linger - dt);
    _warn = Math.Max(0f, _warn - dt);

    Ring.Visible = swinging || _linger > 0f;
    _caption.Visible = swinging;
    if (Ring.Visible) PlaceRing(source, swinging);

    // A NodeNear of 0 means no node is near, so no prompt is shown.
    _prompt.Visible = open && !swinging &&
                      source.Ready && source.NodeNear != 0u &&
                      NothingElseInReach();
    if (_prompt.Visible)
    {
      var kind = CraftCatalog.Shipped.Node(source.NodeNear);
      if (kind != null)
      {
        var missing = Need(source, kind);
        // Announce the refusal once, when the press is honored - not on
        // every frame the key happens to be held.
        if (missing != null && press) _warn = WarnSeconds;
        _prompt.Text = missing ?? _text.Get(
          "ui.gather.prompt_" + WorkWord(kind.Work),
          InstanceHudHolder.InteractLabel(_keys),
          _text.Get(CraftCatalog.NodeKey(kind.Id)));
      }
    }

    _prompt.Modulate = _warn > 0f ? WarnTint : Colors.White;
  }

  /// <summary>Why this node cannot be worked yet, or <c>null</c> when it can:
  /// a skill below the node's level first, then a missing tool.</summary>
  private string Need(ICraftSource s, NodeKindDef kind)
  {
    var skill = CraftCatalog.Shipped.Skill(kind.SkillHash);
    // If the skill isn't in the catalog, the level check is skipped and only the tool is checked.
    if (skill != null && LevelIn(s, skill) < kind.Level)
      return _text.Get("ui.gather.need_level", _text.Get(CraftCatalog.SkillKey(skill.Id)),
        kind.Level.ToString(CultureInfo.InvariantCulture));
    if (kind.ToolHash != 0 && s.Held(kind.ToolHash) == 0)
      return _text.Get("ui.gather.need." + kind.Tool.Replace(':', '.'));
    return null;
  }

  private static string WorkWord(WorkKind work) => work switch
  {
    WorkKind.Chop => "chop",
    WorkKind.Forage => "forage",
    WorkKind.Mine => "mine",
    _ => "chop"
  };

  private static int LevelIn(ICraftSource s, SkillDef skill)
  {
    var xp = 0;
    // If several rows match, the last one wins.
    foreach (var row in s.Skills) if (row.Skill == skill.Hash) xp = (int)row.Xp;
    return skill.LevelOf(xp);
  }

  /// <summary>The reach tie-break the other readouts use: one prompt per
  /// frame. Gathering yields to an interact target, a talk, a board or a
  /// revive in reach.</summary>
  private bool NothingElseInReach()
  {
    var interact = _interact();
    if (interact == null) return true;
    if (interact.Target.Id == 0 && interact.TalkNpc == null &&
        interact.BoardNear == null) return _revive() is not { } revive || revive.Target == uint.MaxValue;
    return false;
  }

  /// <summary>Turns sim-side events into ring feedback.</summary>
  private void Flashes(ICraftSource s)
  {
    // A changed StartMs marks a new gather, which starts unflawed.
    if (s.Meter is { Running: true } meter && meter.StartMs != _gatherStart)
    {
      _gatherStart = meter.StartMs;
      _flawed = false;
    }
    // The grace band, lit the moment the timing press lands - before the
    // shell's answer comes back - so the swing reads as landed where it is
    // acted out.
    if (s.Swings != _swingsSeen)
    {
      _swingsSeen = s.Swings;
      if (s.Predicted is { } soon) Ring.Flash(soon, GradeText(soon));
    }
    // The authoritative answer then corrects whatever that guessed, and is
    // the only thing that flaws a gather.
    if (s.LastSwing is { } good && !good.Equals(_answerSeen))
    {
      _answerSeen = good;
      // Any grade short of Perfect flaws the gather until a new meter start clears the flag.
      if (good.Grade != SwingGrade.Perfect) _flawed = true;
      // A fourth perfect step shows the flawless flash instead. Otherwise the grade flashes only
      // if the ring isn't already showing it, so a correct prediction isn't flashed twice.
      if (good.Progress >= 4 && !_flawed)
        Ring.Flash(SwingGrade.Perfect, _text.Get("ui.gather.flawless", 1.ToString(CultureInfo.InvariantCulture)));
      else if (Ring.Shown != good.Grade)
        Ring.Flash(good.Grade, GradeText(good.Grade));
    }
    // Clearing the seen answer once the source has none means the next answer still flashes, even
    // if it equals an earlier one.
    if (s.LastSwing is null) _answerSeen = null;
  }

  private string GradeText(SwingGrade g) => _text.Get(g == SwingGrade.Perfect
    ? "ui.gather.perfect"
    : "ui.meter." + g.ToString().ToLowerInvariant());

  /// <summary>Placement of the ring, and the stance caption while a swing
  /// runs.</summary>
  private void PlaceRing(ICraftSource s, bool running)
  {
    var ring = Ring;
    // -1 stops the phase sweep while the ring only lingers.
    ring.SetPhase(running ? s.MeterPhaseMs : -1);
    var progress = s.LastSwing?.Progress ?? s.Meter?.Progress ?? 0;
    // Pips wrap every four steps: progress 5 shows 1 of 4, and progress 4 shows 0.
    ring.SetPips(progress % 4, 4);

    // Placement falls back from the fixed spot to the player's projected head to the viewport
    // centre. Offset is subtracted there so that adding it back centres the ring. On a 1920x1080
    // viewport, at = (882, 636), and the ring is centred at (960, 540).
    var at = FixedAt ?? OwnOnScreen() ?? ring.GetViewportRect().Size / 2f - Offset;
    // Position is the top-left corner, so half the size is taken off to centre the ring on the
    // point.
    ring.Position = at + Offset - ring.Size / 2f;
    if (!running) return;

    var kind = CraftCatalog.Shipped.Node(s.MeterKind);
    var stance = _text.Get("ui.gather." + WorkWord(s.Meter?.Work ?? WorkKind.Chop));
    var skill = kind == null ? "" : CraftCatalog.Shipped.Skill(kind.SkillHash) is { } d
      ? $" · {_text.Get(CraftCatalog.SkillKey(d.Id))} {LevelIn(s, d).ToString(CultureInfo.InvariantCulture)}"
      : "";
    _caption.Text = _text.Get("ui.gather.caption", InstanceHudHolder.InteractLabel(_keys),
      stance) + skill;
    // Godot defers sizing to the next layout pass, so centering on the current
    // (stale) size would land the caption left of where it is drawn.
    var size = _caption.GetCombinedMinimumSize();
    _caption.Size = size;
    _caption.Position = at + Offset + new Vector2(-size.X / 2f, ring.Size.Y / 2f + 4f);
  }

  private Vector2? OwnOnScreen()
  {
    var client = _host?.Client;
    if (client is not { HasPrediction: true }) return null;
    if (_holder?.GetViewport()?.GetCamera3D() is not { } camera) return null;
    var anchor = WorldSpace.ToScene(client.Predicted.X, client.Predicted.Y) +
                 new Vector3(0f, HeadHeightM, 0f);
    // A point behind the camera would unproject to a mirrored spot, so the caller falls back
    // instead.
    return camera.IsPositionBehind(anchor) ? null : camera.UnprojectPosition(anchor);
  }

  public string StateText()
  {
    var ring = Ring;
    // Spaces become underscores so each field stays a single space-separated key=value token.
    var caption = _caption is { Visible: true } ? _caption.Text.Replace(' ', '_') : "-";
    var prompt = _prompt is { Visible: true } ? _prompt.Text.Replace(' ', '_') : "-";
    var flash = ring?.FlashText is { Length: > 0 } text ? text.Replace(' ', '_') : "-";
    var shown = ring?.Shown?.ToString().ToLowerInvariant() ?? "-";
    return $"ring={(ring is { Visible: true } ? 1 : 0)} phase={ring?.PhaseMs ?? -1}" +
           $" pips={ring?.Filled ?? 0}/{ring?.Pips ?? 0} flash={flash} shown={shown}" +
           $" swings={Source?.Swings ?? 0} caption={caption} prompt={prompt}";
  }
}
