namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// The camera section of the settings.
/// </summary>
public sealed record CameraSettings(bool RunInBackground);
