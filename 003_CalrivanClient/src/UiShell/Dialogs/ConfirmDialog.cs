using System;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.UiShell.Dialogs;

/// <summary>
/// A yes-or-no question, answered once: what destroying something of value, or abandoning work
/// in progress, must put in front of the player (REQ-UI-D-058a .. D-058c).
/// </summary>
public partial class ConfirmDialog : WindowContent
{
    private readonly ILocalizer _text;
    private readonly string _titleKey;
    /// <summary>
    /// This flag is the single guard that lets Answered fire once across both buttons and OnClosed.
    /// </summary>
    private bool _answered;

    /// <remarks>
    /// Modal, with no backdrop, and neither pinnable nor dockable (REQ-UI-D-058b).
    /// </remarks>
    public ConfirmDialog(ILocalizer text, string titleKey, string body, string confirmKey, string cancelKey = "ui.cancel")
    {
        _text = text;
        _titleKey = titleKey;

        Name = nameof(ConfirmDialog);
        IsModal = true;
        Backdrop = ModalBackdrop.None;
        CanPin = false;
        Dockable = false;

        var column = new VBoxContainer { Name = "Column" };
        column.AddThemeConstantOverride("separation", 10);
        AddChild(column);

        column.AddChild(
            new Label
            {
                Name = "Body",
                Text = body,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(280, 0),
            });

        var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End };
        buttons.AddThemeConstantOverride("separation", 8);
        column.AddChild(buttons);

        CancelButton = new Button { Name = "Cancel", Text = text.Get(cancelKey), ThemeTypeVariation = "SecondaryButton" };
        ConfirmButton = new Button { Name = "Confirm", Text = text.Get(confirmKey) };
        CancelButton.Pressed += () => Answer(false);
        ConfirmButton.Pressed += () => Answer(true);

        // In an end-aligned row, adding Cancel first puts Confirm at the far right.
        buttons.AddChild(CancelButton);
        buttons.AddChild(ConfirmButton);

        // The wrapped body makes the column's height the width's to decide, so the frame is
        // asked again once it has been laid out (REQ-UI-D-013)
        column.Resized += () => CustomMinimumSize = column.GetCombinedMinimumSize();
        // This is also set up front, so the frame has a minimum size before Resized first fires.
        CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

    public override string Title => _text.Get(_titleKey);

    public Button ConfirmButton { get; }

    public Button CancelButton { get; }

    /// <summary>Fired exactly once: <c>true</c> for the confirm button, <c>false</c> for anything else.</summary>
    public event Action<bool>? Answered;

    public override void OnShown()
    {
        base.OnShown();

        // After the frame's first layout, so the cancel button is the focused one and a
        // reflexive Enter does not choose the destructive option (REQ-UI-D-058b)
        CancelButton.CallDeferred(Control.MethodName.GrabFocus);
    }

    /// <summary>A window closed by anything but its buttons answers as a refusal.</summary>
    public override void OnClosed()
    {
        // Answer sets the flag before it closes the frame, so a button answer followed by this
        // close does not also report false.
        if (!_answered)
        {
            _answered = true;
            Answered?.Invoke(false);
        }

        base.OnClosed();
    }

    private void Answer(bool confirmed)
    {
        if (_answered)
        {
            return;
        }

        // The flag is set before the invoke, so a handler that closes the frame, or a second
        // press, cannot fire Answered again.
        _answered = true;
        Answered?.Invoke(confirmed);
        // With no frame, the answer is still delivered and nothing is closed.
        Frame?.Close();
    }
}
