namespace Calrivan.Client.Shell.Contracts;

/// <summary>The order launch parts attach in; lower first.</summary>
public static class LaunchOrder
{
    /// <summary>
    /// Spaced out (100, 300, 500, 900) so a part can be ordered between two of them.
    /// </summary>
    public const int Session = 100;
    public const int WorldViews = 300;
    public const int CameraAndInput = 500;
    public const int Overlays = 900;
}
