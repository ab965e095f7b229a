namespace Calrivan.Client.Ui.QuickUse;

// One row the quick-slot menus offer — an ADAPTER over a Sim data entry (a
// pickup class or a memory-bar spec, §3.3 / §6.5.5), not a Sim domain type.
// LabelKey resolves through the client catalog; an empty Icon means the
// glyph is the first letter of the label. Count is the remaining uses, -1
// when the context does not track them (memory keys, §6.5.5 gap 8).
public sealed record QuickUseEntry(
    string Id,
    string LabelKey,
    string Icon,
    int Count = -1,
    string Ring = "", // the wire ring id for RingOpen entries (§4.5.4);
    // empty for an item - activated through pack identity, not the table
    long CooldownLeftMs = 0,
    long CooldownMs = 0)
{
    /// <summary>
    /// A non-empty ring id marks a ring entry: CanAssign refuses these, and Ready is always false
    /// for them.
    /// </summary>
    public bool OpensRing => Ring.Length > 0;

    // Activatable right now — the Assign gate and the stage readout's "not
    // possible" half (§3.4): a ring always can (it is not an item use, Q10),
    // a usable entry needs uses left (a count that arrives empty drops out
    // instead of offering a dead press) and a cooldown at zero (memory-
    // bar.md §3.1.3 rule 2).
    public bool Ready => !OpensRing && Count != 0 && CooldownLeftMs <= 0;
}
