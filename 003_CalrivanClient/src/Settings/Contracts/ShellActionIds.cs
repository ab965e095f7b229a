/*
 * String ids as constants, so binding code and lookups share one spelling.
 */
namespace Calrivan.Client.Settings.Contracts;

/// <summary>The action ids the shell binds.</summary>
public static class ShellActionIds
{
    /// <summary>
    /// Const values are compiled into callers, so changing one needs those callers rebuilt.
    /// </summary>
    public const string GeneralCancel = "generalCancel";
    public const string GeneralMenu = "generalMenu";
    public const string InterfaceInspectorBack = "interfaceInspectorBack";
    public const string InterfaceDebug = "interfaceDebug";
    public const string InterfaceUiBack = "interfaceUiBack";
    public const string InterfacePreviousWindow = "interfacePreviousWindow";
    public const string InterfaceNextWindow = "interfaceNextWindow";
}
