/*
 * Builds a fixed window that reports how a run ended. It shows a vertical column of centred,
 * localized labels and one button that closes the hosting frame. The label text is read from the
 * view once, in the constructor, while Title reads the localizer each time it is asked. The
 * window's minimum size follows the column, so the content-sized settings match whatever the
 * labels need.
 */
using Godot;

using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Ui.Descent.Model;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.Descent;

/// <summary>
/// A finished run: the outcome, the depth reached, the Embers earned and a closing line,
/// with a Close button. The window can be neither docked nor pinned.
/// </summary>
public partial class RunEndWindow : WindowContent
{
	private readonly ILocalizer _text;

	public RunEndWindow(ILocalizer text, RunEndView end)
	{
		_text = text;
		End = end;
		Name = "RunEndWindow";
		WindowTag = "run-end";

		Dockable = false;
		CanPin = false;

		var column = new VBoxContainer { Name = "Column", CustomMinimumSize = new Vector2(320, 0) };
		column.AddThemeConstantOverride("separation", 8);
		AddChild(column);

		var outcome = new Label
		{
			Name = "Outcome",
			Text = text.Get(end.TitleKey),
			ThemeTypeVariation = "Heading",
			HorizontalAlignment = HorizontalAlignment.Center,
		};
		outcome.AddThemeFontSizeOverride("font_size", 22);
		column.AddChild(outcome);

		// Invariant culture keeps the digits the same under any thread culture, and the default
		// format adds no grouping, so 1200 renders as "1200".
		string Num(int n) => n.ToString(System.Globalization.CultureInfo.InvariantCulture);

		// The depth template receives two arguments in order: the depth reached first, then the
		// last depth.
		column.AddChild(new Label
		{
			Name = "Depth",
			Text = text.Get("descent.end.depth", Num(end.Depth), Num(end.LastDepth)),
			HorizontalAlignment = HorizontalAlignment.Center,
		});
		column.AddChild(new Label
		{
			Name = "EmbersEarned",
			Text = text.Get("descent.end.embers", Num(end.EmbersEarned)),
			ThemeTypeVariation = "Heading",
			HorizontalAlignment = HorizontalAlignment.Center,
		});
		column.AddChild(new Label
		{
			Name = "Line",
			Text = text.Get("descent.end.line"),
			ThemeTypeVariation = "LabelMuted",
			HorizontalAlignment = HorizontalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			CustomMinimumSize = new Vector2(320, 0),
		});

		var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.Center };
		CloseButton = new Button
		{
			Name = "Close",
			Text = text.Get("descent.end.close"),
			CustomMinimumSize = new Vector2(120, 0),
		};
		// If no frame hosts the content yet, Frame is null and the press does nothing.
		CloseButton.Pressed += () => Frame?.Close();
		buttons.AddChild(CloseButton);
		column.AddChild(buttons);

		// The handler below recomputes this whenever the column's minimum changes, for example
		// when wrapped text reflows.
		CustomMinimumSize = column.GetCombinedMinimumSize();
		column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
	}

	/// <summary>The view this window displays.</summary>
	public RunEndView End { get; }

	/// <summary>The Close button, focused when the window is shown.</summary>
	public Button CloseButton { get; }

	public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

	public override string Title => _text.Get(End.TitleKey);

	public override void OnShown()
	{
		base.OnShown();
		// The call is deferred so focus is grabbed at idle time, after the code that is showing
		// the window has finished.
		CloseButton.CallDeferred(Control.MethodName.GrabFocus);
	}

	/// <summary>The state text of the displayed view.</summary>
	public string StateText() => End.StateText();
}
