using System.Runtime.CompilerServices;
using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Login;

/// <summary>Catalog registration for the login flow and its UI.</summary>
internal static class LoginLaunchParts
{
    /// <summary>
    /// Runs once as this module loads, so no caller has to register the part.
    /// </summary>
    [ModuleInitializer]
    internal static void Register()
    {
        LaunchPartCatalog.Register("ui.login",
            () => new LoginFlowPart());
    }
}
