namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// The identity section – who the pilot is, with their locale.
/// </summary>
public sealed record IdentitySettings(string LocaleCode)
{
    /// <summary>
    /// How the pilot looks in others' views. Empty until a look is set.
    /// </summary>
    public string PilotLook { get; init; } = "";

    /// <summary>
    /// The pilot's callsign. Empty until one is set.
    /// </summary>
    public string PilotNickname { get; init; } = "";
}
