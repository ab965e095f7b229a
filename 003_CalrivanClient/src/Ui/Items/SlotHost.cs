using System;
using System.Collections.Generic;

namespace Calrivan.Client.Ui.Items;

/// <summary>
/// The host shared by a set of <see cref="ItemSlot"/>s: it holds the slot
/// model, the localizer, the keyboard cursor and the icon atlas, and it is
/// the single place where a move is handed to the model.
/// </summary>
public sealed class SlotHost
{
    private readonly List<ItemSlot> _slots = new();

    public SlotHost(ISlotModel model, Localization.Contracts.ILocalizer text,
        Settings.Contracts.IEscapeHierarchy? escape = null)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        Text = text ?? throw new ArgumentNullException(nameof(text));
        Cursor = new SlotCursor(this, escape);
        // Subscribed once here; Detach removes it and Attach restores it.
        Model.Changed += RefreshAll;
    }

    public ISlotModel Model { get; }

    public Localization.Contracts.ILocalizer Text { get; }

    public SlotCursor Cursor { get; }

    public ItemIconAtlas? Icons { get; set; }

    public IReadOnlyList<ItemSlot> Slots => _slots;

    /// <summary>
    /// The last rejected move's reason key, translated by callers; empty
    /// after a move that went through.
    /// </summary>
    public string LastReject { get; private set; } = "";

    public event Action<ItemSlot>? Inspected;
    public event Action<ItemSlot>? ContextRequested;
    public event Action<string>? Rejected;

    /// <summary>
    /// Hands a move to the model. A refused move records its reason key,
    /// flashes the target slot and raises <see cref="Rejected"/>.
    /// </summary>
    public MoveResult Move(SlotRef from, ItemSlot target, int count)
    {
        var result = Model.Move(from, target.Slot, count);
        // Cleared on success so callers never show a reason left over from an earlier refusal.
        if (result.Ok) { LastReject = ""; return result; }
        // Set before Rejected is raised, so handlers reading LastReject see this move's key.
        LastReject = result.RejectKey;
        target.FlashRejected();
        Rejected?.Invoke(result.RejectKey);
        return result;
    }

    public ItemSlot? Find(SlotRef slot) => _slots.Find(s => s.Slot == slot);

    /// <summary>Stops refreshing the slots when the model changes.</summary>
    public void Detach() => Model.Changed -= RefreshAll;

    /// <summary>
    /// Listens to the model again, cancels the cursor, clears the last
    /// rejection, resets every slot's transient state and refreshes them all.
    /// </summary>
    public void Attach()
    {
        // Removing first means repeated Attach calls never stack duplicate handlers; removing a
        // handler that is not subscribed does nothing.
        Model.Changed -= RefreshAll;
        Model.Changed += RefreshAll;
        // Drops any pick-up still held from before, so the first activation after Attach picks up
        // instead of dropping.
        Cursor.Cancel();
        LastReject = "";
        // Each slot's transient state is cleared before the refresh, so the refresh draws from the
        // model alone.
        foreach (var slot in _slots) slot.ResetTransient();
        RefreshAll();
    }

    internal void Add(ItemSlot slot) => _slots.Add(slot);
    internal void Remove(ItemSlot slot) => _slots.Remove(slot);
    internal void NotifyInspected(ItemSlot slot) => Inspected?.Invoke(slot);
    internal void RequestContext(ItemSlot slot) => ContextRequested?.Invoke(slot);

    private void RefreshAll()
    {
        foreach (var slot in _slots) slot.Refresh();
    }
}
