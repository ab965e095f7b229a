using System;
using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// Decides whether a spatial cue may sound.
///
/// A cue sounds only when its projected position is on screen and not behind the
/// camera, and coins are held to a per-second budget.
/// </summary>
public sealed class OnScreenCueGate
{
    private readonly int _maxCoinsPerSecond;
    private readonly Queue<double> _coins = new();
    private const double WindowSeconds = 1.0;

    public OnScreenCueGate(FeedbackTunables tunables)
    {
        ArgumentNullException.ThrowIfNull(tunables);
        _maxCoinsPerSecond = tunables.MaxCoinsPerSecond;
    }

    /// <summary>Whether a world position, projected, is a place the player is looking at.</summary>
    public static bool OnScreen(Vector2 projected, bool behindCamera, Rect2 screen) =>
        !behindCamera && screen.HasPoint(projected);

    /// <summary>May a coin sound now? Folds the budget in and records the coin.</summary>
    public bool AllowsCoin(Vector2 projected, bool behindCamera, Rect2 screen, double now)
    {
        // An off-screen coin is refused before the budget is touched, so it never uses up a slot.
        if (!OnScreen(projected, behindCamera, screen))
        {
            return false;
        }
        // This is a sliding one-second window. With a budget of 4 and coins at 0.0, 0.2, 0.5 and
        // 0.9, a coin at 1.0 drops the 0.0 entry (exactly one second counts as expired) and may
        // sound. Times are expected not to go backwards.
        while (_coins.Count > 0 && now - _coins.Peek() >= WindowSeconds)
        {
            _coins.Dequeue();
        }
        // A budget of zero or less refuses every coin.
        if (_coins.Count >= _maxCoinsPerSecond)
        {
            return false;
        }
        _coins.Enqueue(now);
        return true;
    }
}
