using System;
using System.Linq;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Ui.Bank.Model;

/// <summary>
/// One slot's contents. Def 0 marks the slot empty whatever the other fields hold; Slot is the
/// index within its own container.
/// </summary>
public readonly record struct BankStack(int Slot, uint Def, int Count, long ItemId, int Wear)
{
    public bool IsEmpty => Def == 0;
}

/// The pure core of the bank — knows nothing about Godot or the wire: it answers an item view per
/// vault/bag slot, turns a drag across containers into a quick move, and passes deposits, withdrawals
/// and slot purchases to its <see cref="IBankSource"/>. Testable with <see cref="FakeBankSource"/>.
public sealed class BankModel : ISlotModel
{
    /// <summary>
    /// Matched against SlotRef.Container; the other container this model knows is "bag".
    /// </summary>
    public const string VaultContainer = "vault";
    /// <summary>
    /// Localization keys handed back as rejection or block reasons.
    /// </summary>
    public const string Poor = "ui.bank.poor";
    public const string Across = "ui.bank.across";
    public const string AllBought = "ui.bank.all_bought";

    private readonly ItemCatalog _items;

    public BankModel(IBankSource source, BankCatalog catalog, ItemCatalog? items = null)
    {
        Source = source ?? throw new ArgumentNullException(nameof(source));
        Catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        _items = items ?? ItemCatalog.Shipped;
        // Views subscribe to the model only; source changes are forwarded through this.
        Source.Changed += () => Changed?.Invoke();
    }

    public IBankSource Source { get; }

    /// The static side of the window — the def behind its title and expansion prices.
    public BankCatalog Catalog { get; }
    public bool IsOpen => Source.IsOpen;
    public event Action? Changed;

    /// How many of <see cref="Source"/>'s vault slots currently hold a stack.
    public int Used => Source.Vault.Count(s => !s.IsEmpty);

    /// How many of the player's bag slots are occupied.
    public int BagUsed => Source.Bag.Count(s => !s.IsEmpty);

    /// The price of the next slot expansion, read off the catalog; <see cref="BankCatalog.NoExpansion"/>
    /// when none is left.
    public long NextPrice => Catalog.NextPrice(Source.Bought);

    /// Whether there is any further expansion to buy at all.
    public bool CanExpand => NextPrice != BankCatalog.NoExpansion;

    /// Why the "more slots" button should be disabled — "" when a purchase may be attempted.
    public string BuyBlock
        => !CanExpand ? AllBought
        : NextPrice <= Source.Coins ? ""
        : Poor;

    /// <summary>
    /// Empty slots and refs outside the two containers both give null.
    /// </summary>
    public ItemView? At(SlotRef slot) => StackAt(slot) is { IsEmpty: false } s ? View(s) : null;

    /// A move is placeable only when the source holds an item and the target is the other container.
    public bool CanPlace(SlotRef from, SlotRef to) => At(from) is not null && from.Container != to.Container;

    /// A drag across containers is a quick move of the source slot; a drag within one is refused.
    public MoveResult Move(SlotRef from, SlotRef to, int count)
        => from.Container != to.Container ? Quick(from) : MoveResult.Reject(Across);

    /// Always <c>null</c> — the bank window has no equip slots.
    public ItemView? EquippedFor(ItemView item) => null;

    public string EmptyLabel(SlotRef slot) => "";

    /// A vault slot is withdrawn into the bag (refused when the bag is full); a bag slot is
    /// deposited into the vault.
    public MoveResult Quick(SlotRef slot)
    {
        // Also catches unknown containers and out-of-range indexes.
        if (StackAt(slot) is not { IsEmpty: false } s)
        {
            return MoveResult.Reject("ui.reject.empty");
        }

        if (slot.Container == VaultContainer)
        {
            // Checked here to give a bag-full reason up front; the source may still refuse.
            if (Source.Bag.All(b => !b.IsEmpty))
            {
                return MoveResult.Reject("ui.reject.bag_full");
            }

            return Source.Withdraw(s.Slot) ? MoveResult.Accepted : MoveResult.Reject("ui.reject.empty");
        }

        // Only bag slots reach here, since StackAt returns null for any other container.
        return Source.Deposit(s.Slot) ? MoveResult.Accepted : MoveResult.Reject("ui.reject.empty");
    }

    /// Attempt one "more slots" purchase: returns <see cref="BuyBlock"/>'s reason when blocked,
    /// otherwise asks the source to buy and returns "".
    public string BuySlots()
    {
        // Covers both sold out and too poor: a next price of 500 against 400 coins returns Poor.
        if (BuyBlock is { Length: > 0 } block)
        {
            return block;
        }

        // The outcome arrives later through Changed or the source's Rejected event; "" only means
        // the request was passed on.
        Source.BuySlots();
        return "";
    }

    /// The stack at <paramref name="slot"/>, or <c>null</c> if the ref isn't one this window owns.
    private BankStack? StackAt(SlotRef slot)
    {
        var list = slot.Container switch
        {
            "bag" => Source.Bag,
            VaultContainer => Source.Vault,
            _ => null,
        };
        // Bounds are taken from the current list; while the bank is closed the vault list is
        // empty.
        if (list is null || slot.Index < 0 || slot.Index >= list.Count)
        {
            return null;
        }

        return list[slot.Index];
    }

    private ItemView View(BankStack s)
    {
        var view = _items.View(s.Def, s.Count);
        // Items without a positive max durability keep the plain view.
        var maxDurability = _items.TryGet(s.Def, out var def) ? def.MaxDurability : 0;
        if (maxDurability <= 0)
        {
            return view;
        }

        // Durability is max minus wear, floored at 0: max 100 with wear 130 gives 0.
        return view with { MaxDurability = maxDurability, Durability = Math.Max(0, maxDurability - s.Wear) };
    }

    /// A readable summary of the bank's state, with item ids rather than raw def hashes.
    public string StateText()
    {
        // Lists only filled slots, each as slot=id x count.
        string Slots(System.Collections.Generic.IReadOnlyList<BankStack> list) =>
            string.Join(",", list.Where(s => !s.IsEmpty).Select(s => $"{s.Slot}={_items.IdOf(s.Def)}x{s.Count}"));
        return !IsOpen
            ? "closed"
            : $"capacity={Source.Capacity} bought={Source.Bought} next={NextPrice} coins={Source.Coins} vault=[{Slots(Source.Vault)}] bag=[{Slots(Source.Bag)}]";
    }
}
