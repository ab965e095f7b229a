/*
 * A top-center panel that appears only while the trade source reports the Asked stage, showing the
 * partner's ask and sending the player's answer back through the same source. The constructor
 * builds an ask label, a muted hint and decline/accept buttons, then binds Sync to the source's
 * Changed event. Sync sets visibility and rewrites the ask on each change. _ExitTree releases that
 * binding and the theme, and StateText reports the same condition as text.
 */
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Reactive;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.Ui.Trade.Model;

namespace Calrivan.Client.Ui.Trade;

/// <summary>The ask/answer prompt shown while another player's trade offer is
/// asked, anchored top-center.</summary>
public partial class TradeToast : PanelContainer
{
    private readonly TradeModel _model;
    private readonly ILocalizer _text;
    private readonly Label _line = new() { Name = "Line" };
    private readonly Bindings _bindings = new();
    private UiTheme? _theme;

    /// <summary>The label is the partner's localized ask; the two buttons answer
    /// the same session the trade window shows.</summary>
    public TradeToast(TradeModel model, ILocalizer text, ISettingsStore? settings = null)
    {
        _model = model;
        _text = text;

        Name = "TradeToast";

        MouseFilter = MouseFilterEnum.Stop;
        SetAnchorsPreset(LayoutPreset.CenterTop);
        GrowHorizontal = GrowDirection.Both;

        // Top-center.
        Position = new Vector2(0, 132);

        // No run-time cap: the toast hides the moment the offer leaves "asked".
        ThemeTypeVariation = "Toast";
        _theme = new UiTheme(this, settings);

        VBoxContainer stack = new()
        {
            Name = "Column",
        };
        stack.AddThemeConstantOverride("separation", Spacing.Default(2));
        AddChild(stack);

        stack.AddChild(_line);

        // A hint line under the ask.
        Label hint = new()
        {
            Name = "PadHint",
            Text = text.Get("ui.trade.toast_pad"),
            ThemeTypeVariation = "LabelMuted",
        };
        stack.AddChild(hint);

        // The two responses, right-aligned.
        HBoxContainer buttons = new()
        {
            Name = "Buttons",
            Alignment = BoxContainer.AlignmentMode.End,
        };

        buttons.AddThemeConstantOverride("separation", Spacing.Default(2));
        stack.AddChild(buttons);

        // Neither button takes focus (FocusMode None), so clicking one does not move keyboard
        // focus onto the toast.
        Button decline = new()
        {
            Name = "Decline",
            Text = text.Get("ui.trade.decline"),
            FocusMode = FocusModeEnum.None,
            ThemeTypeVariation = "SecondaryButton",
        };

        Button accept = new()
        {
            Name = "Accept",
            Text = text.Get("ui.trade.accept"),
            FocusMode = FocusModeEnum.None,
        };

        // Both buttons answer the shared source directly. The toast hides itself only when the
        // resulting Changed event moves the stage off Asked.
        decline.Pressed += () => _model.Source.Answer(false);
        accept.Pressed += () => _model.Source.Answer(true);
        buttons.AddChild(decline);
        buttons.AddChild(accept);

        // The add/remove pair is kept in _bindings so _ExitTree can undo the subscription. Sync is
        // the only code that changes Visible or the ask text.
        _bindings.On(h => _model.Source.Changed += h, h => _model.Source.Changed -= h, Sync,
            true);
    }

    public override void _ExitTree()
    {
        // Releases the Changed subscription registered in the constructor.
        _bindings.Dispose();
        _theme?.Dispose();
        _theme = null;
    }

    /// <summary>What is on screen, as text.</summary>
    public string StateText()
    {
        // Uses the same test as Sync plus Visible. For example, an Asked trade whose Partner is
        // "Bob" yields "asked=Bob", and any other stage yields "hidden".
        if (!Visible || _model.Source.Trade is not { Stage: TradeStage.Asked } view)
        {
            return "hidden";
        }

        return "asked=" + view.Partner;
    }

    private void Sync()
    {
        TradeView? trade = _model.Source.Trade;
        bool shown = trade is { Stage: TradeStage.Asked };

        Visible = shown;

        // shown already implies trade is non-null; the extra check lets the compiler see that.
        if (shown && trade is not null)
        {
            _line.Text = _text.Get("ui.trade.asked", trade.Partner);
        }
    }
}
