using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.World.Ports;

namespace Calrivan.Client.Instance;

/// <summary>
/// Leaving an instance (LK-8074): the portal prompt, the countdown hud and the
/// pause menu's entry. Near a portal of the loaded zone with no second wind,
/// the interact key asks the server to leave. The menu entry is only shown
/// while inside an instance.
/// </summary>
public sealed class LeavePart : PromptHudPart
{
    /// <summary>The portal use reach, in millimetres.</summary>
    public const int PortalReachMm = 5500;

    /// <summary>How long a cancelled countdown's notice holds (LK-8274).</summary>
    public const int CancelShownMs = 3000;

    private const float CountdownTopPx = 56f;

    /// <summary>
    /// Until Attach, no zones resolve, so Zone() is null and the portal never wins.
    /// </summary>
    private Func<InstanceZones> _zones = () => null;
    private Godot.Label _countdown;
    private long _cancelAtMs = -1;
    private int _cancelsSeen;

    public override string Id => "instance.leave";

    /// <summary>After the spectate part (938).</summary>
    public override int Order => 946;
    protected override string HudName => "LeaveHud";
    protected override string PromptName => "PortalPrompt";

    /// <summary>Nearest portal id to the predicted body within the reach — 0
    /// none (LK-8085).</summary>
    public uint Portal { get; private set; }

    /// <summary>Portal leave asks the server accepted.</summary>
    public int Leaves { get; private set; }

    /// <summary>Test seam: treat the session as inside an instance.</summary>
    public bool TestInside { get; set; }

    /// <summary>Pause-menu leaves emitted.</summary>
    public int MenuLeaves { get; private set; }

    private bool Inside =>
        TestInside || Host?.Client is { InInstance: true };

    public override void Attach(ClientContext context)
    {
        context.Provide(this);
        // The menu entry (LK-8074): shown only while inside, after a confirm.
        if (context.Service<PauseMenu>() is { } menu
            && context.Service<ILocalizer>() is { } words
            && context.Service<IDialogs>() is { } dialogs)
            menu.AddEntry("LeaveDungeon", words.Get("ui.leave.menu"), () =>
            {
                dialogs.Confirm(
                    words.Get("ui.leave.ask.title"),
                    words.Get("ui.leave.ask.text"),
                    () => { menu.Close(); MenuLeaves++; Host?.Client?.LeaveInstance(0); },
                    null);
            }, () => Inside);
        _zones = () => context.Service<InstanceZones>();
        AttachHud(context);
    }

    protected override void Build(Control holder)
    {
        _countdown = new Godot.Label
        {
            Name = "LeaveCountdown",
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            ThemeTypeVariation = "HudReadout",
        };
        _countdown.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _countdown.GrowHorizontal = Control.GrowDirection.Both;
        // Applied after the anchor preset, so the offset is from the top centre.
        _countdown.Position += new Vector2(0, CountdownTopPx);
        holder.AddChild(_countdown);
    }

    /// <summary>
    /// The nearest portal point of the zone within the use reach of the given
    /// position, nearest on distance² (LK-8071); 0 when none.
    /// </summary>
    public static uint PortalNear(InstanceZone zone, int x, int y)
    {
        uint best = 0;
        // The reach, squared, plus one: a portal exactly at the reach still counts.
        var limit = (long)LeavePart.PortalReachMm * LeavePart.PortalReachMm + 1;
        foreach (var point in zone.File.Dungeon.Points)
        {
            if (point.Kind != DungeonPointKind.Exit)
                continue;
            // Widened to long before subtracting, so neither the difference nor its square
            // overflows int.
            long dx = point.X - x;
            long dy = point.Y - y;
            var distance2 = dx * dx + dy * dy;
            if (distance2 < limit)
            { best = point.Id; limit = distance2; }
        }
        return best;
    }

    private string Place()
    {
        var zone = Zone();
        return zone is null ? "" : Text.Get(zone.Name);
    }

    private InstanceZone Zone()
    {
        var game = Host?.Client;
        return game is not { InInstance: true } ? null : _zones()?.For(game.ZoneId, game.ZoneTier);
    }

    protected override PromptCandidate[] Candidates() =>
    [
        new()
        {
            Name = "portal", Priority = 20, Prompt = Prompt,
            Query = () =>
            {
                var zone = Zone();
                // Portal is computed here for Act to use. Clear zeroes it every step, so an id
                // from a frame it did not win never reaches Act.
                Portal = zone is not null && Host.Client is { Welcomed: true, HasPrediction: true, CanSecondWind: false } client
                    ? PortalNear(zone, client.Predicted.X, client.Predicted.Y)
                    : 0;
                return Portal != 0;
            },
            Label = () => Text.Get("ui.leave.portal", KeyLabel, Place()),
            Act = _ =>
            {
                // Only a nonzero answer from the leave request counts.
                if (Host.Client.LeaveInstance(Portal) != 0)
                    Leaves++;
            },
            Clear = () => Portal = 0,
        },
    ];

    public override string StateText()
    {
        var game = Host?.Client;
        var inMs = game?.LeaveInMs(Host.NowMs) ?? -1;
        // Rounds up to whole seconds: 1 ms and 1000 ms show 1, 1001 ms shows 2.
        return $"portal={Portal} prompt={(Prompt?.Visible == true ? 1 : 0)} leaves={Leaves} " +
            $"count={(inMs < 0 ? "-" : ((inMs + 999) / 1000).ToString(CultureInfo.InvariantCulture))} " +
            $"shown={(_countdown?.Visible == true ? 1 : 0)} cancels={game?.CountdownsCancelled ?? 0} staying={(_cancelAtMs >= 0 ? 1 : 0)}";
    }

    protected override void Tick()
    {
        // Without a host, texts or the countdown label there is nothing to show.
        if (Host is null || Text is null || _countdown is null)
            return;
        var game = Host.Client;
        var now = Host.NowMs;
        // A newly cancelled countdown starts the "you stayed" notice (LK-8274).
        if (game is not null && game.CountdownsCancelled != _cancelsSeen)
        {
            _cancelsSeen = game.CountdownsCancelled;
            _cancelAtMs = now;
        }
        // The notice clears once 3000 ms have passed since the cancel was seen.
        if (_cancelAtMs >= 0 && now - _cancelAtMs >= CancelShownMs)
            _cancelAtMs = -1;
        var inMs = game?.LeaveInMs(now) ?? -1;
        // Shown only inside an instance, while counting down or showing the notice.
        _countdown.Visible = game is { InInstance: true } && (inMs >= 0 || _cancelAtMs >= 0);
        // A running countdown's text takes precedence over the cancel notice.
        if (inMs >= 0)
            _countdown.Text = Text.Get("ui.leave.countdown", Place(), (inMs + 999) / 1000);
        else if (_cancelAtMs >= 0)
            _countdown.Text = Text.Get("ui.leave.cancelled", Place());
    }
}
