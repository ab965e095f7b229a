using System;
using Chrome = Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>The timing of one tooltip: appear delay, show clock and keep-open time.</summary>
/// <remarks>The class never frees a panel. When rich content is replaced or
/// hidden, its factory is handed back through <see cref="TakeReleased"/> and the
/// host frees what it was handed.</remarks>
public sealed class TooltipState
{
    public const double RichKeepOpenFactor = 2d;

    private readonly double _appearDelay;
    private double _showSeconds;
    private double _phaseStart;
    private double _keepOpenUntil;

    public TooltipState(double appearDelaySeconds, double showSeconds)
    {
        // Zero is allowed: a zero delay leaves Waiting on the first Advance.
        ArgumentOutOfRangeException.ThrowIfNegative(appearDelaySeconds);
        ArgumentOutOfRangeException.ThrowIfNegative(showSeconds);
        _appearDelay = appearDelaySeconds;
        _showSeconds = showSeconds;
    }

    /// <summary>How long the show clock runs before the tooltip counts as fully shown.</summary>
    public double ShowSeconds
    {
        get => _showSeconds;
        set
        {
            ArgumentOutOfRangeException.ThrowIfNegative(value);
            _showSeconds = value;
        }
    }

    public TooltipPhase Phase { get; private set; }

    /// <summary>Exactly what is showing, or <c>null</c> when nothing is.</summary>
    public TooltipContent? Content { get; private set; }

    public Chrome.TooltipStyle Style { get; private set; }

    public object? Released { get; private set; }

    public bool Visible => Phase is TooltipPhase.Showing or TooltipPhase.Shown;

    /// <summary>Whether the tooltip is in the middle of appearing.</summary>
    public bool IsMidShow => Phase is TooltipPhase.Waiting or TooltipPhase.Showing;

    /// <summary>Ask for this content to be shown instead of the current content.</summary>
    /// <returns><c>true</c> when accepted.</returns>
    public bool Request(TooltipContent content, bool instant, double now)
    {
        ArgumentNullException.ThrowIfNull(content);

        // Already on its way to the screen.
        if (IsMidShow)
            return false;

        // Here the phase is Hidden, so the new content starts a fresh appear; a Shown tooltip
        // swaps content in place instead.
        if (Phase != TooltipPhase.Shown)
        {
            Content = content;
            Enter(PhaseAfterRequest(instant), now);
            return true;
        }

        // The phase stays Shown, so replacing content never replays the delay or the show clock.
        return Replace(content, now);
    }

    /// <summary>Record the style the host should draw with.</summary>
    public void ApplyStyle(Chrome.TooltipStyle style) => Style = style;

    /// <summary>Hide at once, handing back any rich content.</summary>
    public void Hide()
    {
        // Release before clearing, or the rich factory would be lost instead of handed back.
        Release(Content);
        Content = null;
        Phase = TooltipPhase.Hidden;
    }

    /// <summary>Run toward the end of the current show.</summary>
    public void Advance(double now)
    {
        // The checks run in order, but each Enter resets _phaseStart to now, so a later step
        // passes in the same call only when its duration is zero.
        if (Phase == TooltipPhase.Waiting && now - _phaseStart >= _appearDelay)
            Enter(TooltipPhase.Showing, now);

        if (Phase == TooltipPhase.Showing && now - _phaseStart >= _showSeconds)
            Enter(TooltipPhase.Shown, now);

        if (Phase == TooltipPhase.Shown && now >= _keepOpenUntil)
            Hide();
    }

    /// <summary>A value between 0 and 1.</summary>
    public double ShowProgress(double now)
    {
        if (Phase == TooltipPhase.Shown)
            return 1d;

        // Until Showing the bar is empty and the panel is not on screen.
        if (Phase != TooltipPhase.Showing)
            return 0d;

        // A zero-length show clock counts as complete and avoids dividing by zero.
        if (_showSeconds <= 0d)
            return 1d;

        // With a 0.5 s clock, 0.2 s into Showing gives 0.4.
        return Math.Clamp((now - _phaseStart) / _showSeconds, 0d, 1d);
    }

    /// <summary>Hand the host the most recently released rich factory.</summary>
    /// <remarks>Reads and clears rather than peeking, so the same one is never
    /// handed back twice.</remarks>
    public object? TakeReleased()
    {
        // Only the latest release is held; a second release before this call overwrites the first.
        var released = Released;
        Released = null;
        return released;
    }

    /// <summary>How long content stays once fully shown: six seconds for rich
    /// content, its reading time for plain text.</summary>
    public static double KeepOpenSeconds(TooltipContent content) =>
        content.IsRich ? 6d : Calrivan.Client.UiShell.Model.NoticeTiming.ReadingSeconds(content.Text ?? "");

    /// <summary>Swap the content of a fully shown tooltip and restart its keep-open time.</summary>
    private bool Replace(TooltipContent content, double now)
    {
        // The same factory instance keeps its panel; a different one, or none, hands the old
        // factory back. Plain old content releases nothing.
        if (content.RichFactory != Content?.RichFactory)
            Release(Content);

        Content = content;
        // The keep-open time restarts from the swap, not from when the tooltip was first shown.
        _keepOpenUntil = now + KeepOpenSeconds(content);

        return true;
    }

    /// <summary>An instant request skips the appear delay and goes straight to
    /// <see cref="TooltipPhase.Showing"/>.</summary>
    private static TooltipPhase PhaseAfterRequest(bool instant) =>
        instant ? TooltipPhase.Showing : TooltipPhase.Waiting;

    private void Enter(TooltipPhase phase, double now)
    {
        Phase = phase;
        _phaseStart = now;

        // The keep-open time counts from reaching Shown, not from the request.
        if (phase == TooltipPhase.Shown && Content is { } content)
            _keepOpenUntil = now + KeepOpenSeconds(content);
    }

    /// <summary>Hand back a rich content's factory through <see cref="Released"/>.</summary>
    private void Release(TooltipContent? content)
    {
        // Plain-text content leaves any earlier Released value untouched.
        if (content?.RichFactory is { } factory)
            Released = factory;
    }
}
