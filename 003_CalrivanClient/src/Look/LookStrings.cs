/*
 * Holds the English texts of the look modal and the server status line, plus the ServerLine enum,
 * whose members Ready, Joining, Unreachable, Lost, Kicked and Refused parallel the Server* texts.
 * The Server* texts are composite format strings: {0} is the server address, and ServerRefused and
 * ServerKicked also take a second argument, {1}.
 */
namespace Calrivan.Client.Look;

/// <summary>
/// The texts of the look modal and of the server status line.
/// </summary>
public static class LookStrings
{
    public const string ChooseLook = "Choose your look";
    public const string ChangeLook = "Change look";

    /// <summary>Section labels.</summary>
    public const string BuildLabel = "Build";
    public const string OutfitLabel = "Outfit";
    public const string SkinLabel = "Skin";
    public const string HairLabel = "Hair";
    /// <summary>The freckles check label.</summary>
    public const string Freckles = "Freckles";

    /// <summary>The nickname field.</summary>
    public const string NicknameLabel = "Nickname";
    public const string NicknamePlaceholder = "No name";
    public const string NicknameHint = "Shown over your head this session; not unique, not saved.";

    /// <summary>The nickname's inline warning.</summary>
    public const string NicknameInvalid = "1 to 16 letters or digits, one space or hyphen in between.";
    /// <summary>
    /// A format string whose {0} is placed directly after --look=.
    /// </summary>
    public const string LookArgument = "Same as --look={0}";
    public const string Randomise = "Randomise";
    public const string Join = "Join";
    public const string TryAgain = "Try again";
    public const string Reconnect = "Reconnect";
    public const string Apply = "Apply";
    /// <summary>{0} = the server's address.</summary>
    public const string ServerReady = "Server {0}";
    public const string ServerJoining = "Joining {0}...";
    /// <summary>
    /// When formatted with string.Format, any literal brace added to these texts must be written as
    /// {{ or }}, or formatting throws.
    /// </summary>
    public const string ServerUnreachable =
        "No answer from {0}. Check that the server is running and the address is right, then press Try again.";
    /// <summary>
    /// Needs two arguments: {0} is the address and {1} is a clause placed after the comma.
    /// </summary>
    public const string ServerRefused =
        "{0} refused this client, {1}. Run the same build on both, then press Try again.";
    public const string ServerLost =
        "You have been disconnected from {0}: the server stopped or the connection was lost. Press Reconnect to join again.";
    public const string ServerKicked =
        "You have been disconnected from {0}: {1}. Press Reconnect to join again.";
}

/// <summary>
/// Which server status sentence to show.
/// </summary>
public enum ServerLine { Ready, Joining, Unreachable, Lost, Kicked, Refused }
