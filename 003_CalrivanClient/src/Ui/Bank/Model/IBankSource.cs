using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Bank.Model;

/// Strings stay at the view; coins are the server's number, shown not guessed.
public interface IBankSource
{
    /// <summary>
    /// Slot arguments index Bag for Deposit and Vault for Withdraw.
    /// </summary>
    bool IsOpen { get; }
    int Capacity { get; }

    /// <summary>Slots already paid for.</summary>
    int Bought { get; }
    long Coins { get; }
    IReadOnlyList<BankStack> Bag { get; }
    IReadOnlyList<BankStack> Vault { get; }

    /// <summary>Send one stack across. The reply is the ledger write or a rejection, and that is all.</summary>
    bool Deposit(int bagSlot);

    /// <summary>
    /// Takes a vault slot index where Deposit takes a bag slot index; refusals arrive through
    /// Rejected.
    /// </summary>
    bool Withdraw(int vaultSlot);

    /// <summary>Buy the next vault row. The server names the price.</summary>
    bool BuySlots();

    void Close();

    /// <summary>Read what arrived since the last frame.</summary>
    void Poll();

    event Action Changed;

    /// <summary>One refused move.</summary>
    event Action<string> Rejected;
}
