/*
 * Keeps a stack of timed text notices anchored to the bottom-right of the screen. Show gives each
 * label an expiry time: the current service time plus a reading time based on its text. Each
 * frame, _Process frees expired labels and places the stack again. Styling needs theme lookups, so
 * labels shown before the view enters the tree are styled in _Ready instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Model;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Feedback;

/// <summary>Screen-space stack of transient system notices.</summary>
public partial class SystemToastsView : Control, ISystemNotifications
{
    private readonly FeedbackServices _services;
    private readonly VBoxContainer _stack = new() { Name = "Stack", MouseFilter = MouseFilterEnum.Ignore };
    /// <summary>
    /// Maps each live label to the service time at which it expires. Count is the number of entries
    /// here.
    /// </summary>
    private readonly Dictionary<Label, double> _until = new();

    public SystemToastsView(FeedbackServices services)
    {
        _services = services ?? throw new ArgumentNullException(nameof(services));
        Name = "SystemToasts";
        MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_stack);
    }

    public int Count => _until.Count;

    public void Show(string text)
    {
        // A null text is shown as an empty notice. Its reading time is computed from that empty
        // string.
        Label label = new() { Text = text ?? "", MouseFilter = MouseFilterEnum.Ignore };
        _until[label] = _services.Now + NoticeTiming.ReadingSeconds(label.Text);
        _stack.AddChild(label);
        if (IsInsideTree()) Style(label);
    }

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _stack.GrowHorizontal = GrowDirection.Begin;
        _stack.GrowVertical = GrowDirection.Begin;
        foreach (Label label in _until.Keys) Style(label);
    }

    public override void _Process(double delta)
    {
        double now = _services.Now;
        // Expired labels are copied into a list first, because the dictionary cannot be changed
        // while it is being enumerated. A label whose time equals now counts as expired.
        foreach (Label label in _until
                     .Where(pair => now >= pair.Value)
                     .Select(pair => pair.Key)
                     .ToList())
        {
            _until.Remove(label);
            label.QueueFree();
        }

        UiTokens tokens = new(this);
        // After labels are removed, ResetSize shrinks the stack back to its minimum size, so the
        // offset below is computed from the current content.
        _stack.ResetSize();
        Vector2 size = _stack.GetCombinedMinimumSize();
        // Sets the stack's bottom-right corner four steps in from the right edge. It sits above
        // the bottom edge by the HUD bar height plus five steps.
        _stack.Position = Size - size
            - new Vector2(tokens.Space(4), tokens.HudBarHeight + tokens.Space(5));
    }

    private void Style(Label label)
    {
        label.AddThemeStyleboxOverride(
            "normal",
            PlateBoxes.Plate(this));
        label.AddThemeColorOverride("font_color", new UiTokens(this).Colour("ink"));
    }
}
