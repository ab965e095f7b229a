namespace Calrivan.Client.Shell.Contracts;

/// <summary>The steps folded into the 0–1 progress number, in the order the engine walks them.</summary>
public enum BootStep { VerifyDirectories, LoadingContent, Connecting, MainMenu, Done }

/// <summary>
/// Sorts a boot failure: denied permission, other I/O, or anything else.
/// </summary>
public enum BootErrorKind { PermissionDenied, Io, Other }
