/*
 * Constant strings for the login and invite screens; some carry composite-format placeholders, {0}
 * alone or {0} and {1}, that callers fill.
 */
namespace Calrivan.Client.Ui.Login;

/// <summary>Authored strings of the login and invite screens.</summary>
public static class LoginStrings
{
    public const string InviteTitle = "Tester invite";
    public const string InviteIntro = "This server needs an invite. Paste the code the owner gave you, or type it. It makes a key for this computer; your invite is personal.";
    public const string InviteLabel = "Invite code";
    /// <summary>
    /// The placeholder and InviteBad show the same sample shape, so change them together.
    /// </summary>
    public const string InvitePlaceholder = "12-ABCDE-FGHJK-MNPQR-STVWX";
    public const string InviteOk = "Looks right. Press Redeem.";
    public const string InviteBad = "An invite looks like 12-ABCDE-FGHJK-MNPQR-STVWX.";
    public const string Paste = "Paste";
    public const string Redeem = "Redeem";
    public const string Delete = "Delete";
    public const string Space = "Space";
    /// <summary>
    /// Same text as StartStrings.GameTitle but a separate constant, so a rename touches both.
    /// </summary>
    public const string LoginTitle = "Hearthgrove";

    /// <summary><c>{0}</c> is the key's short form.</summary>
    public const string KeyLine = "Key {0} on this computer.";

    public const string SteamLine = "Logging in with your Steam account.";
    public const string UseInvite = "Use an invite code";
    public const string LogIn = "Log in";

    /// <summary><c>{0}</c> is the server's address, as in the lines below.</summary>
    public const string ServerLine = "Server {0}";

    /// <summary>
    /// Connecting, Unreachable and Lost each take the server as their only argument, {0}.
    /// </summary>
    public const string Connecting = "Connecting to {0}";
    /// <summary>
    /// Refused takes two arguments; a formatter given only one cannot fill {1}.
    /// </summary>
    public const string Refused = "{0}: {1}";
    public const string Unreachable = "{0} is not answering. Press Log in to try again.";
    public const string Lost = "The connection to {0} was lost.";
    /// <summary>
    /// Like Refused, Kicked needs two arguments, the server and a reason.
    /// </summary>
    public const string Kicked = "Disconnected from {0}: {1}.";
}
