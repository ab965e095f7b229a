using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>
///     Contributes the menus part to the shell's part catalog at module load.
/// </summary>
/// <remarks>
///     The shell no longer names the menus, so the shell assembly is menu-free.
///     <see cref="ModuleInitializerAttribute" /> runs the registration before any
///     other code in the module, so the catalog already holds the part when the
///     launch builds it.
/// </remarks>
internal static class MenusLaunchParts
{
	/// <summary>
	/// The catalog receives a factory rather than an instance, so no part is constructed until the
	/// catalog builds one.
	/// </summary>
	[ModuleInitializer]
	internal static void Register() => LaunchPartCatalog.Register("ui-shell/Menus", [
		() => new MenusPart(),
	]);
}
