using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Format;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Feedback.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>
/// The 📋 history list (UI-C): one row per distinct notification, newest first, each with how many times it
/// fired, plus a per-category mute switch list.
/// </summary>
public partial class NotificationHistoryPanel : PanelContainer
{
    /// <summary>The localization context the stream's category ids are translated under.</summary>
    private const string CategoryContext = "notification category";

    private readonly FeedbackServices _services;
    private readonly NotificationBarState _state;
    private readonly VBoxContainer _rows = new() { Name = "Rows" };
    private readonly VBoxContainer _categories = new() { Name = "Categories" };
    private readonly Button _close = new() { Name = "Close" };
    private readonly List<(CheckButton Toggle, BaseButton.ToggledEventHandler Handler)> _toggleHandlers = new();

    /// <summary>A fingerprint of the last render; <see cref="Refresh"/> skips the rebuild when unchanged and <see cref="Toggle"/> resets it.</summary>
    private string _rendered = "";

    /// <summary>Builds the panel's own controls, so the node tree exists before it enters the chrome (UI-C).</summary>
    public NotificationHistoryPanel(FeedbackServices services, NotificationBarState state)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        Name = "History";
        Visible = false;
        Build();
    }

    /// <summary>The category switches, in the order the panel built them — the test seam (UI-C).</summary>
    public System.Collections.Generic.IReadOnlyList<CheckButton> CategoryToggles() =>
        _categories.GetChildren().OfType<CheckButton>().ToList();

    /// <summary>The history rows it built, for a test to inspect without driving the toolbar button (UI-C).</summary>
    public int RowCount => _rows.GetChildCount();

    /// <summary>Toggles the panel's visibility and refreshes its contents (UI-C).</summary>
    public void Toggle()
    {
        // Visibility flips before Refresh because Refresh does nothing while the panel is hidden.
        Visible = !Visible;
        // Clearing the fingerprint makes every reopen rebuild, even when the buffer and mutes have
        // not changed.
        _rendered = "";
        Refresh();
    }

    /// <inheritdoc />
    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", PlateBoxes.Plate(this));
        // Matches the toast card width, so history rows wrap like the toasts they list.
        CustomMinimumSize = new Vector2(ToastCardView.ToastWidth(new UiTokens(this)), 0);
    }

    /// <inheritdoc />
    public override void _EnterTree() => _close.Pressed += Toggle;

    /// <inheritdoc />
    public override void _ExitTree()
    {
        _close.Pressed -= Toggle;
        UnhookToggles();
    }

    /// <summary>Rebuilds the rows and the category switches from the current buffer and settings (UI-C).</summary>
    public void Refresh()
    {
        if (!Visible)
        {
            return;
        }

        // Reversed because the panel lists newest first.
        var items = Enumerable.Reverse(_state.Items()).ToList();
        var muted = _services.Settings.Current.Interface.NotificationCategoryMutes;
        // For example, items 7 (count 2) and 3 (count 1) with mutes "a","b" give "7:2|3:1#a,b". A
        // changed count or mute list forces a rebuild.
        var fingerprint =
            string.Join("|", items.Select(item => $"{item.Id}:{item.Count}")) + "#" + string.Join(",", muted);
        if (fingerprint == _rendered)
        {
            return;
        }

        _rendered = fingerprint;
        RenderRows(items);
        RenderCategories(items.Select(item => item.Latest.Category), muted);
    }

    private void Build()
    {
        var column = new VBoxContainer { Name = "Column" };
        AddChild(column);

        var titleRow = new HBoxContainer { Name = "TitleRow" };
        column.AddChild(titleRow);
        titleRow.AddChild(new Label
        {
            Text = _services.Localizer.Get("Notifications"),
            ThemeTypeVariation = "Heading",
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        });
        _close.Text = _services.Localizer.Get("✕");
        _close.AccessibilityName = _services.Localizer.Get("Close");
        _close.ThemeTypeVariation = "GhostButton";
        titleRow.AddChild(_close);

        column.AddChild(_rows);
        column.AddChild(new Label
        {
            Text = _services.Localizer.Get("Show toasts for"),
            ThemeTypeVariation = "Caption",
        });
        column.AddChild(_categories);
    }

    private void RenderRows(IReadOnlyList<INotificationItem> items)
    {
        Clear(_rows);
        foreach (var item in items)
        {
            var text = NotificationBarState.HistoryLine(
                _state.HistoryCard(item, _services.Localizer, ActiveUiFormat.Current),
                _services.Localizer);
            _rows.AddChild(new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart });
        }
    }

    private void RenderCategories(IEnumerable<string> seen, IReadOnlyList<string> muted)
    {
        // Handlers are dropped before Clear frees the old switches.
        UnhookToggles();
        Clear(_categories);
        // Muted ids are included so a category that has left the buffer can still be unmuted.
        // Empty ids are skipped, and ordinal sorting keeps the switch order stable between
        // rebuilds.
        foreach (var category in seen.Concat(muted).Where(category => category.Length > 0).Distinct().Order(StringComparer.Ordinal))
        {
            // ButtonPressed is set before Toggled is connected, so the initial state does not call
            // SetMuted.
            var toggle = new CheckButton { Name = category, Text = _services.Localizer.GetContext(CategoryContext, category), ButtonPressed = !muted.Contains(category) };
            BaseButton.ToggledEventHandler handler = enabled => SetMuted(category, !enabled);
            toggle.Toggled += handler;
            _toggleHandlers.Add((toggle, handler));
            _categories.AddChild(toggle);
        }
    }

    /// <summary>Unsubscribes every category switch it connected (UI-C).</summary>
    private void UnhookToggles()
    {
        foreach (var (toggle, handler) in _toggleHandlers)
        {
            // A switch may already be freed after QueueFree, and touching its signal would then
            // fail.
            if (GodotObject.IsInstanceValid(toggle))
            {
                toggle.Toggled -= handler;
            }
        }

        _toggleHandlers.Clear();
    }

    /// <summary>How many category switches it is subscribed to right now (UI-C).</summary>
    public int ToggleHandlerCount => _toggleHandlers.Count;

    /// <summary>Mutes or restores a category's toasts — never its history (UI-C).</summary>
    public void SetMuted(string category, bool mute)
        => _services.Settings.Update(settings =>
        {
            // Removing the id first keeps it from appearing twice. Re-muting moves it to the end.
            var rest = settings.Interface.NotificationCategoryMutes.Where(id => id != category).ToList();
            if (mute)
            {
                rest.Add(category);
            }

            return settings with
            {
                Interface = settings.Interface with
                {
                    NotificationCategoryMutes = rest,
                },
            };
        });

    private static void Clear(Node container)
    {
        foreach (var child in container.GetChildren())
        {
            // RemoveChild detaches the child at once, so RowCount and CategoryToggles drop
            // immediately rather than after the deferred free.
            container.RemoveChild(child);
            child.QueueFree();
        }
    }
}
