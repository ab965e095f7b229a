using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Godot;
using Calrivan.Client.Settings.KeyInput;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Host;

namespace Calrivan.Client.DevPanel;

/// <summary>The developer panel: a tabbed scaffold docked to the side, opened with Shift+F10.
/// It edits this build only—nothing here is content data.
/// Each Game registers its own <see cref="IDevPanelTab" />; the panel builds, profiles, and
/// applies their <see cref="DevSetting" />s generically.</summary>
public partial class DeveloperPanel : CanvasLayer
{
    /// <summary>
    /// IsTogglePress also requires Shift.
    /// </summary>
    public const Key ToggleKey = Key.F10;

    /// <summary>
    /// A higher CanvasLayer draws above layers with lower numbers.
    /// </summary>
    public const int PanelLayer = 110;

    /// <summary>Launch key that can open the panel at start: <c>--debug</c>.</summary>
    public const string LaunchKey = "debug";

    /// <summary>The theme every control in the panel takes its look from.</summary>
    public const string ThemePath = "res://themes/day.tres";

    private readonly DevPanelContext _context;
    private readonly IReadOnlyList<IDevPanelTab> _tabs;
    private readonly string _userFolder;

    /// <summary>Built by <see cref="_Ready" /> rather than in the constructor.</summary>
    private TabContainer _tabContainer;
    private PanelContainer _frame;

    public const float PanelWidth = 420;

    public DeveloperPanel(DevPanelContext context, IReadOnlyList<IDevPanelTab> tabs, string userFolder = "user://dev-panel")
    {
        _context = context;
        _tabs = DevPanelTabs.Ordered(tabs);
        _userFolder = ProjectSettings.GlobalizePath(userFolder);
        Name = "DevPanel";
        Layer = PanelLayer;
        ProcessMode = ProcessModeEnum.Always;   // still works with a paused world
        // The panel stays hidden until _Ready applies the launch value or the remembered state.
        Visible = false;
    }

    /// <summary>The panel's live tabs, in order.</summary>
    public sealed record OpenTab(IDevPanelTab Tab, DevPanelTabContent Content, DevSettingValues Values, DevPresets Presets)
    {
        internal readonly Dictionary<string, Action> RefreshControl = new();
        internal OptionButton PresetList;
    }

    public IReadOnlyList<OpenTab> Tabs => _open;
    private readonly List<OpenTab> _open = new();
    public bool IsOpen => Visible;

    // --- The toggle key ---------------------------------------------------------------------------------------------

    /// <summary>Shift plus F10, matched by the physical key or by the keycode.</summary>
    public static bool IsTogglePress(InputEvent @event)
        => @event is InputEventKey { Pressed: true, Echo: false, ShiftPressed: true } key && IsToggleKey(key);

    /// <summary>
    /// The physical keycode matches the key's position on any layout, and the keycode matches the
    /// layout's F10. Either one toggles.
    /// </summary>
    private static bool IsToggleKey(InputEventKey key)
        => (Godot.Key)key.PhysicalKeycode == ToggleKey || (Godot.Key)key.Keycode == ToggleKey;

    /// <summary>Whether the launch values mean "show the panel right now": <c>--debug on</c>.</summary>
    public static bool StartsOpen(IReadOnlyDictionary<string, string> launchValues)
        => launchValues.TryGetValue(LaunchKey, out var value)
        && value.Trim().Equals("on", StringComparison.OrdinalIgnoreCase);

    // --- Building ----------------------------------------------------------------------------------------------------

    public override void _Ready()
    {
        // The full-screen root ignores the mouse, so clicks outside the frame still reach the
        // game.
        var root = new Control { Name = "Root", MouseFilter = Control.MouseFilterEnum.Ignore, Theme = ResourceLoader.Load<Theme>(ThemePath) };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(root);

        _frame = new PanelContainer { Name = "Frame", MouseFilter = Control.MouseFilterEnum.Stop };   // stops clicks reaching the game
        // RightWide pins both horizontal anchors to the right edge. The -420 offset then pulls the
        // left edge 420 px in, the same as PanelWidth.
        _frame.SetAnchorsPreset(Control.LayoutPreset.RightWide);
        _frame.CustomMinimumSize = new Vector2(PanelWidth, 0);
        _frame.OffsetLeft = -420;
        root.AddChild(_frame);

        var content = new VBoxContainer();
        _frame.AddChild(content);

        content.AddChild(new Label { Text = $"Developer panel (Shift+F10): {string.Join(", ", _tabs.Select(t => t.Title))}" });

        // The tab strip shows only when there is more than one tab.
        _tabContainer = new TabContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, TabsVisible = _tabs.Count > 1 };
        content.AddChild(_tabContainer);
        foreach (var tab in _tabs)
        {
            // BuildTab appends to _open, so _open, _tabs and the container's child order all line
            // up. SaveState and the restore index by that shared order.
            _tabContainer.AddChild(BuildTab(tab));
        }

        // "--debug on" shows the panel at start; otherwise the remembered state decides.
        // The last open tab is remembered in the user folder, so relaunching lands where you left off.
        var launch = new LaunchArgumentParser().Parse(OS.GetCmdlineUserArgs());
        var remembered = LoadState();
        // IndexOf gives -1 when the remembered id is not among the tabs, and the clamp turns that
        // into the first tab. Math.Max keeps the upper bound at 0 when there are no tabs. For
        // example, with 3 tabs and an unknown id, -1 clamps to 0.
        _tabContainer.CurrentTab = Math.Clamp(Array.IndexOf(_tabs.Select(t => t.Id).ToArray(), remembered.Tab), 0, Math.Max(0, _tabs.Count - 1));
        // This is subscribed only after the restore, so setting CurrentTab above never writes the
        // state file back.
        _tabContainer.TabChanged += _ => SaveState();
        // Setting Visible here does not save state, so "--debug on" is not written to the file
        // until a toggle or a tab change.
        Visible = StartsOpen(launch.Values) || remembered.Open;
    }

    public override void _Input(InputEvent @event)
    {
        if (!IsTogglePress(@event))
        {
            return;
        }
        if (InputContext.IsTextField(GetViewport().GuiGetFocusOwner()))
        {
            return;     // keep the keystroke for the focused field
        }
        Toggle();
        // Marking the event handled keeps Shift+F10 from reaching other input handlers.
        GetViewport().SetInputAsHandled();
    }

    public void Toggle()
    {
        Visible = !Visible;
        // Every toggle writes the open state and the current tab.
        SaveState();
    }

    // --- Setting operations ------------------------------------------------------------------------------------------

    /// <summary>Edit one setting on a tab—as if its control changed. False when the tab's values
    /// don't take it.</summary>
    public bool SetValue(string tabId, string settingId, object value)
    {
        var open = Find(tabId);
        // When the values refuse the setting, nothing is refreshed or applied.
        if (!open.Values.Set(settingId, value))
        {
            return false;
        }
        Changed(open, settingId);
        return true;
    }

    public void Reset(string tabId, string settingId)
    {
        var open = Find(tabId);
        open.Values.Reset(settingId);
        Changed(open, settingId);
    }

    /// <summary>The tab's settings back to their defaults, and its controls with them.</summary>
    public void ResetAll(string tabId)
    {
        var open = Find(tabId);
        open.Values.ResetAll();
        RefreshAll(open);
    }

    /// <summary>Save the tab's current values under <paramref name="name" />; returns null
    /// when the file can't be written (the panel stays usable either way).</summary>
    public string SavePreset(string tabId, string name)
    {
        var open = Find(tabId);
        // Only IO and access errors are caught here; other exceptions reach the caller.
        try
        {
            var path = open.Presets.Save(name, open.Values);
            FillPresetList(open, select: path);
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"dev-panel: preset {name} not saved: {ex.Message}");
            return null;
        }
    }

    public IReadOnlyList<string> LoadPreset(string tabId, string name)
    {
        var open = Find(tabId);
        IReadOnlyList<string> problems;
        try
        {
            problems = open.Presets.Load(name, open.Values);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A read failure is reported like a skipped entry. The controls are still refreshed
            // and applied below.
            problems = new[] { $"(unreadable: {ex.Message})" };
        }
        foreach (var problem in problems)
        {
            GD.PushWarning($"dev-panel: preset {name} skipped {problem}");
        }
        RefreshAll(open);     // controls refresh in place, no rebuild
        return problems;
    }

    /// <summary>
    /// First throws when no open tab has this id, so every public operation needs a registered tab
    /// id.
    /// </summary>
    private OpenTab Find(string tabId) => _open.First(open => open.Tab.Id == tabId);

    /// <summary>Refreshes the setting's control, then hands the tab's values to its apply.</summary>
    private static void Changed(OpenTab open, string settingId)
    {
        // A setting without a registered refresh still goes to Apply. Apply always receives the
        // tab's whole value set.
        if (open.RefreshControl.TryGetValue(settingId, out var refresh))
        {
            refresh();
        }
        open.Content.Apply(open.Values);
    }

    private static void RefreshAll(OpenTab open)
    {
        foreach (var refresh in open.RefreshControl.Values)
        {
            refresh();
        }
        open.Content.Apply(open.Values);
    }

    // --- Tab building ------------------------------------------------------------------------------------------------

    private Control BuildTab(IDevPanelTab tab)
    {
        var content = tab.Build(_context);
        // Each tab keeps its presets in a subfolder named by its id, beside state.json.
        var open = new OpenTab(tab, content, new DevSettingValues(content.Settings), new DevPresets(Path.Combine(_userFolder, tab.Id)));
        _open.Add(open);

        var page = new VBoxContainer { Name = tab.Title };

        // Preset row and Reset-to-defaults above the scrolling settings.
        page.AddChild(PresetRow(open));
        var scroll = new ScrollContainer { SizeFlagsVertical = Control.SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        page.AddChild(scroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(list);

        if (content.Settings.Count == 0)
        {
            list.AddChild(new Label { Text = "Nothing to change here yet." });
        }
        string group = null;
        foreach (var setting in content.Settings)
        {
            // A header is added only when the group differs from the previous setting's group.
            // Settings of one group must be adjacent, or the header repeats. A first setting with
            // a null group gets no header.
            if (setting.Group != group)
            {
                list.AddChild(new Label { Text = setting.Group, ThemeTypeVariation = "HeaderSmall" });
            }
            group = setting.Group;
            list.AddChild(DevSettingControls.Row(setting, open, this));
        }
        return page;
    }

    private Control PresetRow(OpenTab open)
    {
        var row = new HFlowContainer();
        open.PresetList = new OptionButton { TooltipText = "Saved presets" };
        FillPresetList(open);
        var name = new LineEdit { PlaceholderText = "preset name", CustomMinimumSize = new Vector2(120, 0) };
        var save = new Button { Text = "Save" };
        save.Pressed += () => SavePreset(open.Tab.Id, name.Text);
        var load = new Button { Text = "Load" };
        load.Pressed += () =>
        {
            // Selected is -1 when the list is empty or nothing is chosen.
            if (open.PresetList.Selected >= 0)
            {
                LoadPreset(open.Tab.Id, open.PresetList.GetItemText(open.PresetList.Selected));
            }
        };
        var reset = new Button { Text = "Merged default" };
        reset.Pressed += () => ResetAll(open.Tab.Id);
        // The array order is the order the controls appear in the row.
        foreach (var control in (Control[])[open.PresetList, load, name, save, reset])
        {
            row.AddChild(control);
        }
        return row;
    }

    private static void FillPresetList(OpenTab open, string select = null)
    {
        open.PresetList.Clear();
        foreach (var preset in open.Presets.Names())
        {
            open.PresetList.AddItem(preset);
        }
        if (select == null)
        {
            return;
        }
        // If several items match, the last one stays selected.
        for (var i = 0; i < open.PresetList.ItemCount; i++)
        {
            if (open.PresetList.GetItemText(i) == select)
            {
                open.PresetList.Select(i);
            }
        }
    }

    // --- Remembered state ---------------------------------------------------------------------------------------------

    /// <summary>Panel state is not save data: a state file that can't be read means a fresh start,
    /// and one that can't be written only warns.</summary>
    private sealed record PanelState(bool Open, string Tab);

    [JsonSerializable(typeof(PanelState))]
    private sealed partial class PanelStateJson : JsonSerializerContext;

    private string StatePath => Path.Combine(_userFolder, "state.json");

    private PanelState LoadState()
    {
        try
        {
            // A file that deserializes to null falls back to the closed default.
            return File.Exists(StatePath)
                ? JsonSerializer.Deserialize(File.ReadAllText(StatePath), PanelStateJson.Default.PanelState) ?? new PanelState(false, "")
                : new PanelState(false, "");
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            GD.PushWarning($"dev-panel: state unreadable, starting closed: {ex.Message}");
            return new PanelState(false, "");
        }
    }

    private void SaveState()
    {
        // Before _Ready there is no container, so a Toggle at that point writes nothing.
        if (_tabContainer == null)
        {
            return;
        }
        var index = _tabContainer.CurrentTab;
        // CurrentTab is -1 when the container has no tabs.
        var tab = index >= 0 && index < _tabs.Count ? _tabs[index].Id : "";
        try
        {
            // The folder is created on the first save.
            Directory.CreateDirectory(_userFolder);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new PanelState(Visible, tab), PanelStateJson.Default.PanelState));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning($"dev-panel: state not saved: {ex.Message}");
        }
    }
}
