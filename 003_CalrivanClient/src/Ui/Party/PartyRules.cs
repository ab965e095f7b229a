namespace Calrivan.Client.Ui.Party;

/// <summary>
/// The server's party rules, mirrored so the panel shows what the server will do.
/// </summary>
public static class PartyRules
{
    /// <summary>
    /// Must match the server's value, or the panel shows a rule the server does not keep.
    /// </summary>
    public const int MaxMembers = 4;

    /// <summary>The countdown everyone sees, and the timeout.</summary>
    public const int ReadyCheckMs = 30000;
}
