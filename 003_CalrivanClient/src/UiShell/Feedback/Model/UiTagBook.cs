using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.UiShell.Feedback.Model;

/// <summary>
/// The tags that are meaningful right now, and the widgets each names (REQ-UI-D-031 .. D-038).
///
/// A store outlives a screen: a closed window leaves its frame released, and this lists the
/// frame of the screen the player last had open until something lets it go. Left to lapse,
/// that stale mapping would let a tool point at a widget nobody can see (D-031), so the
/// registry is the part of the store that cannot be left behind, and holds no engine
/// reference at all (NFR-003, NFR-004).
/// </summary>
public sealed class UiTagBook<TWidget> where TWidget : class
{
    /// <summary>
    /// Both sets compare ordinally, so tags that differ only in case are distinct names.
    /// </summary>
    private readonly Dictionary<string, TWidget> _widgets = new(StringComparer.Ordinal);
    private readonly HashSet<string> _highlighted = new(StringComparer.Ordinal);

    /// <summary>
    /// The highlighted tags that still name a registered widget, in a deterministic order.
    /// </summary>
    public IReadOnlyList<string> Highlighted() =>
        _highlighted.OrderBy(tag => tag, StringComparer.Ordinal).ToList();

    /// <summary>
    /// Names <paramref name="widget"/> by <paramref name="tag"/>, taking the name over from
    /// whoever named it before: the newest widget to ask for a tag is the one a panel is
    /// showing, and the stale one is what a dismissed frame left behind. Re-registering the
    /// widget a tag already names is a no-op, so an ordinary rebuild leaves a standing
    /// highlight where it was (D-031 .. D-037).
    /// </summary>
    public void Register(string tag, TWidget widget)
    {
        RequireTag(tag);
        ArgumentNullException.ThrowIfNull(widget);

        // Identity, not Equals, decides a takeover: a different instance takes the tag and drops
        // its highlight, while the same instance keeps it.
        if (_widgets.TryGetValue(tag, out var previous) && !ReferenceEquals(previous, widget))
        {
            _highlighted.Remove(tag);
        }

        _widgets[tag] = widget;
    }

    /// <summary>
    /// Drops the name <paramref name="tag"/> and any highlight on it.
    /// </summary>
    public void Unregister(string tag)
    {
        // Clearing both sets together keeps the rule that every highlighted tag names a registered
        // widget. An unknown tag changes nothing.
        _widgets.Remove(tag);
        _highlighted.Remove(tag);
    }

    /// <summary>
    /// Sets or clears a tag's highlight, returning whether the tag names a widget
    /// (D-036 .. D-038). A highlight is asked for against a widget
    /// that is open, so a tag nothing names has nothing to outline.
    /// </summary>
    public bool Highlight(string tag, bool on)
    {
        // Checking registration first keeps highlights a subset of registered tags. An unknown tag
        // returns false whether on or off.
        if (!_widgets.ContainsKey(tag))
        {
            return false;
        }

        if (on)
        {
            _highlighted.Add(tag);
        }
        else
        {
            _highlighted.Remove(tag);
        }

        return true;
    }

    /// <summary>The widget a tag names, or <c>null</c> once its frame has been released.</summary>
    public TWidget? Find(string tag) => _widgets.GetValueOrDefault(tag);

    /// <summary>
    /// Forgets every name <paramref name="alive"/> turns down, so a widget whose frame has
    /// been released stops being namable without anyone calling <see cref="Unregister"/>:
    /// a released frame leaves no close callback, and its tags would linger until exactly the
    /// next screen named the same ones (D-031 .. D-033).
    /// </summary>
    public void Prune(Func<TWidget, bool> alive)
    {
        // ToList snapshots the dead tags before Unregister edits the dictionary, which would
        // otherwise break the enumeration. alive is asked once per registered widget.
        foreach (var tag in _widgets.Where(pair => !alive(pair.Value)).Select(pair => pair.Key).ToList())
        {
            Unregister(tag);
        }
    }

    /// <summary>
    /// Only Register checks tags, so a blank tag can never become a name.
    /// </summary>
    private static void RequireTag(string tag)
    {
        if (string.IsNullOrWhiteSpace(tag))
        {
            throw new ArgumentException("a tag is a non-blank name", nameof(tag));
        }
    }
}
