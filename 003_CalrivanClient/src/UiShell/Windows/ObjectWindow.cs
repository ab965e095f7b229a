using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>
/// A window bound to a specific game object, with optional per-object tabs (e.g. Refiner: Run / Recipes).
///
/// Invariants:
///  - The window never outlives the subject object: RefreshSubject closes it when the object
///    is destroyed.
/// </summary>
public sealed class ObjectWindow<TObject> : IObjectWindow<TObject>, IWindowContent, IWindowSubject
{
    private readonly WindowContent _content;
    private readonly Func<TObject, bool> _exists;
    private readonly Action<TObject, bool>? _highlight;
    private readonly IObjectTab<TObject>[] _tabs;
    private IWindowFrame? _frame;
    private bool _attached;
    private bool _shown;

    public ObjectWindow(
        WindowContent content,
        Func<TObject, bool> exists,
        IObjectTab<TObject>[]? tabs = null,
        Action<TObject, bool>? highlight = null)
    {
        _content = content;
        _exists = exists;
        _tabs = tabs ?? Array.Empty<IObjectTab<TObject>>();
        _highlight = highlight;
        _content.Adapter = this;
    }

    /// <summary>The object this window is showing.</summary>
    public TObject Object { get; private set; } = default!;

    public Control Root => _content.Root;

    public WindowSettings Settings => _content.Settings;

    public string Title => _content.Title;

    public string WindowName => _content.WindowName;

    public void Attach(TObject obj)
    {
        // Re-attaching while the window is visible must leave the binding consistent:
        // the old subject loses its pulse and the visible tab belongs to the new one.
        if (_shown)
        {
            // The old tab is hidden while Object still names the old subject, so its OnHidden sees
            // the object it was shown for.
            HideActiveTab();

            // Before the first Attach, Object is default and there is no pulse to clear.
            if (_attached)
            {
                _highlight?.Invoke(Object, false);
            }
        }

        Object = obj;
        _attached = true;

        foreach (var tab in _tabs)
        {
            // Every tab is rebound, not just the active one, so a later tab switch shows the new
            // subject.
            tab.Attach(obj);
        }

        if (_shown)
        {
            _highlight?.Invoke(Object, true);
            ShowActiveTab();
        }
    }

    /// <summary>
    /// This throws InvalidCastException when obj is not a TObject.
    /// </summary>
    public void AttachSubject(object obj) => Attach((TObject)obj);

    public void OnAttached(IWindowFrame frame)
    {
        _frame = frame;
        _content.OnAttached(frame);
    }

    public void OnShown()
    {
        // This guard keeps TabChanged from being subscribed twice by a repeated show.
        if (_shown)
        {
            return;
        }

        _shown = true;
        _content.OnShown();

        // The subject's pulse is a visibility state too: a reopen must put it back,
        // not just bring the tab to the front.
        if (_attached)
        {
            _highlight?.Invoke(Object, true);
        }

        if (_content.Tabs is { } tabs)
        {
            // The subscription lives only while shown and is removed in OnHidden.
            tabs.Changed += TabChanged;
        }

        ShowActiveTab();
    }

    public void OnHidden()
    {
        // OnClosed always calls OnHidden, so this guard keeps a close after a hide from hiding
        // twice.
        if (!_shown)
        {
            return;
        }

        // Hide the active tab first, before the window's content is hidden.
        HideActiveTab();

        if (_content.Tabs is { } tabs)
        {
            tabs.Changed -= TabChanged;
        }

        if (_attached)
        {
            _highlight?.Invoke(Object, false);
        }

        _shown = false;
        _content.OnHidden();
    }

    public void OnClosed()
    {
        // A window closed while shown still hides its tab and clears its pulse.
        OnHidden();
        _content.OnClosed();
        // With the frame dropped, a later RefreshSubject cannot close this window again.
        _frame = null;
    }

    /// <summary>Object windows are destroyed with their subject (Refiner open during Empty).</summary>
    public void RefreshSubject()
    {
        // Nothing is checked before Attach, because Object is still default.
        if (_attached && !_exists(Object))
        {
            _frame?.Close();
        }
    }

    private bool Managed(int index)
    {
        // When the tab set drives a tab's show/hide itself, this window must not fire it a second
        // time. "== true" makes a missing tab set count as unmanaged.
        return _content.Tabs?.ManagesLifecycle(index, _tabs[index]) == true;
    }

    private bool IsTabIndex(int index) => index >= 0 && index < _tabs.Length;

    private void ShowActiveTab()
    {
        // Without a tab set, only tab 0 is ever shown.
        int index = _content.Tabs?.Active ?? 0;

        // A tab is shown only once attached, keeping ObjectTab's rule that a shown tab has its
        // object.
        if (_attached && IsTabIndex(index) && !Managed(index))
        {
            _tabs[index].OnShown();
        }
    }

    private void HideActiveTab()
    {
        int index = _content.Tabs?.Active ?? 0;

        if (_attached && IsTabIndex(index) && !Managed(index))
        {
            _tabs[index].OnHidden();
        }
    }

    private void TabChanged(int before, int after)
    {
        if (_attached && IsTabIndex(before) && !Managed(before))
        {
            _tabs[before].OnHidden();
        }

        if (_attached && IsTabIndex(after) && !Managed(after))
        {
            _tabs[after].OnShown();
        }
    }
}
