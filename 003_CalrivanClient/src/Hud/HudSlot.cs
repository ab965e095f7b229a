using Godot;

namespace Calrivan.Client.Hud;

/// <summary>
/// One part of the HUD's strip: a slot whose minimum size follows its
/// piece's, with the piece filling the slot.
/// </summary>
public partial class HudSlot : Control
{
    readonly Control _piece;

    public HudSlot() : this(new Control()) { }

    public HudSlot(Control piece)
    {
        _piece = piece;
        Name = piece.Name + "Slot";
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsHorizontal = piece.SizeFlagsHorizontal;
        // Copied so a container lays the slot out as it would the piece itself.
        SizeFlagsVertical = piece.SizeFlagsVertical;
        // The piece keeps its own wanted size; the slot's grows and shrinks
        // as the piece's moves around behind it.
        piece.SetAnchorsPreset(LayoutPreset.FullRect);
        // Without this the slot keeps a stale cached minimum when the piece's changes.
        piece.MinimumSizeChanged += UpdateMinimumSize;
        AddChild(piece);
    }

    public override Vector2 _GetMinimumSize() => _piece.GetCombinedMinimumSize();
}
