/*
 * Docks inspector windows at the right screen edge, keeping a history of opened frames, a current
 * entry and a single pinned entry in an InspectorHistory, and mapping entry window ids to live
 * WindowFrame objects. Most operations save the shown frames' scroll offsets, update the history,
 * close frames that dropped out of it, restore the chosen entry's scroll, then call Layout to
 * reposition panes and the pin-tab button. When the pinned presentation is a collapsed tab,
 * current and pinned frames share one slot and the tab button flips between them. A node-backed
 * queue runs deferred jobs after a delay, and a small helper sizes docked panes between the
 * content's natural height and the screen bottom.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Theme;
namespace Calrivan.Client.UiShell.Windows;
/// Retained inspector plus its browser state.
public sealed class InspectorHost : IInspectorHost
{
    /// <summary>
    /// Supplies the frame list, screen size and active input, and is the parent of the pin-tab
    /// button.
    /// </summary>
    readonly WindowController _controller;
    Button? _pinTab;
    /// <summary>
    /// In collapsed-tab presentation, true while the shared slot shows the pinned frame instead of
    /// the current one; most operations reset it to false.
    /// </summary>
    bool _showPinnedTab;
    readonly InspectorHistory _state = new();
    /// <summary>
    /// Keyed by frame LogicalId, matching InspectorHistoryEntry.WindowId; an entry whose id is
    /// missing here resolves to null in Frame.
    /// </summary>
    readonly Dictionary<string, WindowFrame> _frames = new();
    public InspectorHost(WindowController controller) => _controller = controller;
    public event Action<InspectorSelectionCovered>? SelectionCovered;
    public IWindowContent? Current => Frame(_state.Current)?.Content;
    public IWindowContent? Pinned => Frame(_state.Pinned)?.Content;
    public IReadOnlyList<InspectorHistoryEntry> History => _state.History;
    public IReadOnlyList<string> Breadcrumb => _state.Breadcrumb;
    public bool CanGoBack => _state.CanGoBack;
    /// <summary>
    /// Pinning is refused while any controller frame is already pinned, including one pinned
    /// outside this inspector.
    /// </summary>
    public bool CanPin => _state.CanPin && !_controller.Frames.Any(f => f.Pinned);
    public float InspectorWidth => 360f;
    public bool FloatingAllowed =>
        InspectorPresentationRules.FloatingAllowed(_controller.ActiveInput);
    public InspectorPinnedPresentation PinnedPresentation =>
        InspectorPresentationRules.PinnedPresentation(_state.Pinned != null, _controller.Screen.Size.X);
    public void Open(IWindowContent content, InspectorOrigin origin, Vector3? worldPoint = null)
    {
        // Reuses an open frame already showing this content, so opening the same content twice
        // focuses one frame instead of spawning a second.
        var frame = HostedFrame(content)
            ?? _controller.SpawnContent(content, null, route: false);
        frame.Docked = true;
        RecordDockChoice(frame);
        OpenFrame(frame, origin);
        // Runs after OpenFrame's Layout, so the coverage test sees the new pane positions.
        if (worldPoint is { } point) NotifyCoverage(point);
    }
    public bool Back()
    {
        RememberCurrent();
        // Captured before Back moves the history, since afterwards Current points at the earlier
        // entry and this frame could no longer be looked up.
        var replaced = Frame(_state.Current);
        if (!_state.Back()) return false;
        // Reached only when the history actually stepped back; a failed Back leaves every frame
        // open.
        replaced?.Close();
        _showPinnedTab = false;
        Restore(_state.Current);
        Layout();
        return true;
    }
    public void Close()
    {
        // Snapshot taken first so the frames can still be looked up after the history is closed.
        var entries = _state.History.ToArray();
        _state.Close();
        foreach (var entry in entries) Frame(entry)?.Close();
        _showPinnedTab = false;
        Layout();
    }
    public bool Pin()
    {
        if (!CanPin) return false;
        RememberCurrent();
        // After pinning, every frame from this snapshot except the newly pinned one is closed.
        var previous = _state.History.ToArray();
        if (!_state.Pin()) return false;
        Frame(_state.Pinned)?.SetPinnedDirect(true);
        foreach (var entry in previous)
            if (entry.WindowId != _state.Pinned?.WindowId) Frame(entry)?.Close();
        _showPinnedTab = false;
        Layout();
        return true;
    }
    public void Unpin()
    {
        RememberCurrent();
        var entry = _state.Unpin();
        if (entry == null || Frame(entry) is not { } frame) return;
        // The frame was resolved above, so it can be reopened as current after Close tears down
        // the history frames.
        Close();
        frame.SetPinnedDirect(false);
        _state.Open(entry, InspectorOrigin.Dock);
        _showPinnedTab = false;
        Restore(entry);
        Layout();
    }
    public void ClosePinned()
    {
        var frame = Frame(_state.Pinned);
        _state.ClosePinned();
        frame?.Close();
        _showPinnedTab = false;
        Layout();
    }
    public void Layout()
    {
        var tokens = new UiTokens(_controller);
        var pinned = Frame(_state.Pinned);
        EnsurePinTab();
        var collapsed = PinnedPresentation == InspectorPinnedPresentation.CollapsedTab;
        // The tab appears only in collapsed mode with both a pinned and a current frame; with no
        // current, the pinned frame takes the slot directly.
        _pinTab.Visible = pinned != null && collapsed && ShownCurrent() != null;
        _pinTab.Text = (pinned == null ? "" : _controller.Text(_showPinnedTab ? "Return to inspector" : "Pinned") + " · " + pinned.Title);
        _pinTab.CustomMinimumSize = new Vector2(InspectorWidth, tokens.ControlHeight(false));
        // Refreshes chrome of every open hosted frame, docked or floating.
        foreach (var frame in _frames.Values.Where(f => f.IsOpen).ToArray()) frame.RefreshChrome();
        PlacePanes(tokens);
        _controller.PresentationChanged();
    }
    internal void Refit()
    {
        // Before the first Layout the pin tab does not exist, and PlacePanes positions it.
        if (_pinTab == null)
            return;
        PlacePanes(new UiTokens(_controller));
    }
    void PlacePanes(UiTokens tokens)
    {
        var current = ShownCurrent();
        var pinned = Frame(_state.Pinned);
        var collapsed = PinnedPresentation == InspectorPinnedPresentation.CollapsedTab;
        // Example: screen width 1920, Space(4) of 16 gives 1920 - 16 - 360 = 1544 as the left x of
        // the main column; clamped at 0 on narrow screens.
        var rightEdge = Math.Max(0, _controller.Screen.Size.X - tokens.Space(4) - InspectorWidth);
        var topEdge = tokens.InspectorTop;
        // The current pane drops below the pin-tab row only while the tab is visible.
        var currentTop = topEdge + PinTabRow(tokens);
        _pinTab.Position = new Vector2(rightEdge, topEdge);
        HideUnplacedFrames(current, pinned, collapsed);
        if (current is { } currentFrame && CurrentPaneShown(collapsed, pinned))
            Place(tokens, currentFrame, new Vector2(rightEdge, currentTop));
        if (pinned is { } pinnedFrame)
        {
            // Side by side, the pinned pane sits one inspector width plus a Space(3) gap left of
            // the main column, aligned to the top edge.
            if (!collapsed)
                Place(tokens, pinnedFrame, new Vector2(rightEdge - InspectorWidth - tokens.Space(3), topEdge));
            else if (_showPinnedTab || current == null)
                Place(tokens, pinnedFrame, new Vector2(rightEdge, currentTop));
        }
    }
    WindowFrame? ShownCurrent() => Frame(_state.Current);
    internal void OpenFrame(WindowFrame frame, InspectorOrigin origin)
    {
        RememberCurrent();
        var before = _state.History.ToArray();
        // Registered before the history changes so Frame can resolve the new entry in the
        // following steps.
        _frames[frame.LogicalId] = frame;
        var opened = _state.Open(EntryFor(frame), origin);
        // Opening the pinned frame itself selects it through the collapsed tab rather than as
        // current.
        _showPinnedTab = opened.WindowId == _state.Pinned?.WindowId;
        CloseDroppedEntries(before, opened);
        Restore(opened);
        Layout();
        // Raised after Layout so the opened frame ends up above other windows.
        _controller.BringToFront(frame);
    }
    internal void RehomeFloat(WindowFrame frame) => OpenFrame(frame, InspectorOrigin.Inspector);
    internal void RehomePin(WindowFrame frame)
    {
        RememberCurrent();
        var before = _state.History.ToArray();
        _frames[frame.LogicalId] = frame;
        var entry = EntryFor(frame);
        // Opens then pins the frame, then reopens the earlier entries in their former order behind
        // it; no frame is closed here, unlike Pin.
        _state.Open(entry, InspectorOrigin.Dock);
        _state.Pin();
        foreach (var old in before) _state.Open(old, InspectorOrigin.Inspector);
        Layout();
    }
    internal void Detach(WindowFrame frame)
    {
        // Unlike Remove, saves scroll offsets first, for the frames that stay hosted.
        RememberCurrent();
        _state.RemoveWindow(frame.LogicalId);
        _frames.Remove(frame.LogicalId);
        Layout();
    }
    internal void Remove(WindowFrame frame)
    {
        _state.RemoveWindow(frame.LogicalId);
        _frames.Remove(frame.LogicalId);
        Layout();
    }
    void RecordDockChoice(WindowFrame frame)
    {
        // The docking preference is only recorded when floating is allowed for the active input.
        if (FloatingAllowed)
            frame.PrefersDocked = true;
    }
    /// <summary>
    /// Captures the frame's current scroll so Restore can bring it back later.
    /// </summary>
    static InspectorHistoryEntry EntryFor(WindowFrame frame) =>
        new(frame.LogicalId, frame.Title, frame.ScrollOffset);
    void Place(UiTokens tokens, WindowFrame frame, Vector2 position)
    {
        // Docked panes stop above the reserve kept for the HUD bar.
        var bottomLimit = _controller.Screen.Size.Y
            - DockedPaneFit.BottomReserve(tokens);
        var height = DockedPaneFit.Height(
            frame.ContentMinimum.Y, position.Y, bottomLimit, tokens.InspectorMinHeight);
        frame.Position = position;
        frame.Size = new Vector2(360f, height);
        frame.SetShown(true);
    }
    float PinTabRow(UiTokens tokens) =>
        _pinTab is { Visible: true } ? tokens.InspectorPinTabHeight : 0;
    /// <summary>
    /// Null for a null entry or one whose frame is no longer registered.
    /// </summary>
    WindowFrame? Frame(InspectorHistoryEntry? entry) =>
        entry == null || !_frames.TryGetValue(entry.WindowId, out var frame) ? null : frame;
    WindowFrame? HostedFrame(IWindowContent content) =>
        _controller.Frames.FirstOrDefault(f => f.IsOpen && f.Content == content);
    void RememberCurrent()
    {
        RememberFrame(Frame(_state.Current));
        RememberFrame(Frame(_state.Pinned));
    }
    void RememberFrame(WindowFrame? frame)
    {
        if (frame != null) _state.RememberState(frame.LogicalId, frame.ScrollOffset);
    }
    void Restore(InspectorHistoryEntry? entry)
    {
        // Skips entries without a hosted frame instead of failing.
        if (Frame(entry) is not { } frame || entry == null) return;
        frame.ScrollOffset = entry.ScrollOffset;
    }
    void CloseDroppedEntries(IEnumerable<InspectorHistoryEntry> before, InspectorHistoryEntry opened)
    {
        // Closes an earlier frame only when it left the history and is neither the entry just
        // opened nor the pinned one.
        foreach (var old in before)
            if (!_state.History.Any(e => e.WindowId == old.WindowId)
                && old.WindowId != opened.WindowId
                && old.WindowId != _state.Pinned?.WindowId)
                Frame(old)?.Close();
    }
    /// <summary>
    /// In collapsed mode the current pane yields the slot while the pinned tab is selected, unless
    /// nothing is pinned.
    /// </summary>
    bool CurrentPaneShown(bool collapsed, WindowFrame? pinned) =>
        !collapsed || !_showPinnedTab || pinned == null;
    /// <summary>
    /// In collapsed mode the pinned pane shows when selected or when there is no current frame to
    /// show instead.
    /// </summary>
    bool PinnedPaneShown(bool collapsed, WindowFrame? current) =>
        !collapsed || _showPinnedTab || current == null;
    void HideUnplacedFrames(WindowFrame? current, WindowFrame? pinned, bool collapsed)
    {
        // Only open docked frames are hidden; floating frames keep their own visibility.
        foreach (var frame in _frames.Values.Where(f => f.IsOpen && f.Docked).ToArray())
        {
            var shownCurrent = frame == current && CurrentPaneShown(collapsed, pinned);
            var shownPinned = frame == pinned && PinnedPaneShown(collapsed, current);
            if (!shownCurrent && !shownPinned)
                frame.SetShown(false);
        }
    }
    /// <summary>
    /// Lets callers use _pinTab without null checks after this returns.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_pinTab))]
    void EnsurePinTab()
    {
        if (_pinTab != null) return;
        _pinTab = new Button { Name = "RetainedPinTab" };
        // The button is created once and reused, so the handler is attached only once.
        _pinTab.Pressed += TogglePinnedPane;
        _controller.AddChild(_pinTab);
    }
    void TogglePinnedPane()
    {
        RememberCurrent();
        // Scroll is saved first so switching back restores the pane that was showing.
        _showPinnedTab = !_showPinnedTab;
        Restore(_showPinnedTab ? _state.Pinned : _state.Current);
        Layout();
    }
    void NotifyCoverage(Vector3 point)
    {
        var camera = _controller.GetViewport().GetCamera3D();
        // A point behind the camera has no usable screen projection, so no event is raised.
        if (camera == null || camera.IsPositionBehind(point)) return;
        var projected = camera.UnprojectPosition(point);
        // Fires only when the projected point lies inside a visible hosted frame.
        if (!_frames.Values.Any(f => f.Visible && f.Rect.HasPoint(projected))) return;
        // The leftmost visible frame edge bounds the uncovered area: frames at x 1184 and 1544
        // leave a rect 1184 wide from the left edge.
        var left = _frames.Values.Where(f => f.Visible).Select(f => f.Position.X)
            .DefaultIfEmpty(_controller.Screen.Size.X).Min();
        var visible = new Vector2(Math.Max(0, left), _controller.Screen.Size.Y);
        SelectionCovered?.Invoke(new InspectorSelectionCovered(point, new Rect2(Vector2.Zero, visible)));
    }
}
internal static class DockedPaneFit
{
    /// <summary>
    /// Keeps two spacing gaps around the HUD bar free below docked panes.
    /// </summary>
    public static float BottomReserve(UiTokens tokens) =>
        tokens.Space(4) + tokens.HudBarHeight + tokens.Space(4);
    // The content's natural height, capped at the room left above the bottom
    // limit, but never below the minimum.
    public static float Height(float natural, float top, float bottomLimit, float minimum) =>
        Math.Max(minimum, Math.Min(natural, bottomLimit - top));
}
/// <summary>
/// Runs queued jobs under an anchor node, at most one per frame, each once its
/// delay has passed; processing stops while the queue is empty.
/// </summary>
public partial class PrebuildQueue : Node
{
    public const double RebuildDelayS = 1.0;
    /// <summary>
    /// The fixed name lets Enqueue find an existing queue under the same anchor, so repeated calls
    /// reuse one node.
    /// </summary>
    const string NodeName = nameof(PrebuildQueue);
    /// <summary>
    /// Seconds accumulated only while processing; due times are relative to it, so pausing while
    /// idle shifts nothing already queued.
    /// </summary>
    double _clockS;
    public static void Enqueue(Node anchor, Action job, double delayS = 0)
    {
        var queue = anchor.GetNodeOrNull<PrebuildQueue>(NodeName);
        if (queue == null)
        {
            queue = new PrebuildQueue { Name = NodeName };
            anchor.AddChild(queue);
        }
        // Example: clock 3.0 with delay 1.0 gives due 4.0; delay 0 is due on the next processed
        // frame.
        queue._jobs.Add((job, queue._clockS + delayS));
        queue.SetProcess(true);
    }
    readonly List<(Action Job, double DueS)> _jobs = new();
    public PrebuildQueue() => SetProcess(false);
    public override void _Process(double delta)
    {
        _clockS += delta;
        // Scans in insertion order and runs the first due job; other due jobs wait for later
        // frames.
        for (var index = 0; index < _jobs.Count; index++)
        {
            if (_jobs[index].DueS > _clockS)
                continue;
            var job = _jobs[index].Job;
            // Removed, and processing possibly switched off, before the job runs, so a job that
            // enqueues again turns processing back on.
            _jobs.RemoveAt(index);
            if (_jobs.Count == 0) SetProcess(false);
            job();
            // Stops after one job, since the job may have changed the list being scanned.
            return;
        }
    }
}
