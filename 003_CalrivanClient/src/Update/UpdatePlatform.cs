using System;

namespace Calrivan.Client.Update;

/// <summary>The platform a build is published for, as the signed manifest names its downloads.</summary>
public static class UpdatePlatform
{
    public const string Windows = "windows";
    public const string MacOs = "macos";
    public const string Linux = "linux";

    /// <summary>The running build's platform.</summary>
    public static string Current { get; } =
        OperatingSystem.IsWindows() ? Windows : OperatingSystem.IsMacOS() ? MacOs : Linux;
}
