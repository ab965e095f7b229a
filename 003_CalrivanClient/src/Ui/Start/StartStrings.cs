/*
 * Start-screen text constants; BuildLine and NewBuild carry a {0} placeholder to fill.
 */
namespace Calrivan.Client.Ui.Start;

/// <summary>Authored strings of the start screen.</summary>
public static class StartStrings
{
    /// <summary>
    /// Same text as LoginStrings.LoginTitle but kept separately, so a title change touches both.
    /// </summary>
    public const string GameTitle = "Hearthgrove";
    public const string Play = "Play";
    public const string Settings = "Settings";
    public const string Quit = "Quit";
    public const string Privacy = "Privacy";
    public const string Download = "Download and restart";
    public const string Checking = "Checking for updates";
    /// <summary>
    /// UpToDate, NotChecked and UpdateReady are lowercase, unlike the other strings here.
    /// </summary>
    public const string UpToDate = "up to date";
    public const string NotChecked = "could not check for updates";
    public const string UpdateReady = "update available";
    public const string BuildLine = "Build {0}";
    public const string NewBuild = "A new build is out ({0}). This one can no longer play: download the new build to go on.";
    public const string Select = "Select";
    public const string Move = "Move";
}
