/*
 * Chat panel built in its constructor from top to bottom: a spacer, the tab row, the scrolling
 * log, the channel button, the phrase grid, Write, the Blocked button, then a hidden composer
 * (field, pad keyboard, Send) and a context menu. The model's Changed event drives Sync, which
 * refreshes button texts and tab states and rebuilds every log row. Rows the model marks as
 * actionable become flat buttons that open the ChatActions menu, and choosing whisper there calls
 * back into WhisperTo. Focus starts on the composer keyboard when it is open and on the first
 * phrase otherwise, and _Process restores it each frame when KeepsPadFocus allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Ui.Login;
using Calrivan.Client;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Chat;

/// <summary>
/// Chat log: a channel-tinted history with tabs, quick phrases and per-line actions. Write
/// expands the reused pad keyboard.
/// </summary>
public partial class ChatPanel : VBoxContainer
{
    /// <summary>
    /// The characters offered on the composer's pad keyboard, which types into Field.
    /// </summary>
    public const string ChatKeys = "abcdefghijklmnopqrstuvwxyzåäö0123456789.,!?'-";
    private readonly ChatViewModel _model;
    private readonly ILocalizer _text;
    private readonly VBoxContainer _log = new() { Name = "Log" };
    private readonly ScrollContainer _scroll = new()
    {
        Name = "LogScroll",
        CustomMinimumSize = new Vector2(0, 180),
        HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled
    };
    private readonly VBoxContainer _composer = new() { Name = "Composer", Visible = false };
    /// <summary>
    /// Filled in ChatViewModel.Tabs order, and Sync pairs each button with Tabs at the same index.
    /// </summary>
    private readonly List<Button> _tabButtons = new(4);

    public ChatPanel(ChatViewModel model, ILocalizer text, IEscapeHierarchy escape)
    {
        _model = model;
        _text = text;
        Name = nameof(ChatPanel);
        Visible = false;
        MouseFilter = MouseFilterEnum.Stop;
        AddThemeConstantOverride("separation", 8);

        _scroll.AddChild(_log);
        _log.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        // Breathing room at the top of the history: the first row sits below the viewport's top
        // rounding, so its line feels pinched against it.
        AddChild(new Control { Name = "LogTop", CustomMinimumSize = new Vector2(0, 4), MouseFilter = MouseFilterEnum.Ignore });

        var tabs = new HBoxContainer { Name = "Tabs" };
        foreach (var tab in ChatViewModel.Tabs)
        {
            var button = new Button
            {
                Name = "Tab" + tab,
                Text = _model.TabLabel(tab),
                ToggleMode = true,
                ThemeTypeVariation = "SecondaryButton",
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            // The press only asks the model to switch tabs. The toggle shown on each button is
            // then reset by Sync from the model's current tab.
            button.Pressed += () => model.SetTab(tab);
            tabs.AddChild(button);
            _tabButtons.Add(button);
        }
        AddChild(tabs);
        AddChild(_scroll);

        ChannelButton = new Button { Name = "Channel", ThemeTypeVariation = "SecondaryButton" };
        ChannelButton.Pressed += _model.NextChannel;
        AddChild(ChannelButton);
        BlockedButton = new Button { Name = "Blocked", ThemeTypeVariation = "SecondaryButton" };
        // Menu is assigned later in this constructor, but the handler only runs on a press, after
        // construction has finished.
        BlockedButton.Pressed += () => Menu?.Open(BlockedButton, BlockedActions());
        var phrases = new GridContainer { Name = "Phrases", Columns = 4 };
        // Buttons are named Phrase1 up to Phrase{ChatPhrases.Count}. FocusFirst finds
        // "Phrases/Phrase1" by that name, so renaming breaks focus.
        for (byte i = 1; i <= ChatPhrases.Count; i++)
        {
            // Copied because the for-loop variable is shared across passes and the lambda would
            // see its final value.
            var phrase = i;
            var button = new Button
            {
                Name = "Phrase" + i.ToString(CultureInfo.InvariantCulture),
                Text = _model.Phrase(i),
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                ThemeTypeVariation = "SecondaryButton"
            };
            button.Pressed += () => model.Quick(phrase);
            phrases.AddChild(button);
        }
        AddChild(phrases);
        WriteButton = new Button { Name = "Write", Text = text.Get("ui.chat.write") };
        WriteButton.Pressed += ToggleComposer;
        AddChild(WriteButton);
        AddChild(BlockedButton);

        Field = new LineEdit { Name = "Text", PlaceholderText = text.Get("ui.chat.placeholder"), MaxLength = 201 };
        // Enter in the field sends the text the same way the Send button does.
        Field.TextSubmitted += _ => Send();
        _composer.AddChild(Field);
        Keyboard = new PadKeyboard("ChatKeyboard", ChatKeys, Field, _ => { }, false, text.Get("ui.chat.delete"), text.Get("ui.chat.space"), true);
        _composer.AddChild(Keyboard);
        SendButton = new Button { Name = "Send", Text = text.Get("ui.chat.send") };
        SendButton.Pressed += Send;
        _composer.AddChild(SendButton);
        AddChild(_composer);

        Menu = new UiContextMenu(escape);
        AddChild(Menu);
        // Removed again in _ExitTree. Calling Sync right away fills in the texts and tab states
        // before the first model change.
        _model.Changed += Sync;
        Sync();
    }

    public Button ChannelButton { get; }
    public Button BlockedButton { get; }
    public Button WriteButton { get; }
    public Button SendButton { get; }
    public LineEdit Field { get; }
    public PadKeyboard Keyboard { get; }
    public UiContextMenu Menu { get; }
    public Action<ChatRow>? Trade { get; set; }

    /// <summary>Keyboard entry lands on the open composer, else on the first quick phrase.</summary>
    public void OnShown() => FocusFirst();

    private void FocusFirst()
    {
        if (_composer.Visible)
        {
            Keyboard.FocusFirst();
            return;
        }
        // Deferred so the grab happens after the current frame's processing rather than inside it.
        GetNode<Control>("Phrases/Phrase1").CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>
    /// Re-anchors focus only when nothing else owns focus and the panel is still actually shown.
    /// </summary>
    public Func<bool>? KeepsPadFocus { get; set; }

    public override void _Process(double delta)
    {
        // Runs every frame but acts only when the callback returns true (a null callback counts as
        // false), nothing holds focus, and the panel is visible in the tree.
        if (KeepsPadFocus?.Invoke() != true || GetViewport()?.GuiGetFocusOwner() is not null || !IsVisibleInTree())
        {
            return;
        }
        FocusFirst();
    }

    public override void _ExitTree() => _model.Changed -= Sync;

    /// <summary>
    /// Closes the menu and drops the draft, so the next show starts with the composer shut.
    /// </summary>
    public void OnHidden()
    {
        Menu.Close();
        _composer.Visible = false;
        Field.Clear();
    }

    /// <summary>Whisper-back from a line opens the composer on that name.</summary>
    public void WhisperTo(string name)
    {
        _model.SetChannel(ChatChannel.Whisper, name);
        // Only opens a closed composer, because ToggleComposer would close one that is already
        // open.
        if (!_composer.Visible)
        {
            ToggleComposer();
        }
    }

    private void ToggleComposer()
    {
        _composer.Visible = !_composer.Visible;
        if (_composer.Visible)
        {
            Keyboard.FocusFirst();
        }
    }

    private void Send()
    {
        _model.Submit(Field.Text);
        // The field is cleared right after the text is handed to Submit, whatever Submit does with
        // it.
        Field.Clear();
    }

    /// <summary>Recomputed on model change only; the log never polls.</summary>
    private void Sync()
    {
        // Returns early if this panel has been freed but the model still raises Changed.
        if (!IsInstanceValid(this))
        {
            return;
        }
        ChannelButton.Text = _text.Get("ui.chat.channel_button", _model.ChannelLabel);
        BlockedButton.Text = _text.Get("ui.chat.blocked", _model.BlockedNames().Count.ToString(CultureInfo.InvariantCulture));
        for (var i = 0; i < _tabButtons.Count; i++)
        {
            // SetPressedNoSignal updates the toggle without emitting Pressed, so Sync does not
            // call SetTab again.
            _tabButtons[i].SetPressedNoSignal(ChatViewModel.Tabs[i] == _model.Tab);
        }
        foreach (var child in _log.GetChildren())
        {
            // Detached before QueueFree because queued nodes stay in the tree until the frame
            // ends. Without this, the new rows named "Row0"… would clash with the old ones and be
            // renamed.
            _log.RemoveChild(child);
            child.QueueFree();
        }
        var rows = _model.Rows();
        for (var i = 0; i < rows.Count; i++)
        {
            _log.AddChild(Row(rows[i], i));
        }
        // On the next frame: the rebuild changes the scroll range, so jumping now scrolls to the
        // old range and can land short of the new bottom.
        Callable.From(() =>
        {
            if (IsInstanceValid(_scroll))
            {
                _scroll.ScrollVertical = (int)_scroll.GetVScrollBar().MaxValue;
            }
        }).CallDeferred();
    }

    private IReadOnlyList<ContextAction> BlockedActions()
    {
        var blocked = _model.BlockedNames();
        if (blocked.Count == 0)
        {
            // With nothing blocked, the menu still opens with one entry whose action does nothing.
            return [new ContextAction("none", _text.Get("ui.chat.blocked_none"), () => { }, false)];
        }
        var actions = new List<ContextAction>(blocked.Count);
        foreach (var (id, name) in blocked)
        {
            var who = id;
            actions.Add(new ContextAction("unblock", _text.Get("ui.chat.action.unblock", name), () => _model.Block(who, false)));
        }
        return actions;
    }

    /// <summary>Entity lines get an action menu; free-text lines stay plain labels.</summary>
    private Control Row(ChatRow row, int index)
    {
        var colour = ChatColours.Of(this, row.ColourToken);
        var label = new Label
        {
            Name = "Text",
            Text = row.Text,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(320, 0),
            MouseFilter = MouseFilterEnum.Ignore
        };
        label.AddThemeColorOverride("font_color", colour);
        if (!row.CanAct)
        {
            // Plain rows are named by index too, so the log's children stay Row0, Row1 and so on
            // whatever their kind.
            label.Name = "Row" + index.ToString(CultureInfo.InvariantCulture);
            return label;
        }
        // The button's minimum size follows the label once it has been wrapped.
        var row_ = new Button { Flat = true, FocusMode = FocusModeEnum.All };
        foreach (var style in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
        {
            row_.AddThemeStyleboxOverride(style, new StyleBoxEmpty());
        }
        row_.AddThemeStyleboxOverride("focus", RowFocus(colour));
        label.SetAnchorsPreset(LayoutPreset.FullRect);
        row_.AddChild(label);
        row_.CustomMinimumSize = label.GetCombinedMinimumSize();
        // Wrapping can change the label's height after layout, so the button's size is updated
        // again whenever that happens.
        label.MinimumSizeChanged += () => row_.CustomMinimumSize = label.GetCombinedMinimumSize();
        // The reasons callback reopens the same menu, anchored to this row, with the report list.
        // Trade is read at press time, so setting it after the rows are built still takes effect.
        row_.Pressed += () => Menu.Open(row_, ChatActions.For(_model, _text, row,
            WhisperTo, reasons => Menu.Open(row_, reasons), Trade));
        row_.Name = "Row" + index.ToString(CultureInfo.InvariantCulture);
        return row_;
    }

    /// <summary>Channel-tinted frame for the reading cursor; an empty style would lose the tint.</summary>
    private static StyleBoxFlat RowFocus(Color colour)
    {
        // DrawCenter is off, so only the 2-pixel border is drawn. The 2-pixel expand margin places
        // that border just outside the row.
        var box = new StyleBoxFlat { DrawCenter = false, BorderColor = colour };
        box.SetBorderWidthAll(2);
        box.SetCornerRadiusAll(4);
        box.SetExpandMarginAll(2);
        return box;
    }
}
