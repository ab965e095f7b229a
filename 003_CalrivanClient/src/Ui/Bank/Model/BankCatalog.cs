using System;
using System.Collections.Generic;
using System.IO;
using Obririx.Sim.Kernel;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Bank.Model;

/// The static side of a bank window — everything about it defined by a content file rather than by
/// the player's coin: the real def from loaded content, or the shipped default.
public sealed class BankCatalog
{
    /// The module the bank defs are registered under.
    public const string Module = "bank";

    /// No further expansions: <see cref="NextPrice"/>'s "capacity sold out" answer.
    public const long NoExpansion = -1;

    /// <summary>
    /// Only the first def is kept; an empty sequence leaves Def null.
    /// </summary>
    public BankCatalog(IEnumerable<BankDef> banks)
    {
        // First def wins.
        foreach (var b in banks)
        {
            Def = b;
            return;
        }
    }

    public static BankCatalog Of(DefDb defs)
    {
        return new BankCatalog(defs.All<BankDef>(Module));
    }

    /// The bank definition, or <c>null</c> when the content holds none.
    public BankDef? Def { get; }

    /// The window's translated title — <c>"ui.bank.title"</c> when there is no def.
    public string NameKey => Def?.Name ?? "ui.bank.title";

    public int ExpansionSlots => Def?.ExpansionSlots ?? 0;
    /// <summary>
    /// Capacity once every expansion is bought, e.g. what FakeBankSource sizes its vault array
    /// with; 120 when there is no def.
    /// </summary>
    public int MaxCapacity => Def is { } d ? d.Capacity(d.ExpansionPrices.Count) : 120;

    /// The price of the next expansion after <c>bought</c> ones, or <see cref="NoExpansion"/>.
    public long NextPrice(int bought)
        => Def is { } d && bought >= 0 && bought < d.ExpansionPrices.Count ? d.ExpansionPrices[bought] : NoExpansion;

    /// The shipped content's bank, or an empty catalog when it cannot be loaded.
    private static readonly Lazy<BankCatalog> s_shipped = new(() =>
    {
        // These three load failures fall back to an empty catalog so a window can still be built;
        // any other exception surfaces from Shipped.
        try { return Of(HgContent.Shipped); }
        catch (IOException) { return new BankCatalog(Array.Empty<BankDef>()); }
        catch (FormatException) { return new BankCatalog(Array.Empty<BankDef>()); }
        catch (SimFormatException) { return new BankCatalog(Array.Empty<BankDef>()); }
    });

    /// <summary>
    /// Loaded on first access and shared by every later caller.
    /// </summary>
    public static BankCatalog Shipped => s_shipped.Value;
}
