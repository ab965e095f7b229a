/*
 * PlayerMenu turns the nearest player into a prompt and a four-action context menu. PlayerMenuPart
 * builds it on its HUD layer and registers its prompt candidate with the arbiter.
 * NetPlayerMenuSource answers the menu's questions from the host's GameClient and sends its
 * actions on to trade, chat, party and inspect. The arbiter's Query stores the nearest entity, and
 * Label and Act then read that stored value. Tick polls inspect replies and closes the menu once
 * its target moves out of keep range. Throughout, uint.MaxValue means no entity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Chat;
using Calrivan.Client.Ui.Onboarding;
using Calrivan.Client.Ui.Party;
using Calrivan.Client.Ui.Trade;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Instance;

/// <summary>
/// The peer-player slice: touching a nearby player opens a context menu with
/// Trade / Invite to party / Whisper / Inspect.
///
/// The target is the nearest player within <see cref="ReachMm"/>, named by its
/// displayed name; the menu closes once that player is farther than <see cref="KeepMm"/>.
/// </summary>
public sealed class PlayerMenu
{
    public const int ReachMm = 3_000;
    public const int KeepMm = 6_000;
    private const float AbovePromptPx = 6f;
    private readonly IPlayerMenuSource _source;
    private readonly ILocalizer _text;
    private readonly WindowController? _windows;

    /// <summary>
    /// _near is written by the candidate's Query and Clear, and _open is set by Open. Tick resets
    /// _open once the menu is no longer open.
    /// </summary>
    private uint _near = uint.MaxValue;
    private uint _open = uint.MaxValue;

    public PlayerMenu(IPlayerMenuSource source, ILocalizer text, IEscapeHierarchy escape,
        WindowController? windows)
    {
        _source = source;
        _text = text;
        _windows = windows;
        Menu = new UiContextMenu(escape) { Name = "PlayerMenu" };
    }

    public UiContextMenu Menu { get; }

    /// <summary>The inspect window this client asked for; <c>null</c> while none is solicited.</summary>
    public InspectWindow? Gear { get; private set; }

    /// <summary>
    /// Query both stores and tests the nearest player, so Label and Act act on whatever the latest
    /// Query found.
    /// </summary>
    public PromptCandidate Candidate(Label prompt, Func<string> keyLabel)
        => new PromptCandidate
        {
            Name = "player",
            Priority = 95,
            Prompt = prompt,
            Forward = false,
            Clear = () => _near = uint.MaxValue,
            Query = () => (_near = _source.Nearest(ReachMm)) != uint.MaxValue,
            Label = () => _text.Get("ui.player.prompt", keyLabel(), Shown(_near)),
            Act = _ => Open(_near, prompt),
        };

    /// <summary>Open the actions for a target, anchored over its prompt.</summary>
    public void Open(uint entity, Control origin)
    {
        _open = entity;
        Menu.Open(origin, Actions(entity));
        // Above the prompt, like the other prompt panels.
        Rect2 rect = origin.GetGlobalRect();
        Vector2 size = Menu.GetCombinedMinimumSize();
        // Centres the menu over the prompt and places it above by AbovePromptPx, clamped at zero.
        // For example, a prompt centred at X 400 with its top at 300 and a 200×120 menu gives
        // (300, 174).
        Menu.GlobalPosition = new Vector2(
            Mathf.Max(0f, rect.GetCenter().X - size.X / 2f),
            Mathf.Max(0f, rect.Position.Y - size.Y - AbovePromptPx));
    }

    /// <summary>The catalog for <paramref name="entity"/>. Exposed for assertions.</summary>
    public IReadOnlyList<ContextAction> Actions(uint entity)
    {
        // Whisper needs the real name and is disabled when there is none. The labels use the shown
        // name, which falls back to a localized placeholder.
        string name = _source.NameOf(entity);
        string shown = Shown(entity);
        return new ContextAction[]
        {
            new("trade", _text.Get("ui.player.trade", shown), () => _source.Trade(entity)),
            new("invite", _text.Get("ui.chat.action.invite", shown), () => _source.Invite(entity),
                Enabled: !_source.InOwnParty(entity)),
            new("whisper", _text.Get("ui.chat.action.whisper", shown), () => _source.Whisper(name),
                Enabled: name.Length > 0),
            new("inspect", _text.Get("ui.player.inspect", shown), () => ShowGear(entity, shown)),
        };
    }

    public void Tick()
    {
        _source.Poll();
        // Poll runs even while the menu is closed, so inspect replies still arrive.
        if (!Menu.IsOpen) { _open = uint.MaxValue; return; }
        // A target that drifts between 3 m and 6 m keeps an open menu; only moving past KeepMm, or
        // no longer being found, closes it.
        if (!_source.Within(_open, KeepMm)) Menu.Close();
    }

    /// <summary>The <c>HUD GEAR</c> line.</summary>
    public string StateText()
    {
        var off = new List<string>();
        foreach (string id in Menu.ActionIds)
            if (Menu.FindChild("Ctx_" + id, true, false) is Button b && b.Disabled) off.Add(id);
        // A window that was freed or taken out of the tree reports "closed".
        string gear = Gear is { } w && GodotObject.IsInstanceValid(w) && w.IsInsideTree() ? w.StateText() : "closed";
        return $"near={Id(_near)} open={(Menu.IsOpen ? Id(_open) : "-")}" +
               $" actions={string.Join(",", Menu.ActionIds)} off={string.Join(",", off)} gear={gear}";
    }

    private static string Id(uint entity)
        => entity == uint.MaxValue ? "-" : entity.ToString(CultureInfo.InvariantCulture);

    private void ShowGear(uint entity, string shown)
    {
        // Any earlier inspect window is closed before a new request is made.
        Gear?.Frame?.Close();
        _source.Inspect(entity, shown);
        // Without a window controller the request is still sent, but no window appears and Gear is
        // left as it was.
        if (_windows is null) return;
        var window = new InspectWindow(() => _source.Inspected, _text);
        Gear = window;
        _windows.SpawnContent(window).Closing += () =>
        {
            // An older window that closes after a newer one has been opened must not clear the
            // newer window or its inspect data.
            if (!ReferenceEquals(Gear, window)) return;
            Gear = null;
            _source.ClearInspect();
        };
    }

    private string Shown(uint entity)
    {
        string name = _source.NameOf(entity);
        return name is { Length: > 0 } n ? n : _text.Get("ui.party.no_name");
    }
}

/// <summary>The peer-player HUD slice; see <see cref="PlayerMenu"/>.</summary>
public sealed class PlayerMenuPart : PromptHudPart
{
    public override string Id => "instance.player_menu";
    public override int Order => 946;

    protected override string HudName => "PlayerMenuHud";
    protected override string PromptName => "PlayerPrompt";
    protected override bool Themed => true;

    public PlayerMenu? Menu { get; private set; }

    private ClientContext? _context;

    public override void Attach(ClientContext context)
    {
        _context = context;
        // When the scene is not played or the host or localizer is missing, the part is not
        // provided and Menu stays null.
        if (!AttachHud(context)) return;
        context.Provide(this);
    }

    protected override void Build(Control holder)
    {
        // Build is called from inside AttachHud, after _context has been assigned.
        ClientContext ctx = _context!;
        // The trade, chat and onboarding parts are looked up at each call, not fixed here.
        var source = new NetPlayerMenuSource(Host!,
            () => ctx.Service<TradePart>(),
            () => ctx.Service<ChatPart>(),
            () => ctx.Service<OnboardingPart>() is { Card: { Visible: true } });
        Menu = new PlayerMenu(source, Text!, ctx.Service<IEscapeHierarchy>(),
            ctx.Service<IWindowController>() as WindowController);
        holder.AddChild(Menu.Menu);
    }

    protected override PromptCandidate[] Candidates()
    {
        PlayerMenu? menu = Menu;
        // Before Build has run, the part offers no candidates.
        return menu is null ? Array.Empty<PromptCandidate>()
            : new[] { menu.Candidate(Prompt!, () => KeyLabel) };
    }

    protected override void Tick() => Menu?.Tick();
    public override string StateText() => Menu?.StateText() ?? "";
}

/// <summary>
/// The host connection's <see cref="IPlayerMenuSource"/>. Reads the session's own
/// entity-indexed projections; writes go through its send methods.
/// </summary>
public sealed class NetPlayerMenuSource : IPlayerMenuSource
{
    private readonly NetSimHost _host;
    private readonly Func<TradePart?> _trade;
    private readonly Func<ChatPart?> _chat;
    private readonly Func<bool> _cardUp;

    private readonly InspectReader _inspect = new();

    public InspectView Inspected => _inspect.Inspected;

    public NetPlayerMenuSource(NetSimHost host, Func<TradePart?> trade, Func<ChatPart?> chat,
        Func<bool> cardUp)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _trade = trade;
        _chat = chat;
        _cardUp = cardUp;
    }

    public uint Nearest(int reachMm)
    {
        GameClient? client = _host.Client;
        // A player can target others only when welcomed, not down, unable to rise, with no running
        // work meter and no fishing cast.
        bool still = client is not null && client.Welcomed && !client.OwnDown && !client.CanRise
                     && client.WorkMeter is not { Running: true } && client.FishCast is null;
        // A visible onboarding card also blocks targeting.
        return still && !_cardUp() ? client!.NearestPlayer(reachMm) : uint.MaxValue;
    }

    public bool Within(uint entity, int maxMm)
    {
        GameClient? client = _host.Client;
        return client is not null && client.Welcomed && client.PlayerWithin(entity, maxMm);
    }

    public string NameOf(uint entity)
        => _host.Client is { } c && c.TryAppearance(entity, out Appearance ap) && ap.Name is { Length: > 0 } name
            ? name : "";

    public bool InOwnParty(uint entity)
    {
        GameClient? client = _host.Client;
        // PartyId 0 counts as having no party, so Invite stays enabled.
        if (client is null || client.PartyId == 0u) return false;
        foreach (PartyMember m in client.PartyMembers)
            if (m.Entity == entity) return true;
        return false;
    }

    public void Trade(uint entity) => _trade()?.RequestWith(entity);

    public void Invite(uint entity) => _host.Client?.InviteToParty(entity);

    public void Whisper(string name) => _chat()?.WhisperTo(name);

    public void Inspect(uint entity, string name)
    {
        // The entity id, written in invariant digits, is passed to the reader along with the shown
        // name.
        if (_host.Client is { } client)
            _inspect.Ask(client, entity, entity.ToString(CultureInfo.InvariantCulture), name);
    }

    public void ClearInspect() => _inspect.Clear();

    public void Poll()
    {
        if (_host.Client is { } client) _inspect.Poll(client);
    }
}
