using System;
using System.Collections.Generic;
using System.Threading;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>
/// One settings tab: a stable name, its page <see cref="Title"/> and the fill
/// the window calls when the tab is shown (rebuilding from the settings
/// snapshot every time, so a page never displays a stale value).
/// </summary>
public sealed record SettingsTab(string Name, string Title, SkinGlyph Glyph, Action<SettingsPage> Fill);

/// <summary>
/// The seams GAME owns and the settings window is built from: which tabs exist
/// and what each page contains. The engine specifies behaviour only (MGA §1),
/// and the catalogue — every user-facing id, its aliases, the group order, the
/// mode-conditional list and each localized label — is static content, so it
/// lives in the processes per docs/separation-of-concern.md; the engine keeps
/// the rows, draggables and dropdowns a catalogue is filled in with. Nothing
/// here changes a default — the value a page renders from is the one
/// UserSettings already persists and RuntimeConfig already applies; a session
/// without them keeps the placeholder tabs of the current generation.
/// </summary>
/// <remarks>
/// Registered once at startup (GAME's entry point) and live thereafter — the
/// same seam as the app pillows, the side pages and UserSettings.Registered:
/// every settings window reads the then-current value, so no instance is
/// handed the window subsystem and nothing caches an instance. The settings
/// store needs no such seam: every page takes it from
/// <see cref="SettingsPage.Settings"/>, the one instance registered at the
/// composition root for the whole process.
/// </remarks>
public sealed record SettingsWindowParts
{
    /// <summary>
    /// Null until Register succeeds. It is never reset, so the first registration holds for the
    /// process.
    /// </summary>
    private static SettingsWindowParts? _registered;

    /// <summary>The registered parts; a no-op set until the game has one.</summary>
    public static SettingsWindowParts Current
        => Volatile.Read(ref _registered) ?? Default;

    /// <summary>
    /// Registers GAME's parts, exactly once per process and before any
    /// settings window is built.
    /// </summary>
    public static void Register(SettingsWindowParts parts)
    {
        // A null set is rejected before the slot is touched, so it can never occupy the one
        // registration.
        ArgumentNullException.ThrowIfNull(parts);
        // Sets the slot only while it is still null. Of two concurrent calls exactly one wins, and
        // the loser sees the winner's value.
        var previous = Interlocked.CompareExchange(ref _registered, parts, null);
        // A second call throws and leaves the first set in place, rather than swapping parts under
        // windows already built.
        if (previous is not null)
            throw new InvalidOperationException("the settings window parts were registered twice");
    }

    /// <remarks>
    /// No tab is named "Game Settings": the settings window IS the game's own
    /// settings menu, so it calls the first tab plain Game (docs/design.md
    /// Q35). "Game Settings" stays reserved for the engine context's pre-game
    /// category (MGA §11.3.4) and for the Global Settings tab's catalogue
    /// label (SE §7.11), both of which mean the engine's.
    /// </remarks>
    private static readonly SettingsWindowParts Default = new()
    {
        Tabs = Array.Empty<SettingsTab>(),
    };

    /// <summary>
    /// Fills the Game tab's sections (Language first, then Gameplay) into the
    /// page GAME supplies. These are GAME's own cross-game settings
    /// (docs/design.md Q35); the catalogue's Global Settings category is
    /// GAME's too (<see cref="Tabs"/>).
    /// </summary>
    public Action<SettingsPage>? GameRows { get; init; }

    /// <summary>
    /// Fills Control, whose parent page is GAME's Controls tab
    /// (Movement, Camera, Action, mouse and keyboard) — keybindings are
    /// GAME's, rebound live through the shared IKeyMappingRegistry.
    /// </summary>
    public Action<SettingsPage>? ControlsRows { get; init; }

    /// <summary>
    /// The pill rail's tabs, in rail order (docs/ui.md §4.1, Q35). The engine
    /// runs whatever it is given; an empty list keeps the current placeholder
    /// tabs, so the window still renders with nothing registered.
    /// </summary>
    public IReadOnlyList<SettingsTab> Tabs { get; init; } = Array.Empty<SettingsTab>();
}

/// <summary>
/// The seams a settings page is built from: the settings snapshot reader and
/// the pill pages the rows share. A page never reaches the window subsystem
/// itself — SettingsWindow.Build already reads the registered parts, and every
/// page is content GAME fills in through SettingsWindowParts — so the window
/// handed to its builder is always the real one, never a null in a context
/// that forgot a cast.
/// </summary>
public sealed class SettingsPage
{
    private readonly SettingsWindow _window;

    /// <summary>
    /// Internal so that only the window builds pages. None of the arguments are null-checked here.
    /// </summary>
    internal SettingsPage(SettingsWindow window, VBoxContainer box, ISettingsStore settings, MenuStrings text)
    {
        _window = window;
        Box = box;
        Settings = settings;
        Strings = text;
    }

    /// <summary>The page's content column, for rows the shared controls below do not cover.</summary>
    public VBoxContainer Box { get; }

    /// <summary>
    /// One read of the settings snapshot this page is filling in (MGA §11.9.3
    /// "a consumer takes the current stored settings once and consumes that
    /// value"), taken when the page is built and never a cached Instance
    /// reference. A page rendering two rows still reads one consistent
    /// snapshot; the store's commit-and-notify is what re-broadcasts to every
    /// already-bound system (MGA §11.4), so the separate window rebuilds on
    /// its own pull whenever the stored value changes while it is open.
    /// </summary>
    public ISettingsStore Settings { get; }

    /// <summary>
    /// The lookup a row's strings are resolved through, held for the parts
    /// that need them pre-resolved rather than per-keystroke: the rebindable
    /// key list's keycaps and clash lines, drawn inside the registry's own
    /// singleton.
    /// </summary>
    public MenuStrings Strings { get; }

    /// <summary>An English key's current translation; untranslated keys and fallback roots come back as themselves.</summary>
    public string Text(string key) => Strings.Get(key);

    /// <summary>A run of keys in one pass, in the same order — for a column the window lines up.</summary>
    public List<string> Texts(params string[] keys)
    {
        // Sized to the input. An empty call returns an empty list, and the order of keys is kept
        // one-to-one.
        var result = new List<string>(keys.Length);
        foreach (var key in keys)
            result.Add(Strings.Get(key));
        return result;
    }

    /// <summary>
    /// The one write path every control uses: an atomic read-modify-write that
    /// reports whether the snapshot changed, the subscribed settings windows
    /// and widgets refresh through the store, and the store broadcasts the
    /// process-wide language refresh when <c>language</c> is it
    /// (docs/ui.md §4.1).
    /// </summary>
    public void Change(Func<UserSettings, UserSettings> change) => Settings.Update(change);

    /// <summary>
    /// A group heading. Headings carry an id so the master's section index can
    /// find them (docs/settings-rows-pages.md "Selection and Focus":
    /// discovery reads the owning Section or Page head).
    /// </summary>
    public Label Heading(string name, string label)
    {
        // The Name is the id the section index finds the heading by. The label is translated once
        // here, so a language change shows only after the page is rebuilt.
        var head = new Label { Name = name, Text = Strings.Get(label), ThemeTypeVariation = "SectionHead" };
        // Headings and rows land in Box in call order, which is the order the page shows.
        Box.AddChild(head);
        return head;
    }

    /// <summary>
    /// The window's slider, inside the section's rows master rather than in
    /// the page box — the master paints the short section frame and its
    /// reveal/scroll machinery, and a loose sibling box would rely on the
    /// row's own transparent panel happening to align with the master's
    /// column (docs/ui-settings.md "Settings Master").
    /// </summary>
    public HSlider Slider(string name, string label, double min, double max, double step, double value,
        Action<double> changed, Func<double, string>? format = null)
        => _window.Slider(Box, name, label, min, max, step, value, changed, format);

    /// <summary>The window's dropdown, inside the section's rows master (see <see cref="Slider"/>).</summary>
    public OptionButton Choice(string name, string label, IReadOnlyList<string> items, int selected,
        Action<int> changed)
        => _window.Choice(Box, name, label, items, selected, changed);

    /// <summary>The window's switch, inside the section's rows master (see <see cref="Slider"/>).</summary>
    public CheckButton Toggle(string name, string label, bool on, Action<bool> changed)
        => _window.Toggle(Box, name, label, on, changed);
}
