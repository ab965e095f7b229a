/*
 * Tracks tagged canvases and shows, hides or flips them by tag mask. When a toggle leaves every
 * matching canvas hidden, it pushes a callback onto the escape hierarchy that toggles that mask
 * back. After each change, it drops handlers whose mask now matches no canvas or has a visible
 * canvas, so escape offers an undo only while a group is hidden.
 */
using System;
using System.Collections.Generic;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;

namespace Calrivan.Client.Shell.Input;

public sealed class CanvasRegistry : ICanvasRegistry, IDisposable
{
    private readonly IEscapeHierarchy _escape;
    private readonly List<ITaggedCanvas> _canvases = new();
    /// <summary>
    /// Holds one cached delegate per mask, so the instance pushed onto the escape hierarchy is the
    /// same instance later passed to Remove.
    /// </summary>
    private readonly Dictionary<UiCanvasTag, Action> _restore = new();

    public CanvasRegistry(IEscapeHierarchy escape) => _escape = escape ?? throw new ArgumentNullException(nameof(escape));

    public void Register(ITaggedCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        // Compares references, so registering the same canvas twice keeps one entry.
        if (!_canvases.Exists(c => c == canvas)) _canvases.Add(canvas);
        RemoveStaleHandlers();
    }

    public void Unregister(ITaggedCanvas canvas)
    {
        ArgumentNullException.ThrowIfNull(canvas);
        _canvases.RemoveAll(c => c == canvas);
        RemoveStaleHandlers();
    }

    public void SetVisibility(UiCanvasTag mask, bool visible)
    {
        foreach (var c in Matching(mask)) c.Visible = visible;
        RemoveStaleHandlers();
    }

    public void Toggle(UiCanvasTag mask)
    {
        foreach (var c in Matching(mask)) c.Visible = !c.Visible;
        RemoveStaleHandlers();
        var now = Matching(mask);
        if (now.Count > 0 && now.TrueForAll(c => !c.Visible))
        {
            if (!_restore.TryGetValue(mask, out var cb))
            {
                cb = () => Toggle(mask);
                _restore.Add(mask, cb);
            }
            _escape.Push(cb);
        }
    }

    /// <summary>
    /// A canvas matches when it shares any bit with the mask, so mask A|B also selects a canvas
    /// tagged only B.
    /// </summary>
    private List<ITaggedCanvas> Matching(UiCanvasTag mask) => _canvases.FindAll(c => (c.Tags & mask) != 0);

    /// Removes escape handlers whose canvases are gone (deleted) or no longer all hidden (restored by other routes).
    private void RemoveStaleHandlers()
    {
        // The keys are copied first because entries are removed from the dictionary inside the
        // loop.
        foreach (UiCanvasTag mask in new List<UiCanvasTag>(_restore.Keys))
        {
            var matching = Matching(mask);
            if (matching.Count > 0 && matching.TrueForAll(c => !c.Visible)) continue;
            _escape.Remove(_restore[mask]);
            _restore.Remove(mask);
        }
    }

    public void Dispose()
    {
        foreach (var cb in _restore.Values) _escape.Remove(cb);
        _restore.Clear();
        _canvases.Clear();
    }
}
