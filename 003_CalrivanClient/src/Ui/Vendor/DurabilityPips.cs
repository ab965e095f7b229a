using Godot;
using Calrivan.Client.Ui.Vendor.Model;

namespace Calrivan.Client.Ui.Vendor;

/// <summary>The pip meter: five slots, lit in proportion to durability, tinted as a warning when one or none is
/// lit.</summary>
public partial class DurabilityPips : HBoxContainer
{
    private static readonly Color Lit = new(0.85f, 0.80f, 0.70f, 1f);
    private static readonly Color Last = new(0.965f, 0.76f, 0.165f, 1f);
    private static readonly Color Off = new(0.35f, 0.30f, 0.24f, 0.6f);

    /// <summary>How many of the five pips are lit.</summary>
    public int Count { get; }

    public DurabilityPips() : this(0, 0) { }

    public DurabilityPips(int durability, int max, float pip = 6f)
    {
        Name = "Pips";
        MouseFilter = MouseFilterEnum.Ignore;
        SizeFlagsVertical = SizeFlags.ShrinkCenter;
        AddThemeConstantOverride("separation", 2);
        Count = VendorModel.Pips(durability, max);
        // The warning colour only shows on a single lit pip; with none lit, every slot is drawn
        // Off.
        Color lit = Count <= 1 ? Last : Lit;
        // Always five slots, each twice as tall as wide: 6 by 12 by default.
        for (int i = 0; i < 5; i++)
        {
            AddChild(new ColorRect
            {
                Color = i < Count ? lit : Off,
                CustomMinimumSize = new Vector2(pip, pip * 2f),
                MouseFilter = MouseFilterEnum.Ignore,
            });
        }
    }
}
