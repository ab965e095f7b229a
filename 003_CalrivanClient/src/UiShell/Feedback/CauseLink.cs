using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using HSpace = Calrivan.Client.UiShell.Theme.UiTokens;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// The cause affordance: a hairline dashed underline bound to a readout, and the
/// gesture that opens the tooltip or the ledger entry. Pointer: dwell — hover for
/// <see cref="DisplayTunables.HoverDelay"/> then show; a click opens the cause. Touch: a
/// long press shows the tooltip; a tap opens the cause. Not rendered when the readout has
/// no causes.
/// </summary>
public partial class CauseLink : Control
{
    private readonly ICauseRegistry _registry;
    private readonly ICauseTooltips _tooltips;
    private readonly Func<CauseOpenTarget?> _target;
    private readonly Action<CauseOpenTarget> _open;
    private readonly Func<double> _clock;
    private readonly Control? _number;
    private double? _hoverSince;
    private double? _pressSince;
    private bool _shownByPress;

    /// <summary>
    /// <paramref name="target"/> resolves the open target behind the readout — the result
    /// row for a list cell, the quoted entry in the ledger. The underline tracks
    /// <paramref name="number"/> (the figure the cause names) when it is still set, so the
    /// line sits under the number, not under an alignment box that can be wider; it falls
    /// back to the whole rect when there is no figure or the figure is freed.
    /// </summary>
    public CauseLink(
        string readoutId,
        ICauseRegistry registry,
        ICauseTooltips tooltips,
        Func<CauseOpenTarget?> target,
        Action<CauseOpenTarget> open,
        Func<double> clock,
        Control? number = null)
    {
        ReadoutId = readoutId ?? throw new ArgumentNullException(nameof(readoutId));
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _tooltips = tooltips ?? throw new ArgumentNullException(nameof(tooltips));
        _target = target ?? throw new ArgumentNullException(nameof(target));
        _open = open ?? throw new ArgumentNullException(nameof(open));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _number = number;
        Name = nameof(CauseLink);
        // Pass: it receives mouse events and still lets them reach the parent.
        MouseFilter = MouseFilterEnum.Pass;
        // Top level: drawn after its parent, so the line is not overpainted, and it opts out
        // of its parent's layout.
        TopLevel = true;
    }

    public string ReadoutId { get; }

    /// <summary>Whether anything explains this readout. Nothing else is shown when it is not.</summary>
    public bool HasCauses => _registry.Report(ReadoutId) is not null;

    public override void _Ready()
    {
        FollowAnchor();
        MouseEntered += OnMouseEntered;
        MouseExited += OnMouseExited;
    }

    public override void _ExitTree()
    {
        MouseEntered -= OnMouseEntered;
        MouseExited -= OnMouseExited;
        // Not visible in the tree any more: mark dirty so it regains _Ready in one.
        RequestReady();
    }

    public override void _Process(double delta)
    {
        FollowAnchor();
        // The figure can move or scale without this control changing, so it redraws every frame.
        QueueRedraw();
        // The clock is read once so both timers judge the same instant. It must count in seconds
        // to match the tunables.
        double now = _clock();
        if (HoverDelayPassed(now))
        {
            ShowNow();
        }

        if (LongPressPassed(now))
        {
            // Long press is a shortcut to the same explicit look, not a second
            // opener: hold-to-peek then release does not open the cause.
            ShowFromPress();
        }
    }

    public override void _Draw()
    {
        if (!HasCauses)
        {
            return;
        }

        HSpace tokens = new(this);
        Rect2 u = Underline;
        // ink-muted: a passive encoding, not an affordance — there is nothing to press inside
        // the tooltip, so it is not drawn in ink-link (the tooltips-and-detail-pages feature §5.2).
        Godot.Color face = tokens.Colour("ink-muted");
        float y = u.End.Y - tokens.Space(1) / 2f;
        float dash = tokens.Space(1) / 2f;
        DrawDashedLine(new Vector2(u.Position.X, y), new Vector2(u.End.X, y), face, dash, dash);
    }

    /// <summary>
    /// Top-level nodes do not follow their parent on their own — a result dialog's pop-in
    /// scale is enough to displace one. So it follows its parent every frame.
    /// </summary>
    private void FollowAnchor()
    {
        if (GetParentControl() is not { } anchor)
        {
            return;
        }

        // The anchor may sit under a scaled camera: follow its whole canvas transform, so the
        // underline lands under the figure on every layout, scaled or not.
        Transform2D placed = anchor.GetGlobalTransform();
        GlobalPosition = placed.Origin;
        // Scale is copied rather than folded into Size, so Size stays the anchor's local size and
        // the drawing scales with it.
        Scale = placed.Scale;
        Size = anchor.Size;
    }

    /// <summary>
    /// The underlined span: the bound control's own rect, in this one's space — the figure it
    /// names, or the whole rect without one.
    /// </summary>
    public Rect2 Underline => UnderlineRect();

    /// <summary>
    /// The underlined span: the bound control's own rect, in this one's space — the figure it
    /// names, or the whole rect without one. The one formula behind §5.1 and §5.4.
    /// </summary>
    private Rect2 UnderlineRect()
    {
        Rect2 whole = new(Vector2.Zero, Size);
        // A freed figure falls back to the whole rect instead of reading a dead node.
        if (_number is null || !IsInstanceValid(_number))
        {
            return whole;
        }

        if (GetParentControl() is not { } parent)
        {
            return whole;
        }

        // The figure's corners, taken in this control's own space: under a scaled camera the
        // two are joined by the viewport, and only the canvas transform carries them across.
        Transform2D here = parent.GetGlobalTransform().AffineInverse()
            * _number.GetGlobalTransform();
        Vector2 at = here * new Vector2(0, 0);
        Vector2 to = here * _number.Size;
        return new Rect2(at, to - at);
    }

    public override void _GuiInput(InputEvent input)
    {
        // Only a left-button release opens, so a press dragged away does not.
        // A release emulated from touch is left to the touch handler, which opens on its own.
        if (input is InputEventMouseButton mouse
            && mouse.ButtonIndex == MouseButton.Left
            && !mouse.Pressed
            && mouse.Device != InputEvent.DeviceIdEmulation)
        {
            Open();
        }

        if (input is InputEventScreenTouch touch)
        {
            OnTouch(touch.Pressed);
        }
    }

    /// <summary>
    /// Shows the tooltip now, if anything explains the readout.
    /// </summary>
    public bool ShowNow()
    {
        // Clearing the dwell first makes hover show the tooltip once per entry. Without it,
        // _Process would call ShowCause every frame after the delay.
        _hoverSince = null;
        CauseReport? report = _registry.Report(ReadoutId);
        if (report is null)
        {
            return false;
        }

        // The tooltip anchors to the parent, or to this control when it has none.
        _tooltips.ShowCause(report, GetParentControl() ?? this, _target());
        return true;
    }

    /// <summary>
    /// Opens the full trail — the click, or a tap released before the long press.
    /// </summary>
    public bool Open()
    {
        // With no target nothing opens, and any tooltip stays up.
        if (_target() is not { } target)
        {
            return false;
        }

        // The tooltip is hidden before opening, so it does not linger over the opened cause.
        _tooltips.Hide();
        _open(target);
        return true;
    }

    private void OnTouch(bool pressed)
    {
        if (pressed)
        {
            // Held long enough, the tooltip shows; released sooner, the cause opens.
            _pressSince = _clock();
            _shownByPress = false;
        }
        else
        {
            _pressSince = null;
            // A press that already showed the tooltip ends as a peek; only a shorter press opens.
            if (!_shownByPress)
            {
                Open();
            }
        }
    }

    private void ShowFromPress()
    {
        // Cleared so a held press fires the tooltip once, not every frame.
        _pressSince = null;
        // This records whether the tooltip really showed. If there was no report, the release
        // still opens the cause.
        _shownByPress = ShowNow();
    }

    private bool HoverDelayPassed(double now) =>
        _hoverSince is { } since && now - since >= _tooltips.Tunables.HoverDelay.TotalSeconds;

    private bool LongPressPassed(double now) =>
        _pressSince is { } since && now - since >= _tooltips.Tunables.TouchLongPress.TotalSeconds;

    private void OnMouseEntered() => _hoverSince = _clock();

    private void OnMouseExited()
    {
        // Leaving cancels a pending dwell as well as hiding a shown tooltip.
        _hoverSince = null;
        _tooltips.Hide();
    }
}
