using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.UiShell.Feedback.Model;
using Chrome = Calrivan.Client.UiShell.Contracts;
using Logic = Calrivan.Client.UiShell.Feedback.Model.WorldTooltipLayout;
using Tokens = Calrivan.Client.UiShell.Theme.UiTokens;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>Many named anchors at once, each a floating bubble on the world.</summary>
public partial class WorldTooltipLayer : Control, Chrome.IWorldTooltipController
{
    private readonly List<WorldBubble> _bubbles = new();
    private readonly Func<Camera3D> _camera;
    /// <summary>
    /// Ids start at 1 and only grow, so a removed bubble's id is never handed out again and
    /// DrawOrder's ids stay unambiguous.
    /// </summary>
    private long _nextId = 1;

    public WorldTooltipLayer(Func<Camera3D> camera)
    {
        _camera = camera ?? throw new ArgumentNullException(nameof(camera));
        Name = "WorldTooltips";
        // A tooltip describes the thing behind it; it must never take the
        // pointer away from whatever it points at.
        MouseFilter = MouseFilterEnum.Ignore;
    }

    public IReadOnlyList<WorldBubble> Bubbles => _bubbles;

    /// <summary>Where the pointer is, and whether a UI surface is beneath it.</summary>
    /// <remarks>A seam so a test can supply the pointer; when unset, the layer
    /// reads the mouse position and the viewport's hovered control.</remarks>
    public Func<(Vector2 Position, bool OverUi)>? PointerState { get; set; }

    public Chrome.IWorldTooltip Create(Vector3 anchor, string text, bool collapsible = false, bool clampToScreen = true)
    {
        var bubble = new WorldBubble(_nextId++, anchor, text, collapsible, clampToScreen, RemoveBubble);
        _bubbles.Add(bubble);
        AddChild(bubble);
        return bubble;
    }

    public override void _Ready() =>
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

    public override void _Process(double delta) => Layout();

    /// <summary>Arrange every bubble for the current frame.</summary>
    /// <remarks>Exposed so a test can drive a known frame instead of racing the
    /// engine's own process loop for one.</remarks>
    public void Layout()
    {
        var camera = _camera();
        // With no camera or no bubbles the frame is skipped, and bubbles keep their last
        // placement.
        if (camera == null || _bubbles.Count == 0) return;

        var tokens = new Tokens(this);
        // Inputs are built in the same order as _bubbles, which the Zip below relies on to pair
        // each bubble with its own input.
        var inputs = _bubbles.Select(bubble => InputOf(bubble, camera)).ToList();
        // A supplied PointerState replaces the real mouse and hover check entirely.
        var (pointer, overUi) = PointerState?.Invoke()
            ?? (GetLocalMousePosition(), GetViewport().GuiGetHoveredControl() != null);
        var focused = Logic.NearestCollapsible(inputs, pointer, overUi, tokens.Space(6));

        var screen = new Rect2(Vector2.Zero, Size);
        // Negative Y is upward on screen.
        var anchorDrop = new Vector2(0, -tokens.Space(2));

        foreach (var (bubble, input) in _bubbles.Zip(inputs))
        {
            var visible = Logic.Shows(input, focused);
            var place = Logic.Place(input, anchorDrop, screen, visible);
            bubble.Visible = place.Visible;
            bubble.Position = place.Position;
            bubble.AimAt(place.ArrowTarget);
        }

        // Child order is paint order.
        var order = Logic.DrawOrder(inputs);
        // Moving order[i] to index i in sequence leaves the children exactly in draw order, so
        // later bubbles paint over earlier ones.
        for (int i = 0; i < order.Count; i++)
            MoveChild(_bubbles.First(bubble => bubble.Id == order[i]), i);
    }

    private WorldTooltipInput InputOf(WorldBubble bubble, Camera3D camera)
    {
        // UnprojectPosition answers in the layout space of whatever viewport
        // the camera renders into; the inverse canvas transform brings it into
        // this layer's own space.
        var viewSpace = camera.UnprojectPosition(bubble.WorldAnchor);
        var panelSpace = GetGlobalTransformWithCanvas().AffineInverse() * viewSpace;

        var behind = camera.IsPositionBehind(bubble.WorldAnchor);
        var distance = camera.GlobalPosition.DistanceTo(bubble.WorldAnchor);

        // Reset first so the minimum size reflects the current text; otherwise a bubble whose text
        // got shorter would keep its old, larger size.
        bubble.ResetSize();
        var footprint = bubble.GetCombinedMinimumSize();
        return new WorldTooltipInput(bubble.Id, panelSpace, behind, distance, footprint, bubble.Collapsible, bubble.ClampToScreen);
    }

    private void RemoveBubble(WorldBubble bubble)
    {
        // A second Remove of the same bubble finds nothing and does nothing.
        if (!_bubbles.Remove(bubble)) return;
        RemoveChild(bubble);
        bubble.QueueFree();
    }
}
