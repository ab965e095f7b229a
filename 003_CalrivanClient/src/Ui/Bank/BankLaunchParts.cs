/*
 * Registers a factory under the "ui.bank" key when the module loads, so each launch gets a fresh
 * BankPart.
 */
using System.Runtime.CompilerServices;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Ui.Bank;

internal static class BankLaunchParts
{
    [ModuleInitializer]
    internal static void Register() => LaunchPartCatalog.Register("ui.bank", () => new BankPart());
}
