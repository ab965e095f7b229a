using Godot;
using Calrivan.Client.Ui.Bank;
using Calrivan.Client.Ui.Bank.Model;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Tests;

/// <summary>Bank checks that need the running window: the real part is
/// driven against a fake source.</summary>
public partial class BankProbe : Node
{
    private BankPart? _part;
    private FakeBankSource? _source;

    public bool Attach(Node shell)
    {
        if (shell is ClientShell clientShell && clientShell.Context.Service<BankPart>() is { } part)
        {
            _part = part;
            // The fake source replaces the real one for the rest of the session, so Closes counts
            // only what it sees.
            _source = new FakeBankSource(BankCatalog.Shipped, null, 1_240);
            _part.UseSource(_source, BankCatalog.Shipped);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports "closed" when the part has no window.
    /// </summary>
    public string Bank() => _part!.Window?.StateText() ?? "closed";

    public int Closes() => _source!.Closes;
}
