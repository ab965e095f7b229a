/*
 * Declares the contracts between UI shell controls and the code that drives them; nothing here has
 * behaviour of its own. A list panel holds entries of one reference type and exposes filtered and
 * active views, paging, filter text, a category, and a caller-set chooser that returns a scene, or
 * null, for each entry. A notification bar exposes its content both as Notification lists and as
 * INotificationItem records. Object windows and tabs receive their subject through Attach, and tab
 * groups, save pickers and theme filter bars report changes through events.
 */
using System;
using System.Collections.Generic;

namespace Calrivan.Client.UiShell.Contracts;

public interface IListPanel<T> where T : class
{
    ListQuery<T> Query { get; set; }

    void Add(T entry);

    void Remove(T entry);

    void Clear();

    IReadOnlyList<T> Filtered { get; }

    IReadOnlyList<T> Active { get; }

    int Page { get; set; }

    int PageCount { get; }

    string FilterText { get; set; }

    string SelectedCategory { get; set; }

    ICategoryTree Categories { get; }

    /// <summary>
    /// Maps each entry to a nullable Godot PackedScene, and the setter lets callers swap that
    /// mapping at run time.
    /// </summary>
    Func<T, Godot.PackedScene?> WidgetChooser { get; set; }

    Action<IEntryWidget, T>? UpdateAction { get; set; }

    void ScrollTo(T entry);

    void Refresh();
}

public interface IMenuButton
{
    string Id { get; }

    string? HotkeyActionId { get; }

    bool Toggled { get; set; }

    bool Interactable { get; set; }
}

public interface INotificationBar
{
    void Add(Notification notification, bool silent = false);

    void Cancel(Notification notification);

    IReadOnlyList<Notification> Recent { get; }

    IReadOnlyList<Notification> Ongoing { get; }

    void SetStyle(NotificationStyle style);

    int MaxToasts { get; }

    int FoldedToastCount { get; }

    IReadOnlyList<INotificationItem> Items { get; }

    int BellCount { get; }
}

public interface INotificationGate
{
    TimeSpan DefaultCooldown { get; }

    /// <summary>
    /// Clock is a settable delegate returning TimeSpan, so the time source can be replaced, for
    /// instance with one that returns fixed values.
    /// </summary>
    Func<TimeSpan> Clock { get; set; }

    /// <summary>
    /// The notification is passed as a factory delegate rather than an instance, and cooldown may
    /// be left null.
    /// </summary>
    bool TryAdd(string id, Func<Notification> factory, TimeSpan? cooldown = null);
}

public interface INotificationItem
{
    long Id { get; }

    NotificationEntry Latest { get; }

    int Count { get; }

    double PostedAt { get; }

    bool Dismissed { get; }

    bool Quiet { get; }

    bool Cleared { get; }
}

/// <summary>
/// TObject is contravariant (in), so a tab written for a base type can stand where a tab for a
/// derived type is expected; for example, an IObjectTab&lt;object&gt; can be used as an
/// IObjectTab&lt;string&gt;.
/// </summary>
public interface IObjectTab<in TObject>
{
    void Attach(TObject obj);

    void OnShown();

    void OnHidden();
}

/// <summary>
/// TObject is invariant here, unlike in IObjectTab, because the Object getter returns it and Attach
/// takes it.
/// </summary>
public interface IObjectWindow<TObject> : IWindowContent
{
    TObject? Object { get; }

    void Attach(TObject obj);
}

public interface IParkWindowTabs
{
    void AddTab(string tabTag, string titleKey, Godot.PackedScene panel, int order);
}

public interface ISavePicker
{
    IReadOnlyList<SaveListEntry> Entries { get; }

    Calrivan.Client.Settings.Contracts.SaveListSort Order { get; set; }

    string ValidateSaveName(string name);

    bool NeedsOverwriteConfirmation(string name, string loadedPath);

    event Action<string> Picked;
}

public interface ITabGroup
{
    int Count { get; }

    int Active { get; }

    bool IsAvailable(int index);

    void SetAvailable(int index, bool available);

    void Open(int index);

    bool OpenByTag(string tabTag);

    void Cycle(int direction);

    event Action<int, int> Changed;
}

public interface IThemeFilterBar
{
    IReadOnlyList<string> Themes { get; }

    bool IsHidden(string themeTag);

    void SetHidden(string themeTag, bool hidden);

    void Solo(string themeTag);

    event Action Changed;
}

public interface ITitleMenu
{
    void Show();

    void Hide();

    bool Visible { get; }
}

public interface IWordFilter
{
    bool Matches(string filterText, IEnumerable<string> entryWords);
}
