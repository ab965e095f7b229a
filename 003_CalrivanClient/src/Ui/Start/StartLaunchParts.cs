using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.ClientCore.Update;

namespace Calrivan.Client.Ui.Start;

/// <summary>
/// Registers the start presentation's launch part.
/// </summary>
internal static class StartLaunchParts
{
    /// <summary>
    /// Runs when the module initializes, so the part is in the catalog without an explicit call.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.start",
        new System.Func<ILaunchPart>[] { () => new StartScreensPart() });
}

/// <summary>
/// Policy for the start screen's title and its update check: a pure function of the launch values.
/// </summary>
public static class StartRules
{
    /// <summary>The title headline shows unless the title value says off, or the engine
    /// runs a script.</summary>
    public static bool ShowsTitle(IReadOnlyDictionary<string, string> values,
        IReadOnlyList<string> engineArgs)
    {
        // An explicit title value wins over script arguments. Anything but "off" shows the title.
        if (values.TryGetValue("title", out string title)) return title != "off";
        foreach (string arg in engineArgs)
            if (arg is "--script" or "-s") return false;
        return true;
    }

    /// <summary>The update check runs on exported builds with a known commit; the update-check
    /// value on|off overrides that.</summary>
    /// <remarks>Only distributions that self-update check at all.</remarks>
    public static bool Checks(IReadOnlyDictionary<string, string> values, bool exported,
        string commit, string dist)
    {
        // A distribution that doesn't self-update never checks, even with update-check on.
        if (!Distribution.SelfUpdates(dist)) return false;
        if (values.TryGetValue("update-check", out string check)) return check != "off";
        return exported && commit != "unknown";
    }

    public static string Url(IReadOnlyDictionary<string, string> values)
    {
        // A blank or whitespace-only value falls back to the default address. Otherwise it is used
        // trimmed.
        return values.TryGetValue("update-url", out string url) && url.Trim().Length > 0
            ? url.Trim()
            : "https://builds.studio.example";
    }
}
