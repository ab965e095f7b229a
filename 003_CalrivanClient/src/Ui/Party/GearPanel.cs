/*
 * Builds a vertical panel showing another character's worn gear: a title, one row per slot, and a
 * done button wired to the caller's callback. Fill rebuilds the rows from an InspectView, and
 * StateText flattens the visible panel into one line.
 */
using System;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Layout;

namespace Calrivan.Client.Ui.Party;

/// <summary>The gear another character is wearing, one row per slot, with a
/// button to close it.</summary>
public partial class GearPanel : VBoxContainer
{
    private readonly ILocalizer _text;
    private readonly Label _title = new() { Name = "GearTitle", ThemeTypeVariation = "HeaderSmall" };
    private readonly VBoxContainer _pieces = new() { Name = "Pieces" };
    /// <summary>
    /// Minimum width of the slot label, so every item column starts at the same x.
    /// </summary>
    private const int SlotWidth = 80;

    public GearPanel(ILocalizer text, Action done)
    {
        _text = text;
        Name = "Gear";
        AddThemeConstantOverride("separation", Spacing.Default(1));
        AddChild(_title);
        _pieces.AddThemeConstantOverride("separation", Spacing.Default(1));
        AddChild(_pieces);
        DoneButton = new Button
        {
            Name = "GearDone",
            Text = text.Get("ui.party.inspect_done"),
            ThemeTypeVariation = "SecondaryButton",
            SizeFlagsHorizontal = SizeFlags.ShrinkEnd
        };
        DoneButton.Pressed += done;
        AddChild(DoneButton);
    }

    public Button DoneButton { get; }

    public void Fill(InspectView view)
    {
        foreach (var child in _pieces.GetChildren())
        {
            // Removed before QueueFree so the old rows leave GetChildren at once, rather than
            // lingering until freed at frame end.
            _pieces.RemoveChild(child);
            child.QueueFree();
        }
        _title.Text = view.Found
            ? _text.Get("ui.party.inspect_title", view.Name, view.Level)
            : _text.Get("ui.party.inspect_far", view.Name);
        // Only a found view gets the empty notice; a far view with no pieces shows just its title.
        if (view.Found && view.Pieces.Count == 0)
            _pieces.AddChild(new Label { Name = "Nothing", Text = _text.Get("ui.party.inspect_nothing") });
        foreach (var piece in view.Pieces)
        {
            // Dots are not allowed in Godot node names, so a slot key such as a.b becomes
            // Piece_a_b.
            var row = new HBoxContainer { Name = "Piece_" + piece.SlotKey.Replace('.', '_') };
            row.AddThemeConstantOverride("separation", Spacing.Default(2));
            row.AddChild(new Label
            {
                Name = "Slot",
                Text = _text.Get(piece.SlotKey),
                CustomMinimumSize = new Vector2(SlotWidth, 0)
            });
            string item = _text.Get(piece.NameKey);
            // The band goes before the name and the maker text after it, each only when its string
            // is non-empty.
            if (piece.BandKey.Length > 0)
                item = _text.Get(piece.BandKey) + " " + item;
            if (piece.MakerName.Length > 0)
                item = item + " " + _text.Get("ui.party.inspect_by", piece.MakerName);
            row.AddChild(new Label
            {
                Name = "Item",
                Text = item,
                SizeFlagsHorizontal = SizeFlags.ExpandFill,
                AutowrapMode = TextServer.AutowrapMode.WordSmart
            });
            _pieces.AddChild(row);
        }
    }

    /// <summary>
    /// Reads the rows' Slot and Item labels by node name, giving e.g. title | slot=item; the
    /// Nothing label is skipped because it is not an HBoxContainer.
    /// </summary>
    public string StateText() => Visible
        ? _title.Text + string.Concat(_pieces.GetChildren().OfType<HBoxContainer>()
            .Select(l => " | " + l.GetNode<Label>("Slot").Text + "=" + l.GetNode<Label>("Item").Text))
        : "hidden";
}
