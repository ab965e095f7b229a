using System;
using Godot;
using Calrivan.Client.UiShell.Feedback.Model;
using Chrome = Calrivan.Client.UiShell.Contracts;
using Tokens = Calrivan.Client.UiShell.Theme.UiTokens;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>One floating tooltip attached to the world.</summary>
/// <remarks>A <see cref="PanelContainer"/> holding a <see cref="Label"/>, so the
/// panel measures the label's minimum size and the plate style box wraps the
/// text.</remarks>
public partial class WorldBubble : PanelContainer, Chrome.IWorldTooltip
{
    private readonly Label _label;
    private readonly Action<WorldBubble> _remove;
    private Vector2 _arrowTarget;

    public WorldBubble(long id, Vector3 anchor, string text, bool collapsible, bool clamp, Action<WorldBubble> remove)
    {
        Id = id;
        WorldAnchor = anchor;
        Collapsible = collapsible;
        ClampToScreen = clamp;
        // Remove() has no other way to detach the bubble, so the callback is required up front.
        _remove = remove ?? throw new ArgumentNullException(nameof(remove));

        Name = "WorldTooltip";
        // A tooltip describes the thing behind it; it must never take the
        // pointer away from whatever it points at.
        MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_label = new Label { Name = "Text" }, false, InternalMode.Disabled);
        Text = text;
    }

    public long Id { get; }
    public Vector3 WorldAnchor { get; set; }

    Vector3 Chrome.IWorldTooltip.Anchor { get => WorldAnchor; set => WorldAnchor = value; }

    public bool Collapsible { get; }
    public bool ClampToScreen { get; }

    public string Text
    {
        get => _label.Text;
        // A null text is shown as empty, so the label never holds null.
        set => _label.Text = value ?? "";
    }

    public void Remove() => _remove(this);

    /// <summary>Where the tail should point.</summary>
    /// <remarks>Expressed in the layer's coordinates, the same space as
    /// <see cref="Control.Position"/>; the tail is drawn relative to this
    /// bubble's own position.</remarks>
    public void AimAt(Vector2 target)
    {
        // The layer aims every bubble on every frame, so a redraw is queued only when the target
        // actually moves.
        if (target == _arrowTarget) return;
        _arrowTarget = target;
        QueueRedraw();
    }

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", PlateBoxes.Plate(this));
        _label.AddThemeColorOverride("font_color", new Tokens(this).Colour(FeedbackStyle.Ink));
    }

    /// <summary>The tail pointing at the anchor.</summary>
    /// <remarks>Drawn from the bottom edge of the plate, at the point nearest the
    /// target, in local coordinates.</remarks>
    public override void _Draw()
    {
        var tokens = new Tokens(this);
        // The tail's base is three times Space(1) wide; with Space(1) = 4 that is 6 either side,
        // 12 across.
        float halfBase = tokens.Space(1) + tokens.Space(1) / 2f;

        Vector2 offset = _arrowTarget - Position;
        // Keeps the base within the plate's width. Max covers a plate narrower than the base: the
        // upper bound never drops below the lower, and the base sits at halfBase.
        float edge = Mathf.Clamp(offset.X, halfBase, Mathf.Max(halfBase, Size.X - halfBase));

        var tail = new[]
        {
            new Vector2(edge - halfBase, Size.Y),
            new Vector2(edge + halfBase, Size.Y),
            offset,
        };
        // A tail pointing back inside the plate is a crease, not an arrow.
        if (offset.Y <= Size.Y) return;
        DrawColoredPolygon(tail, tokens.Colour(FeedbackStyle.Plate));
    }
}
