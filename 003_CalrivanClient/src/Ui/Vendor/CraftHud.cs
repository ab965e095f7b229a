namespace Calrivan.Client.Ui.Vendor;

/// <summary>
/// The craft chip's room above the bar stack, which <see cref="WornHud"/> keeps clear of. No part
/// of this client draws a craft chip, so the chip takes no room.
/// </summary>
public static class CraftHud
{
    /// <summary>The chip's height at the current UI scale: 0 while nothing draws it.</summary>
    public static float ScaledHeight => 0f;
}
