using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.Ui.Chat;

/// <summary>
/// WoW-style chat bubbles: each entity's latest spoken line drifts as a floating
/// card over its head for four seconds. A bubble is a <see cref="UiShell.Contracts.IWorldTooltip"/>
/// anchored at the head — no panel background, the same parent-controlled hidden-mouse
/// configuration as the name tag and the unit's tips, so walking the cursor through a
/// speaking unit's head never hides the interaction target.
/// </summary>
public partial class ChatBubbles : Node
{
    /// <summary>How long a line stays over its head, in milliseconds — WoW's four seconds.</summary>
    public const int ShownMs = 4000;

    /// <summary>Cap on simultaneous bubbles. Chat is unbounded and the world is not;
    /// past this the oldest bubble yields to the newest line.</summary>
    public const int MaxBubbles = 24;

    /// <summary>World height of the bubble anchor above an entity's origin point (the
    /// gameplay root sits on the entity's feet): above a typical commoner's head,
    /// clear of the three-line name tag.</summary>
    public const float HeadHeight = 2.2f;

    private readonly IWorldTooltipController _tooltips;
    private readonly Func<uint, Vector3?> _position;

    /// <summary>
    /// Extra anchor height added for one entity — the NPC card passes a yaw-independent
    /// read of its head volume, so a third-person camera (whose screen-right axis varies
    /// with yaw) does not decide whether a bubble reads as "tall" or "short". Zero by
    /// default: the PC plugin's own head volume matches <see cref="HeadHeight"/>.
    /// </summary>
    public Func<uint, float> Lift { get; init; } = _ => 0f;

    private readonly List<Bubble> _bubbles = new();

    public Func<long> Clock { get; set; } = () => (long)Time.GetTicksMsec();

    public ChatBubbles(IWorldTooltipController tooltips, Func<uint, Vector3?> position)
    {
        _tooltips = tooltips ?? throw new ArgumentNullException(nameof(tooltips));
        _position = position ?? throw new ArgumentNullException(nameof(position));
        Name = "ChatBubbles";
    }

    public int Count => _bubbles.Count;

    /// <summary>
    /// Replaces the text of <paramref name="entity"/>'s current bubble, or raises a
    /// new one above its head for four seconds. A replacement keeps its place and
    /// renews the timer; an entity already gone (no body to anchor to) raises nothing.
    /// </summary>
    public void Show(uint entity, string text)
    {
        if (entity == uint.MaxValue || _position(entity) is not Vector3 here)
            return;
        // For example, a clock reading of 10000 gives an Until of 14000.
        long until = Clock() + ShownMs;
        int slot = _bubbles.FindIndex(b => b.Entity == entity);
        if (slot >= 0)
        {
            Bubble existing = _bubbles[slot];
            existing.Tip.Text = text;
            // Removing and re-adding moves the renewed bubble to the end of the list, so index 0
            // is always the bubble shown or renewed longest ago.
            _bubbles.RemoveAt(slot);
            _bubbles.Add(existing with { Until = until });
            return;
        }
        // The list is ordered by last Show, so the cap evicts index 0. Its tip is removed before
        // the entry is dropped so no card is left behind in the world.
        if (_bubbles.Count >= MaxBubbles)
        {
            _bubbles[0].Tip.Remove();
            _bubbles.RemoveAt(0);
        }
        IWorldTooltip tip = _tooltips.Create(here + Vector3.Up * (HeadHeight + Lift(entity)), text);
        _bubbles.Add(new Bubble(entity, tip, until));
    }

    /// <summary>
    /// The line over <paramref name="entity"/>'s head, or "" when it is silent —
    /// readback for tests and the "says where they are" scene.
    /// </summary>
    public string TextOver(int entity)
    {
        foreach (Bubble bubble in _bubbles)
            if ((int)bubble.Entity == entity)
                return bubble.Tip.Text;
        return string.Empty;
    }

    /// <summary>
    /// Whether <paramref name="entity"/>'s bubble is drawn fully inside the
    /// selected gameplay camera's visible area: a laid-out card with real ink,
    /// inside the viewport rect on all four sides, its anchor in front of the
    /// camera. This is the screen-level half of "visible over the head" — readback
    /// for the chat scene, not self-reporting.
    /// </summary>
    public bool OnScreen(int entity)
    {
        if (Drawn(entity) is not (Rect2 rect, Vector2 anchor) || GetViewport() is not Viewport viewport)
            return false;
        return viewport.GetVisibleRect().Encloses(rect)
            && anchor.X >= rect.Position.X && anchor.X <= rect.End.X
            && anchor.Y >= rect.End.Y       // above the card…
            && anchor.Y - rect.End.Y <= 2f * rect.Size.Y;  // …and attached to it
    }

    /// <summary>"text + screen rect + anchor" of the entity's bubble — the drawn
    /// diagnosis half of <see cref="OnScreen"/>.</summary>
    public string ScreenState(int entity)
    {
        if (Drawn(entity) is (Rect2 rect, Vector2 anchor))
            return $"rect={rect} anchor={anchor}";
        return "none";
    }

    private (Rect2 Rect, Vector2 Anchor)? Drawn(int entity)
    {
        Camera3D? camera = GetViewport()?.GetCamera3D();
        if (camera == null)
            return null;
        foreach (Bubble bubble in _bubbles)
        {
            if ((int)bubble.Entity != entity)
                continue;
            // Tips that are not Controls, are hidden, or are not yet laid out (under 1 px) do not
            // count as drawn.
            if (bubble.Tip is not Control control || !control.IsVisibleInTree()
                || control.Size.X < 1f || control.Size.Y < 1f)
                continue;
            // The card rect and the unprojected anchor are both in viewport coordinates, so they
            // can be compared with the visible rect.
            return (control.GetGlobalTransformWithCanvas() * new Rect2(Vector2.Zero, control.Size),
                camera.UnprojectPosition(bubble.Tip.Anchor));
        }
        return null;
    }

    /// <summary>Removes every bubble (scene fixture swaps).</summary>
    public void Clear()
    {
        foreach (Bubble bubble in _bubbles)
            bubble.Tip.Remove();
        _bubbles.Clear();
    }

    public override void _Process(double delta)
    {
        long now = Clock();
        // Iterating backwards lets RemoveAt run without skipping the next entry.
        for (int i = _bubbles.Count - 1; i >= 0; i--)
        {
            Bubble bubble = _bubbles[i];
            // A bubble ends when its time runs out or when its entity no longer has a position.
            if (now >= bubble.Until || _position(bubble.Entity) is not Vector3 here)
            {
                bubble.Tip.Remove();
                _bubbles.RemoveAt(i);
                continue;
            }
            // The anchor is recomputed every frame so the card follows a moving head.
            bubble.Tip.Anchor = here + Vector3.Up * (HeadHeight + Lift(bubble.Entity));
        }
    }

    /// <summary>
    /// Leaving the tree removes every tip so none outlive this node.
    /// </summary>
    public override void _ExitTree() => Clear();

    private sealed record Bubble(uint Entity, IWorldTooltip Tip, long Until);
}
