using Godot;

namespace Calrivan.Client.Net;

/// <summary>
/// Turns the trackpad's pan and pinch gestures into zoom notches.
///
/// Gesture events arrive in small fractions of a notch, so they are summed into a single float;
/// <see cref="Take"/> hands over the whole notches and keeps the remainder.
///
/// Both gestures are marked as handled once counted.
/// </summary>
public sealed partial class TrackpadZoom : Node
{
    // A pan of 1.5 points is one notch; a pinch changing the factor by 0.1 is one notch.

    private const float PanPerNotch = 1.5f;
    /// <summary>
    /// Example: a pinch factor of 1.25 gives -(0.25 / 0.1) = -2.5 notches, the same as a pan of
    /// -3.75.
    /// </summary>
    private const float PinchPerNotch = 0.1f;

    private float _pending;

    public override void _UnhandledInput(InputEvent e)
    {
        if (e is InputEventPanGesture pan)
        {
            // vertical pan counts directly as notches
            _pending += (pan.Delta.Y) / PanPerNotch;
        }
        else if (e is InputEventMagnifyGesture magnify)
        {
            // a spread (factor above 1) counts against a pan
            _pending -= ((magnify.Factor - 1f)) / PinchPerNotch;
        }
        else
        {
            return;
        }
        // Only the two gestures are consumed. Every other event passes on to later handlers.
        GetViewport().SetInputAsHandled();
    }

    /// <summary>
    /// Hands over the <b>whole</b> notches accumulated since the last call, keeping the
    /// remainder, so a slow pad still adds up to full notches and none is counted twice.
    /// </summary>
    public int Take()
    {
        // The cast truncates toward zero, so both signs keep their fraction: -2.7 returns -2 and
        // leaves -0.7.
        int whole = (int)_pending;
        _pending -= whole;
        return whole;
    }
}
