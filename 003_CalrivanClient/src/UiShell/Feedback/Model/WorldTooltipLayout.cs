using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// Everything one world-anchored tooltip needs to be placed: where its anchor projects to on
/// screen, whether it is behind the camera, how far the camera is from the anchor, the size
/// of its panel, whether it shows only while the pointer is near, and whether it is kept
/// inside the screen.
///
/// Plain data with no engine reference, so the placement around it is a function the model
/// suite pins down (NFR-003, LAY-004 .. LAY-006, NFR-017 .. NFR-019).
/// </summary>
public sealed record WorldTooltipInput(
    long Id,
    Vector2 Projected,
    bool Behind,
    float Distance,
    Vector2 Size,
    bool Collapsible,
    bool Clamp);

/// <summary>
/// Where one world-anchored tooltip's panel sits this frame, and the point its arrow aims at.
///
/// The arrow's point is the anchor itself, and the placement is a function of that anchor and
/// nothing else -- never of the surface under the pointer, never of whether the pointer is
/// over the viewport at all. LAY-005 holds under any bounds: the normal
/// case is simply the clamp's identity case.
///
/// Whether the panel is drawn at all is a separate question, decided by
/// <see cref="WorldTooltipLayout.Shows"/>; the placement below is the same whether or not it shows.
/// </summary>
public sealed record WorldTooltipPlace(long Id, Vector2 Position, Vector2 ArrowTarget, bool Visible);

/// <summary>
/// The per-frame geometry of a set of world-anchored tooltips.
///
/// A collapsible card is drawn only while it is the one nearest the pointer (REQ-UI-009),
/// so at most one such card shows at a time (REQ-UI-012), and a card whose anchor
/// has fallen behind the camera is never drawn. All three are pure functions of the cards'
/// positions and the pointer, so the decision is pinned in the model suite (NFR-003 .. NFR-006).
/// </summary>
public static class WorldTooltipLayout
{
    /// <summary>
    /// Where a card's panel sits this frame: the panel's bottom-centre rests on the card's own
    /// anchor plus <paramref name="offset"/>, whatever surface is under the pointer (LAY-005).
    ///
    /// <paramref name="shown"/> decides visibility and nothing else; a card whose
    /// <see cref="WorldTooltipInput.Clamp"/> is false places at its offset unmoved, and the rest
    /// are kept inside <paramref name="screen"/>. The arrow's point is the anchor itself, so nothing
    /// about the panel -- its place, or whether it is drawn at all -- ever moves it
    /// (LAY-005).
    /// </summary>
    public static WorldTooltipPlace Place(WorldTooltipInput input, Vector2 offset, Rect2 screen, bool shown)
    {
        // bottom-centre is the panel's own size's business, here once and not at a call site
        var nominal = new Vector2(-input.Size.X / 2f, -input.Size.Y);
        // The result is the panel's top-left. With Size (200, 60), Projected (500, 400) and offset
        // (0, -12), nominal is (-100, -60) and the desired position is (400, 328). Clamping may
        // move only this value.
        var placed = PositionOf(input.Projected + offset + nominal, input, screen);
        // The arrow target is the raw projected anchor, whatever the clamp did. shown is stored as
        // given, and Place never decides visibility itself.
        return new WorldTooltipPlace(input.Id, placed, input.Projected, shown);
    }

    /// <summary>
    /// The order the cards are drawn in: a card whose
    /// anchor is nearer the camera comes later, so it is drawn on top of a card further away
    /// (LAY-003). Ties go to the smaller anchor id, so
    /// equidistant cards keep one order on every frame instead of swapping places under the pointer.
    /// </summary>
    public static IReadOnlyList<long> DrawOrder(IEnumerable<WorldTooltipInput> inputs) =>
        inputs.OrderBy(Depth).ThenBy(input => input.Id).Select(input => input.Id).ToList();

    /// <summary>
    /// The sort key for drawing (LAY-003): the negated camera distance, so nearer anchors sort later.
    /// </summary>
    public static float Depth(WorldTooltipInput input) => -input.Distance;

    /// <summary>
    /// The collapsible card, if any, whose anchor is within <paramref name="radius"/> of the
    /// pointer (REQ-UI-009); none while the pointer is over the UI.
    /// Cards behind the camera are never drawn, so they take no part in that either; of the
    /// rest, the one nearest the pointer wins, ties going to the smaller anchor id.
    /// </summary>
    public static long? NearestCollapsible(IEnumerable<WorldTooltipInput> inputs, Vector2 pointer, bool pointerOverUi, float radius)
    {
        // Over the interface no card is chosen, so every collapsible card hides until the pointer
        // is back over the world.
        if (pointerOverUi)
        {
            return null;
        }

        // The distance is in screen space, from the projected anchor to the pointer. The radius
        // test is inclusive, so a card exactly radius away still qualifies. Sorting by distance,
        // then id, gives the same winner for the same input.
        var candidates = inputs
            .Where(input => input.Collapsible)
            .Where(input => !input.Behind)
            .Select(input => (id: input.Id, distance: input.Projected.DistanceTo(pointer)))
            .Where(candidate => candidate.distance <= radius)
            .OrderBy(candidate => candidate.distance)
            .ThenBy(candidate => candidate.id)
            .ToList();

        // Cards 7 and 3 at 12 px beat card 9 at 20 px, and the tie between 7 and 3 goes to 3.
        return candidates.Count == 0 ? null : candidates[0].id;
    }

    /// <summary>
    /// Whether a card is drawn at all this frame: never while its anchor is behind the camera,
    /// and a collapsible card only when it is the one the pointer has chosen (REQ-UI-012).
    /// Where its panel sits is a different question, answered by <see cref="Place"/>.
    /// </summary>
    public static bool Shows(WorldTooltipInput input, long? activeCollapsible)
    {
        if (input.Behind)
        {
            return false;
        }

        // A non-collapsible card in front of the camera always shows. A collapsible one needs its
        // id to equal the active one, so a null activeCollapsible hides them all.
        return !input.Collapsible || activeCollapsible == input.Id;
    }

    /// <summary>
    /// With Clamp false the panel may lie partly or wholly off screen.
    /// </summary>
    private static Vector2 PositionOf(Vector2 desired, WorldTooltipInput input, Rect2 screen) =>
        input.Clamp ? TooltipPlacement.Clamp(desired, input.Size, screen) : desired;
}
