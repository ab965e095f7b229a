using System;
using Calrivan.Client.Ui.Items;

namespace Calrivan.Client.Ui.QuickUse;

// One view's quickslot assignments over the Sim's quick-use table (§3.3).
// Empty is the four maskable wells; an entry assigns a Sim entry. Assignment
// survives respawn — QuickUseOps itself only empties an assignment when its
// target is gone for good.
public sealed class QuickSlotSet
{
    public const int Count = 4;

    readonly IQuickUseSource _source;
    /// <summary>
    /// Each slot holds an entry id or null; the entry itself is always re-read from the source.
    /// </summary>
    readonly string?[] _slots = new string?[Count];

    public QuickSlotSet(IQuickUseSource source)
    {
        _source = source;
        // Source changes are forwarded so the bar repaints on new counts and cooldowns.
        _source.Changed += () => Changed?.Invoke();
    }

    public event System.Action? Changed;

    // The drag source's identifier for a pack SlotRef — only the pack knows it
    // (PE61 hands the ref over unresolved). Returns null when nothing is there.
    public Func<SlotRef, string?>? ItemIdAt { get; set; }
    public IQuickUseSource Source => _source;
    public string? IdAt(int slot) => _slots[slot];
    /// <summary>
    /// Null both for an empty slot and for an id the source no longer knows.
    /// </summary>
    public QuickUseEntry? EntryAt(int slot) => _slots[slot] is { } id ? _source.Entry(id) : null;

    // A well accepts a pack item with a Sim pickup class (usecase.md Q8);
    // anything else left out — a ring target would be stranded by the use
    // path, which refuses it (§4.5).
    public bool CanAssign(string id)
    {
        var entry = _source.Entry(id);
        return entry is not null && !entry.OpensRing;
    }

    // One assignment per entry, so dragging the same item into another well
    // moves it. Out-of-range slot or a rejected entry leaves the set untouched.
    public bool Assign(int slot, string id)
    {
        if (slot is < 0 or >= Count || !CanAssign(id)) return false;
        // Clearing the old well first means dragging the id from well 0 to well 2 leaves well 0
        // empty.
        for (int i = 0; i < Count; i++)
            if (_slots[i] == id) _slots[i] = null;
        _slots[slot] = id;
        // Raised on every successful assign, even a reassignment to the same well.
        Changed?.Invoke();
        return true;
    }

    public void Clear(int slot)
    {
        // No range check here, so a slot outside 0..Count-1 throws.
        _slots[slot] = null;
        Changed?.Invoke();
    }

    // The same activation the number keys send; false when the well is empty
    // and the caller should say so (stage-readout territory).
    public bool Use(int slot)
    {
        var id = _slots[slot];
        return id is not null && _source.Use(id);
    }
}
