/*
 * A window that lists one localized text line per ended run, taken from a board packet it reads
 * through a delegate. The constructor builds a column of row labels above a Close button and draws
 * once. After that, Sync runs every frame: it re-reads the packet and rebuilds the labels only
 * when the packet differs from the one last drawn. The window's minimum size follows the column's
 * combined minimum size.
 */
using System;
using System.Globalization;
using System.Text;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Entry;

/// <summary>The Runs board: one line per ended run, as the server sends them.</summary>
public partial class RunBoardWindow : WindowContent
{
    const float Width = 380f;

    readonly Func<RunBoardPacket?> _board;
    readonly ILocalizer _text;
    readonly VBoxContainer _rows;
    RunBoardPacket? _shown;
    /// <summary>
    /// Forces the first Sync to draw even when the packet is null; otherwise a null packet would
    /// equal the initial null _shown and nothing would be drawn.
    /// </summary>
    bool _drawn;

    public RunBoardWindow(Func<RunBoardPacket?> board, ILocalizer text)
    {
        _board = board;
        _text = text;
        Name = "RunBoard";
        WindowTag = "run_board";
        Dockable = false;
        CanPin = false;

        var column = new VBoxContainer
        {
            Name = "Column",
            CustomMinimumSize = new Vector2(Width, 0),
        };
        column.AddThemeConstantOverride("separation", 8);
        AddChild(column);

        _rows = new VBoxContainer { Name = "Rows" };
        _rows.AddThemeConstantOverride("separation", 6);

        var buttons = new HBoxContainer { Name = "Buttons", Alignment = BoxContainer.AlignmentMode.End };
        CloseButton = new Button { Name = "Close", Text = text.Get("ui.run_board.close") };
        CloseButton.Pressed += () => Frame?.Close();
        buttons.AddChild(CloseButton);

        column.AddChild(_rows);
        column.AddChild(buttons);

        // Draws before measuring, so the first minimum size already includes the rows.
        Sync();
        CustomMinimumSize = column.GetCombinedMinimumSize();
        // Keeps the window's minimum size in step whenever a rebuild changes the rows.
        column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();
    }

    public Button CloseButton { get; }

    public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);
    public override string Title => _text.Get("ui.run_board.title");

    /// <summary>Move focus off whatever had it (a button the player pressed to reach this) so Escape
    /// lands here, where the window catches it and closes.</summary>
    public override void OnShown()
    {
        base.OnShown();
        CloseButton.CallDeferred(Control.MethodName.GrabFocus);
    }

    public override void _Process(double delta) => Sync();

    /// <summary>Row count plus the drawn texts, for the catalogue check.</summary>
    public string StateText()
    {
        var parts = new StringBuilder();
        // The count comes from the last drawn packet and is 0 when the packet or its Rows is null.
        // The Empty label's text is still appended below.
        parts.Append(CultureInfo.InvariantCulture, $"rows={_shown?.Rows?.Count ?? 0}");
        foreach (var child in _rows.GetChildren())
        {
            if (child is Label l) parts.Append(" | ").Append(l.Text);
        }
        return parts.ToString();
    }

    /// <summary>One ended run, plain: "Brita, Olle - wiped at 3, was on 5, first descent - 120 embers".</summary>
    public static string Line(ILocalizer text, RunBoardRow row)
    {
        // An empty name list falls back to the localized "nobody" text.
        var who = row.Names.Count > 0 ? string.Join(", ", row.Names) : text.Get("ui.run_board.nobody");
        // Any reason other than Cleared, Wiped or Left falls to the "closed" key.
        var reason = text.Get(row.Reason switch
        {
            RunEndReason.Cleared => "ui.run_board.cleared",
            RunEndReason.Wiped => "ui.run_board.wiped",
            RunEndReason.Left => "ui.run_board.left",
            _ => "ui.run_board.closed",
        });
        return text.Get("ui.run_board.row", who, reason, Num(row.Depth), Num(row.LastDepth), Num((int)row.Embers));
        // Invariant culture keeps the digits and their grouping independent of the player's
        // locale.
        static string Num(int n) => n.ToString(CultureInfo.InvariantCulture);
    }

    void Sync()
    {
        var board = _board();
        // Nullable.Equals is true when both values are null or both hold equal values, so an
        // unchanged packet skips the rebuild.
        if (_drawn && Nullable.Equals(board, _shown))
        {
            return;
        }
        _drawn = true;
        _shown = board;

        foreach (var child in _rows.GetChildren())
        {
            // Detaching the label before QueueFree takes it out of the container at once, because
            // QueueFree only deletes it at the end of the frame.
            _rows.RemoveChild(child);
            child.QueueFree();
        }

        // A null packet, null Rows or zero rows all show a single muted Empty label.
        if (board?.Rows is not { Count: > 0 } rows)
        {
            _rows.AddChild(RowLabel("Empty", _text.Get("ui.run_board.empty"), "LabelMuted"));
            return;
        }
        for (var i = 0; i < rows.Count; i++)
        {
            // Labels are named Row_0, Row_1 and so on, in the order the server sent the rows.
            _rows.AddChild(RowLabel($"Row_{i.ToString(CultureInfo.InvariantCulture)}", Line(_text, rows[i]), ""));
        }

    }

    /// <summary>
    /// Each label wraps at word boundaries and is at least as wide as the column.
    /// </summary>
    static Label RowLabel(string name, string text, string variation) => new()
    {
        Name = name,
        Text = text,
        ThemeTypeVariation = variation,
        AutowrapMode = TextServer.AutowrapMode.WordSmart,
        CustomMinimumSize = new Vector2(Width, 0),
    };
}
