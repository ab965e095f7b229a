namespace Calrivan.Client.UiShell.Layout;

/// <summary>
/// The default spacing scale: a step number to pixels, used before the theme's tokens
/// are available.
/// </summary>
public static class Spacing
{
    /// <summary>
    /// Steps 1 to 4 grow by 4 px, so 3 gives 12. Step 5 is 24 and anything above is 32.
    /// </summary>
    public static int Default(int step) => step switch
    {
        <= 0 => 0,
        <= 4 => step * 4,
        5 => 24,
        _ => 32,
    };
}
