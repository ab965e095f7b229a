using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Vendor.Model;

/// Strings stay at the view; coins are the server's number, shown not guessed.
public interface IVendorSource
{
    uint Vendor { get; }
    /// <summary>
    /// The server's number: coins from a Sell appear only with the next stats frame.
    /// </summary>
    long Coins { get; }

    /// What the NPC has, priced now.
    IReadOnlyList<VendorLine> Stock { get; }

    /// What the player sold here and can buy back.
    IReadOnlyList<VendorSale> Buyback { get; }

    /// The bag as the server has it, 1:1 with its slots, each stack priced.
    IReadOnlyList<BagOffer> Bag { get; }

    /// <summary><em>Free</em> slots in the bag.</summary>
    public int BagFree { get; }

    /// <summary>Buy <paramref name="count"/> of a <see cref="VendorLine"/>. Whether the bag can hold them is
    /// the server's call, and a refusal publishes <see cref="Rejected"/>.</summary>
    bool Buy(int line, int count);

    /// <summary>Sell out of a bag slot; the server re-prices it, so the coins arrive on the next stats frame.</summary>
    bool Sell(int slot, int count);

    /// <summary><paramref name="index"/> is a position in <see cref="Buyback"/>.</summary>
    bool BuyBack(int index);

    /// <summary>The worn items that need mending.</summary>
    IReadOnlyList<RepairLine> Repairs { get; }

    /// <summary>Mend one piece.</summary>
    bool Repair(RepairLine line);

    /// <summary>Ends the conversation.</summary>
    void Close();

    /// <summary>Read what arrived since the last frame.</summary>
    void Poll();

    /// <summary>
    /// Raised when Poll has read something that changed the lists.
    /// </summary>
    event Action Changed;

    /// <summary>
    /// Carries the refusal as a string.
    /// </summary>
    event Action<string> Rejected;
}
