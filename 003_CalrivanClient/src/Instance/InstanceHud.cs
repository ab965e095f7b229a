using System;
using System.Globalization;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.Client.Shell.Contracts;

namespace Calrivan.Client.Instance;

public partial class InstanceHudHolder : Godot.Control
{
    private readonly Action _tick;

    public InstanceHudHolder() : this(() => { }) { }

    public InstanceHudHolder(Action tick)
    {
        _tick = tick;
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public Func<string> State { get; init; } = () => "";

    // A pane built here may _Process itself (the card waiting to fade), so the
    // holder forwards rather than calling pane methods from outer code.
    public override void _Process(double delta) => _tick();

    public string StateText() => State();

    /// One-line label near the bottom. above is its extra offset in pixels over the
    /// prompt line (the caller owns the spacing).
    public static Label Prompt(string name, float above = 0) => new HudPrompt(above)
    {
        Name = name,
        Visible = false,
        HorizontalAlignment = HorizontalAlignment.Center,
        ThemeTypeVariation = "HudReadout",
    };

    // What a press reads as: A once the gamepad last spoke, else the bound key (E by default).
    public static string InteractLabel(IKeyMappingRegistry keys)
        => ActiveInputTracker.Last == InputDevice.Gamepad ? "A" : keys?.KeyDisplayName("generalInteract") ?? "E";
}

// A prompt pins to the viewport's bottom edge (growing upward) and rises with the hub's own bar.
public sealed partial class HudPrompt : Label
{
    private readonly float _above;
    private const int PadX = 12, PadY = 4;

    public HudPrompt(float above)
    {
        _above = above;
        SetAnchorsPreset(LayoutPreset.CenterBottom);
        GrowHorizontal = GrowDirection.Both;
        GrowVertical = GrowDirection.Begin;
        PlayerHud.FollowSkin(this, "normal", PadX, PadY);
        AddThemeColorOverride("font_color", PlayerHud.Cream);
        AddToGroup("hud_dock_fit");
        Place();
    }

    public override void _Process(double delta)
    {
        // These are re-applied every frame so skin changes and a moving PromptLine are followed.
        PlayerHud.FollowSkin(this, "normal", PadX, PadY);
        Place();
    }

    /// <summary>
    /// Top and bottom sit on the same line, and growth upward makes the text stand on it.
    /// </summary>
    private void Place() => OffsetTop = OffsetBottom = -(PlayerHud.PromptLine + _above);
}

/// The revive prompt over a downed ally nearby, plus the card shown after a party wipe.
public sealed class RevivePart : PromptHudPart
{
    /// Re-sendable press: at most one Revive request per window.
    public const int ResendMs = 400;
    /// Least time the wipe card stays up once shown.
    public const int WipeCardMinMs = 1500;

    private const float AbovePromptsPx = 36f;
    public uint Target { get; private set; } = uint.MaxValue;
    public int Asks { get; private set; }
    public bool WipeCardShown => _card is { Visible: true };

    private long _wipeAtMs = -1, _lastAskMs = long.MinValue;
    private Godot.Control? _card;
    private Label? _cardLast;
    private int _wipesSeen;

    public override string Id => "instance.revive";
    public override int Order => 945;
    protected override string HudName => "ReviveHud";
    protected override string PromptName => "RevivePrompt";
    protected override float PromptAbovePx => AbovePromptsPx;

    public override void Attach(ClientContext context)
    {
        // When AttachHud fails, this part is never provided to the context.
        if (!AttachHud(context)) return;
        context.Provide(this);
    }

    protected override void Build(Godot.Control holder)
    {
        _card = WipeCard(Text!, out _cardLast);
        holder.AddChild(_card);
    }

    protected override PromptCandidate[] Candidates() => [new()
    {
        Name = "revive", Priority = 10, Prompt = Prompt!, Repeat = true, Forward = false,
        Clear = () => Target = uint.MaxValue,
        Query = () => (Target = ((GameClient?)Host.Client)?.ReviveTargetNear() ?? uint.MaxValue) != uint.MaxValue,
        Label = () =>
        {
            var c = (GameClient?)Host.Client;
            return c is not { OwnReviveChannel: true }
                ? Text!.Get("ui.revive.prompt", KeyLabel, NameOf(Host.Client, Target))
                : Text!.Get("ui.revive.channel", NameOf(c, Target));
        },
        Act = Ask,
    }];

    private void Ask(PromptPress press)
    {
        // While the own revive channel runs, presses are ignored and the label switches to the
        // channel text.
        if (Host.Client is not GameClient c || c.OwnReviveChannel) return;
        // A fresh press always sends, while a held press resends only after ResendMs. The window
        // restarts only when RequestRevive accepts, so a refused request can be retried on the
        // next frame. For example, an ask accepted at 1000 ms allows the next held resend at 1400
        // ms.
        if ((press.Edge || press.NowMs - _lastAskMs >= ResendMs) && c.RequestRevive(press.NowMs))
        {
            Asks++;
            _lastAskMs = press.NowMs;
        }
    }

    public override string StateText()
    {
        var c = Host?.Client;
        return $"target={(Target != uint.MaxValue ? Target.ToString(CultureInfo.InvariantCulture) : "-")} " +
               $"prompt={(Prompt?.Visible == true ? 1 : 0)} channel={(c is { OwnReviveChannel: true } ? 1 : 0)} asks={Asks} " +
               $"wipes={c?.Wipes ?? 0} card={(WipeCardShown ? 1 : 0)} text={Prompt?.Text.Replace(' ', '_')}";
    }

    protected override void Tick()
    {
        if (Host is not { } host) return;
        Wipe(host.Client, host.NowMs);
    }

    /// <summary>The wipe card, fed off the session's wipe counter.</summary>
    private void Wipe(GameClient? c, long now)
    {
        if (_card == null || _cardLast == null || Text == null) return;
        // With no client the card hides, but _wipesSeen is kept, so a returning client with the
        // same count raises no card.
        if (c == null) { _card.Visible = false; return; }

        // Any change in the count, up or down, counts as a new wipe. Since _wipesSeen starts at 0,
        // a session that already has wipes shows the card on the first tick.
        if (c.Wipes != _wipesSeen)
        {
            _wipesSeen = c.Wipes;
            _wipeAtMs = now;
            var ev = c.LastWipe;
            string killer = KillerOf(c, ev.Attacker);
            _cardLast.Text = ev.Target == c.Self ? Text.Get("ui.wipe.last_self", killer) : Text.Get("ui.wipe.last", NameOf(c, ev.Target), killer);
        }
        // The card stays while the own player is down, or else for WipeCardMinMs after the wipe.
        // For a wipe at 5000 ms with the player up, it hides at 6500 ms. Once hidden, it stays
        // hidden until the wipe counter changes again, even if the player goes down later.
        _card.Visible = _wipeAtMs >= 0 && (c.OwnDown || now - _wipeAtMs < WipeCardMinMs);
        if (!_card.Visible) _wipeAtMs = -1;
    }

    private string NameOf(GameClient c, uint id) => id == c.Self
        ? Text!.Get("ui.entry.you")
        : c.TryAppearance(id, out Appearance look) && look.Name is { Length: > 0 } n ? n : Text!.Get("ui.party.no_name");
    // Only a player attacker is named; anything else reads as the monster.
    private string KillerOf(GameClient c, uint id)
        => c.TryLatest(id, out RemoteSample k, out _) && k.Kind == (byte)Calrivan.World.Ports.BodyKind.Player
        ? NameOf(c, id)
        : Text!.Get("ui.wipe.monster");

    /// <summary>The wipe card's shape: centred under the top edge, 96px down.</summary>
    private static Godot.Control WipeCard(ILocalizer text, out Label last)
    {
        var card = new PanelContainer
        {
            Name = "WipeCard",
            Visible = false,
            MouseFilter = Godot.Control.MouseFilterEnum.Ignore,
        };
        card.SetAnchorsPreset(Godot.Control.LayoutPreset.CenterTop);
        card.GrowHorizontal = Godot.Control.GrowDirection.Both;
        // This shift comes after the anchor preset, so the preset does not wipe out the 96 px
        // drop.
        card.Position += new Vector2(0, 96);
        var p = new VBoxContainer { Name = "Column", MouseFilter = Godot.Control.MouseFilterEnum.Ignore };
        p.AddChild(new Label { Name = "Title", Text = text.Get("ui.wipe.title"), ThemeTypeVariation = "WindowTitle", HorizontalAlignment = HorizontalAlignment.Center });
        p.AddChild(last = new Label { Name = "Last", HorizontalAlignment = HorizontalAlignment.Center });
        p.AddChild(new Label { Name = "Rise", Text = text.Get("ui.wipe.rise"), ThemeTypeVariation = "LabelMuted", HorizontalAlignment = HorizontalAlignment.Center });
        card.AddChild(p);
        return card;
    }
}
