/*
 * Holds the shared building blocks the settings pages use: a labelled row, a slider with a
 * readout, a dropdown and a toggle. It also holds the step that puts every page inside a vertical
 * scroll container. Each builder sets its starting value without raising a signal, then hooks up
 * the change callback, so building a page writes nothing. After the constructor has added all the
 * tabs and their icons, ScrollPages wraps each page in a scroll container. From then on FitPages
 * gives every scroll the same height: the tallest page's content height, capped by the viewport
 * height. FitPages runs again whenever the viewport size or the theme changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Menus;

public partial class SettingsWindow
{
    /// <summary>Names for a settings enum, in declaration order, which the dropdown treats as its ordering.</summary>
    private static List<string> Names<TEnum>(Func<TEnum, string> name) where TEnum : struct, Enum
    {
        // A dropdown's selected index is cast straight back to TEnum by its caller. The list
        // position therefore has to equal the enum's integer value, which holds when the values
        // run 0, 1, 2 and so on.
        var names = new List<string>();
        foreach (var value in Enum.GetValues<TEnum>()) names.Add(name(value));
        return names;
    }

    /// <summary>
    /// Keeps the pages fitted to the screen height as the viewport resizes.
    /// </summary>
    public override void _Notification(int what)
    {
        base._Notification(what);
        // The viewport's resize event is subscribed only on Ready and unsubscribed on exit from
        // the tree.
        if (what == NotificationReady) GetViewport().SizeChanged += FitPages;
        // Fitting is deferred so that minimum sizes reflect the finished layout. Theme changes are
        // included because fonts and margins change the page heights.
        if (what == NotificationReady || what == NotificationThemeChanged) Callable.From(FitPages).CallDeferred();
        if (what == NotificationExitTree && GetViewport() is { } viewport) viewport.SizeChanged -= FitPages;
    }

    /// <summary>
    /// Wraps each tab's page in a vertical scroll container, keeping its title and icon.
    /// </summary>
    private void ScrollPages()
    {
        // The tab count stays the same throughout the loop. Each pass removes one page and puts
        // its scroll container back at the same index.
        for (var index = 0; index < Tabs.GetTabCount(); index++)
        {
            var page = Tabs.GetTabControl(index);
            // The title, icon and icon width are read before the page is removed, so they can be
            // set again on the scroll container that replaces it.
            var title = Tabs.GetTabTitle(index);
            var icon = Tabs.GetTabIcon(index);
            var iconLimit = Tabs.GetTabIconMaxWidth(index);
            {
                var scroll = new ScrollContainer
                {
                    Name = page.Name + "Scroll",
                    HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
                    FollowFocus = true,
                    FocusMode = FocusModeEnum.None,
                };

                Tabs.RemoveChild(page);
                page.SizeFlagsHorizontal = SizeFlags.ExpandFill;
                // The tab container may have hidden the page. Visibility now belongs to the scroll
                // container, so the page itself must stay visible.
                page.Visible = true;
                scroll.AddChild(page);

                Tabs.AddChild(scroll);
                // AddChild puts the scroll container at the end, so it is moved back to the page's
                // original tab position.
                Tabs.MoveChild(scroll, index);
                Tabs.SetTabTitle(index, title);
                Tabs.SetTabIcon(index, icon);
                Tabs.SetTabIconMaxWidth(index, iconLimit);
                _pageScrolls.Add(scroll);
            }
        }
    }

    /// <summary>
    /// Sizes every page to the tallest page's content, capped at the screen height less the window chrome.
    /// </summary>
    private void FitPages()
    {
        if (!IsInsideTree()) return;
        var content = 0f;
        // Each page inside its scroll container is measured, not the scroll container, because the
        // scroll container's own minimum size is what gets set below. For example, if the tallest
        // page needs 900 and the viewport is 1080, the height is min(900, 780) = 780 and the page
        // scrolls. On a 360-high viewport, 60 is raised to the 120 floor.
        foreach (var page in _pageScrolls) content = Math.Max(content, page.GetChild<Control>(0).GetCombinedMinimumSize().Y);
        var screen = Math.Max(MinPageHeight, GetViewportRect().Size.Y - ChromeHeight);
        foreach (var page in _pageScrolls) page.CustomMinimumSize = new Vector2(0f, Math.Min(content, screen));
    }

    /// <summary>The interface language dropdown, or null when no languages are wired up.</summary>
    private OptionButton? LanguageChoice()
    {
        // Without a language switcher or any language entries, there is no language row at all.
        if (_languages is null || _languageEntries.Count == 0) return null;
        var names = new List<string>();
        var selected = 0;
        for (var i = 0; i < _languageEntries.Count; i++)
        {
            names.Add(_languageEntries[i].DisplayName);
            // If no entry matches the stored locale, item 0 is selected. If several entries match,
            // the last one wins.
            if (_languageEntries[i].IsoCode == _settings.Current.Identity.LocaleCode) selected = i;
        }
        return Choice(GameTab, "Language", "Language", names, selected, index =>
        {
            // The language goes through the switcher, not through Change, so this callback does
            // not edit the settings record.
            _languages.Switch(_languageEntries[index].IsoCode);
        });
    }

    /// <summary>
    /// A slider with its readout, in a labelled row. Without a format, a fractional step
    /// shows a percentage and a whole step its rounded number.
    /// </summary>
    internal HSlider Slider(Container tab, string name, string label, double min, double max,
        double step, double value, Action<double> changed, Func<double, string>? format = null)
    {
        var slider = new HSlider
        {
            Name = name,
            MinValue = min,
            MaxValue = max,
            Step = step,
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
        };
        // The value is set before any handler is attached, so building the slider writes nothing
        // to the settings.
        slider.SetValueNoSignal(value);
        slider.ValueChanged += changed.Invoke;

        // With no format given, a step of 0.05 shows 0.35 as "35%", and a step of 1 shows 3.6 as
        // "4".
        var show = format ?? (step < 1 ? (Func<double, string>)Percent : v => Math.Round(v).ToString(CultureInfo.InvariantCulture));
        var readout = new Label
        {
            Name = "Value",
            Text = show(value),
            HorizontalAlignment = HorizontalAlignment.Right,
            CustomMinimumSize = new Vector2(ValueWidth, 0f),
        };
        // This handler is attached after changed, so the settings callback runs first and then the
        // readout updates.
        slider.ValueChanged += v => readout.Text = show(v);

        var box = new HBoxContainer { Name = name + "Box", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        box.AddChild(slider);
        box.AddChild(readout);

        Row(tab, name, label, box);
        return slider;
    }

    /// <summary>Rounds to a whole percent.</summary>
    private static string Percent(double fraction) =>
        Math.Round(fraction * 100.0).ToString(CultureInfo.InvariantCulture) + "%";

    internal OptionButton Choice(
        Container tab,
        string name,
        string label,
        IReadOnlyList<string> items,
        int selected,
        Action<int> changed)
    {
        var option = new OptionButton { Name = name, SizeFlagsHorizontal = SizeFlags.ExpandFill };
        foreach (var item in items) option.AddItem(item);
        // The selection is clamped into range: a stored 7 with four items selects 3, and an empty
        // list selects 0.
        option.Selected = Math.Clamp(selected, 0, Math.Max(0, items.Count - 1));
        // Godot reports the index as a long, so it is cast to int for the callback.
        option.ItemSelected += index => changed((int)index);
        Row(tab, name, label, option);
        return option;
    }

    internal CheckButton Toggle(Container tab, string name, string? label, bool on, Action<bool> changed)
    {
        // A toggle gets no row. Its translated label is the button's own text, and a null label
        // leaves the text empty.
        var toggle = new CheckButton { Name = name, Text = label is null ? "" : _text.Get(label) };
        toggle.SetPressedNoSignal(on);
        toggle.Toggled += changed.Invoke;
        tab.AddChild(toggle);
        return toggle;
    }

    private void Row(Container tab, string name, string label, Control control)
    {
        var row = new HBoxContainer { Name = name + "Row" };
        // The label expands to fill the row, which pushes the control to the right edge. The label
        // text is passed through _text.Get here, but dropdown items are not, so callers must pass
        // items that are already translated.
        row.AddChild(new Label { Name = "Label", Text = _text.Get(label), SizeFlagsHorizontal = SizeFlags.ExpandFill });
        row.AddChild(control);
        tab.AddChild(row);
    }
}
