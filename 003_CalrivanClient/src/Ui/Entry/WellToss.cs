/*
 * Drops a coin toward a well and, when that coin raises Landed, shows one of six answers in turn.
 * Count advances on each toss, so the answers cycle through keys 0 to 5 in order.
 */
using System;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net.Views;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.Ui.Entry;

public sealed class WellToss
{
    private readonly Node3D _world;
    private readonly Func<IWorldSfx?> _sound;
    private readonly ISystemNotifications? _toasts;
    private readonly ILocalizer _text;
    public const int Answers = 6;
    public int Count { get; private set; }
    public string LastAnswer { get; private set; } = "";

    public WellToss(Node3D world, Func<IWorldSfx?> sound, ISystemNotifications? toasts, ILocalizer text)
    {
        _world = world;
        _sound = sound;
        _toasts = toasts;
        _text = text;
    }

    public void Toss(Vector3? own, Vector3 well)
    {
        // With no own position, the coin starts 1.6 along +Z from the well; either way, it is
        // raised by 1.2.
        var from = (own ?? well + new Vector3(0, 0, 1.6f)) + Vector3.Up * 1.2f;
        var to = new Vector3(well.X, from.Y - 0.3f, well.Z);
        // The answer is picked before Count is incremented, so the seventh toss (Count 6) reuses
        // answer 0.
        var line = _text.Get("ui.well.answer." + (Count % Answers).ToString(CultureInfo.InvariantCulture));
        Count++;
        _sound()?.Play("coins_out", from, null, false);
        var coin = new WellCoin(from, to);
        coin.Landed += () =>
        {
            // The closure captures this toss's line, so each coin shows its own answer even after
            // later tosses.
            LastAnswer = line;
            _toasts?.Show(line);
        };
        _world.AddChild(coin);
    }
}
