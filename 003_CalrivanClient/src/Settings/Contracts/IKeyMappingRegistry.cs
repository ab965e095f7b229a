namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// One key-mapping action: its id, display text, group and bindings.
/// </summary>
public sealed record KeyMapping(
    string Id,
    string DisplayName,
    string Description,
    string GroupId,
    InputBinding DefaultBinding,
    InputBinding FixedBinding,
    bool Rebindable = true,
    InputBinding PadBinding = default);

/// <summary>A display group on the Key Mapping tab.</summary>
public sealed record KeyGroup(string Id, string DisplayName);
