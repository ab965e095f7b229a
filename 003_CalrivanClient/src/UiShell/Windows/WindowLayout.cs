/*
 * Works out where a window opens, how big it is, and how it is kept on screen, snapped beside
 * other windows and moved off collision areas. Every method reads its pixel margins and distances
 * from the shared Tunables, and the results are plain Godot vectors and rectangles. InitialSize
 * and InitialPosition take an optional saved value, and PushIntoScreen is reused by
 * InitialPosition. Resolve builds candidate moves and hands them to ShortestCandidate, which picks
 * one.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>Godot adapter for the window layout math.</summary>
public sealed class WindowLayout : IWindowLayout
{
    public WindowLayout(WindowLayoutTunables? tunables = null)
    {
        // A null argument falls back to this fixed set of defaults.
        Tunables = tunables ?? new WindowLayoutTunables(40f, 6f, 8f, 30f, 15f, 8f, 0.25f, 24f, 5f, 0.55f);
    }

    public WindowLayoutTunables Tunables { get; }

    public string WindowName(string name)
    {
        var parameter = name.IndexOf('(');
        // Everything from the first '(' onward is dropped: "Bag(2)" gives "Bag", "Bag (2)" keeps
        // its trailing space as "Bag ", and a name that starts with '(' gives "".
        return parameter < 0 ? name : name[..parameter];
    }

    public Vector2 InitialSize(
        Vector2 content,
        Vector2? saved,
        WindowSettings s,
        Vector2 extent)
    {
        var wanted = content.Round();
        var lastOpened = saved ?? wanted;
        if (!s.ContentSized)
        {
            // A saved size only applies on resizable axes, can only grow the content size, and is
            // capped at the extent less the margin. For example, content 300x200 and saved 500x150
            // on a wide enough extent with only horizontal resizing gives 500x200.
            if ((s.Resizable & WindowResizeAxes.Horizontal) != 0)
                wanted.X = Math.Max(wanted.X, Math.Min(lastOpened.X, extent.X - Tunables.SizeMarginPx));
            if ((s.Resizable & WindowResizeAxes.Vertical) != 0)
                wanted.Y = Math.Max(wanted.Y, Math.Min(lastOpened.Y, extent.Y - Tunables.SizeMarginPx));
        }
        // The maximums are applied after the saved size, so they override it.
        if (s.MaxWidth > 0)
            wanted.X = Math.Min(wanted.X, s.MaxWidth);
        if (s.MaxHeight > 0)
            wanted.Y = Math.Min(wanted.Y, s.MaxHeight);
        // This keeps both sides at least 1 pixel.
        return wanted.Max(Vector2.One);
    }

    public Vector2 InitialPosition(Vector2? saved, Vector2 size, WindowSettings s, Rect2 screen)
    {
        // A saved Zero position counts as no saved position.
        if (saved is { } previous && previous != Vector2.Zero)
            return new Vector2(
                OnScreen(previous.X, size.X, screen.Position.X, screen.End.X),
                OnScreen(previous.Y, size.Y, screen.Position.Y, screen.End.Y));

        // In the default case the point (DefaultPositionX, DefaultPositionY), as fractions of the
        // screen, becomes the window centre. For a 1920x1080 screen at 0.5, 0.5 with a 400x300
        // window, that gives 760, 390. LeftMenu places the window's bottom edge at the vertical
        // middle.
        var anchor = s.SpawnLocation switch
        {
            WindowSpawnLocation.BottomMenu => new Vector2(
                screen.Position.X + 15f,
                screen.End.Y - size.Y - 15f),
            WindowSpawnLocation.LeftMenu => new Vector2(
                screen.Position.X + 15f,
                screen.Position.Y + (screen.Size.Y * 0.5f) - size.Y),
            _ => screen.Position + screen.Size * new Vector2(s.DefaultPositionX, s.DefaultPositionY) - size * 0.5f,
        };
        return PushIntoScreen(new Rect2(anchor, size), screen).Position;
    }

    /// A saved position is kept on screen; a window larger than the screen
    /// may reach past the far edge, but starts no later than the title-bar
    /// reach before it.
    private float OnScreen(float at, float size, float start, float end)
    {
        var limit = size <= end - start ? end - size : end - Tunables.TitleBarReachPx;
        // Math.Max keeps the upper bound at or above start, because Math.Clamp throws when min
        // exceeds max, for example when end minus the reach falls below start.
        return Math.Clamp(at, start, Math.Max(start, limit));
    }

    public Rect2 PushIntoScreen(Rect2 frame, Rect2 screen)
    {
        // A frame larger than the screen is pinned to the screen's start, and the Math.Max keeps
        // Clamp from throwing.
        var x = Math.Clamp(frame.Position.X, screen.Position.X, Math.Max(screen.Position.X, screen.End.X - frame.Size.X));
        var y = Math.Clamp(frame.Position.Y, screen.Position.Y, Math.Max(screen.Position.Y, screen.End.Y - frame.Size.Y));
        return new Rect2(new Vector2(x, y), frame.Size);
    }

    /// Keeps the title-bar reach of the window on screen horizontally, and
    /// its title bar within the screen vertically.
    public Rect2 LimitToScreen(Rect2 frame, float titleHeight, Rect2 screen)
    {
        // Capping the reach at half the screen width keeps left at or below the right bound on
        // narrow screens. The window may then slide left until only that many pixels remain
        // visible.
        var visible = Math.Min(Tunables.TitleBarReachPx, screen.Size.X * 0.5f);
        var titleShown = Math.Min(titleHeight, screen.Size.Y);
        var left = screen.Position.X + visible - frame.Size.X;
        var x = Math.Clamp(frame.Position.X, left, Math.Max(left, screen.End.X - visible));
        var y = Math.Clamp(
            frame.Position.Y,
            screen.Position.Y,
            Math.Max(screen.Position.Y, screen.End.Y - titleShown));
        return new Rect2(new Vector2(x, y), frame.Size);
    }

    public Rect2 Snap(Rect2 dragged, IReadOnlyList<Rect2> others, Vector2 travel)
    {
        var snapped = dragged.Position;
        // <= snap distance: a 0px distance is still a snap.
        var horizontal = Tunables.SnapDistancePx + 0.001f;
        var vertical = horizontal;
        foreach (var other in others)
        {
            // Horizontal snap only while the horizontal pointer travel stays
            // within the snap travel, and only against an overlapping row.
            if (Math.Abs(travel.X) <= Tunables.SnapPointerTravelPx && dragged.Position.Y < other.End.Y && dragged.End.Y > other.Position.Y)
                foreach (var edge in new[] { other.End.X, other.Position.X - dragged.Size.X })
                {
                    // The two edges place the dragged window just right of the other, or just left
                    // of it. Comparing with the running best means the nearest edge across all
                    // others wins, and a tie keeps the first one found.
                    if (Math.Abs(edge - dragged.Position.X) < horizontal)
                    {
                        horizontal = Math.Abs(edge - dragged.Position.X);
                        snapped.X = edge;
                    }
                }

            // ...and the same vertically.
            if (Math.Abs(travel.Y) <= Tunables.SnapPointerTravelPx && dragged.Position.X < other.End.X && dragged.End.X > other.Position.X)
                foreach (var edge in new[] { other.End.Y, other.Position.Y - dragged.Size.Y })
                {
                    if (Math.Abs(edge - dragged.Position.Y) < vertical)
                    {
                        vertical = Math.Abs(edge - dragged.Position.Y);
                        snapped.Y = edge;
                    }
                }
        }
        // The axes snap independently, so one may snap while the other stays put.
        return new Rect2(snapped, dragged.Size);
    }

    public Vector2 Resolve(Rect2 frame, float titleHeight, CollisionResolver resolver, float scale, bool pushOut, Rect2 screen)
    {
        // Without pushOut, only the title-bar strip at the top of the frame is tested and moved.
        var target = pushOut ? frame : new Rect2(frame.Position, new Vector2(frame.Size.X, titleHeight));
        var area = resolver.Area;
        // Vector2.Zero means no move is needed.
        if (!target.Intersects(area, includeBorders: false) || resolver.Edges == ResolverEdges.None)
            return Vector2.Zero;
        var collisionLeft = area.Position.X;
        var collisionRight = area.End.X;
        var collisionTop = area.Position.Y;
        var collisionBottom = area.End.Y;
        if (resolver.Circle)
        {
            var center = area.GetCenter();
            // The radius is half the area's smaller side. The nearest point of the target to the
            // centre sets the chord: with radius 50 and a vertical offset of 30, the half-width x
            // is 40.
            var radius = Math.Min(area.Size.X, area.Size.Y) * 0.5f;
            var nearest = new Vector2(
                Math.Clamp(center.X, target.Position.X, target.End.X),
                Math.Clamp(center.Y, target.Position.Y, target.End.Y));
            if (nearest.DistanceSquaredTo(center) >= radius * radius)
                return Vector2.Zero;
            var horizontal = Math.Abs(nearest.X - center.X);
            var vertical = Math.Abs(nearest.Y - center.Y);
            var x = MathF.Sqrt(Math.Max(0f, (radius * radius) - (vertical * vertical)));
            var y = MathF.Sqrt(Math.Max(0f, (radius * radius) - (horizontal * horizontal)));
            collisionLeft = center.X - x;
            collisionRight = center.X + x;
            collisionTop = center.Y - y;
            collisionBottom = center.Y + y;
        }

        var candidates = new List<Vector2>();
        // Each candidate is the offset that clears one edge. Left and right moves add scaled
        // margins, but top and bottom moves add none.
        if ((resolver.Edges & ResolverEdges.Left) != 0) candidates.Add(new(collisionLeft - target.End.X - Tunables.ResolverMarginLeftPx * scale, 0));
        if ((resolver.Edges & ResolverEdges.Right) != 0) candidates.Add(new(collisionRight - target.Position.X + Tunables.ResolverMarginRightPx * scale, 0));
        if ((resolver.Edges & ResolverEdges.Top) != 0) candidates.Add(new(0, collisionTop - target.End.Y));
        if ((resolver.Edges & ResolverEdges.Bottom) != 0) candidates.Add(new(0, collisionBottom - target.Position.Y));
        return ShortestCandidate(frame, candidates, pushOut, screen);
    }

    private static Vector2 ShortestCandidate(Rect2 frame, List<Vector2> candidates, bool pushOut, Rect2 screen)
    {
        var best = Vector2.Zero;
        var bestLength = float.MaxValue;
        foreach (var candidate in candidates)
        {
            var moved = new Rect2(frame.Position + candidate, frame.Size);
            // With pushOut, a move that would leave the screen is skipped. If every candidate is
            // skipped, the result is Zero.
            if (pushOut && LeavesScreen(moved, screen))
                continue;
            // The strict comparison keeps the earliest of equal-length moves, so Left wins first,
            // then Right, Top and Bottom.
            if (candidate.LengthSquared() < bestLength)
            {
                best = candidate;
                bestLength = candidate.LengthSquared();
            }
        }
        return best;
    }

    private static bool LeavesScreen(Rect2 rect, Rect2 screen) =>
        rect.Position.X < screen.Position.X || rect.Position.Y < screen.Position.Y ||
        rect.End.X > screen.End.X || rect.End.Y > screen.End.Y;
}
