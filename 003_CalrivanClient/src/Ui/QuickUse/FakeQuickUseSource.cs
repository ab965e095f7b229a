using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.Ui.QuickUse;

/// <summary>
/// A stand-in quick-use source: a main ring plus two sub-rings (runes, emotes) of fixed slots. "Use" stamps a
/// cooldown and counts down charges.
/// </summary>
public sealed class FakeQuickUseSource : IQuickUseSource
{
    public const string RunesRing = "runes";
    public const string EmotesRing = "emotes";
    public event Action? Changed;

    /// <summary>Injected so a test moves time instead of sleeping.</summary>
    public Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>Every id <see cref="Use"/> accepted, so a test reads the wiring instead of a toast.</summary>
    public List<string> Uses { get; } = new();

    public FakeQuickUseSource()
    {
        // The main ring is stored under the empty ring id. Slots with Ring set open that named
        // sub-ring instead of being used.
        Add("", new Slot { Id = "healing_draught", Icon = "D", Count = 3, CooldownMs = 4000 },
                new Slot { Id = "hearthbread", Icon = "B", Count = 6, CooldownMs = 2000 },
                new Slot { Id = "weapon_swap", Icon = "W", CooldownMs = 600 },
                new Slot { Id = "ring_runes", Icon = "R", Ring = RunesRing },
                new Slot { Id = "ember_tonic", Icon = "T", Count = 2, CooldownMs = 6000 },
                new Slot { Id = "ring_emotes", Icon = "E", Ring = EmotesRing });
        Add(RunesRing, new Slot { Id = "rune_ember", Icon = "F", CooldownMs = 8000 },
                       new Slot { Id = "rune_frost", Icon = "I", CooldownMs = 8000 },
                       new Slot { Id = "rune_ward", Icon = "S", CooldownMs = 12000 },
                       new Slot { Id = "rune_mend", Icon = "M", CooldownMs = 10000 });
        Add(EmotesRing, new Slot { Id = "emote_wave", Icon = "W" }, new Slot { Id = "emote_bow", Icon = "B" },
                        new Slot { Id = "emote_cheer", Icon = "C" }, new Slot { Id = "emote_sit", Icon = "S" });
    }

    /// <summary>
    /// An unknown ring yields an empty list. Every call builds fresh views from the current clock.
    /// </summary>
    public IReadOnlyList<QuickUseEntry> Ring(string ringId) =>
        _rings.TryGetValue(ringId, out List<Slot>? slots) ? slots.Select(View).ToArray() : Array.Empty<QuickUseEntry>();

    public QuickUseEntry? Entry(string id) => _byId.TryGetValue(id, out Slot? slot) ? View(slot) : null;

    /// <summary>Stamps the cooldown and records the use. False when the id is unknown or the slot is not
    /// ready.</summary>
    public bool Use(string id)
    {
        if (!_byId.TryGetValue(id, out Slot? slot) || !View(slot).Ready) return false;
        // Only positive counts go down. Uncounted slots (-1) and spent ones (0) stay as they are.
        if (slot.Count > 0) slot.Count--; // runes and emotes carry no charges
        // The clock runs from the moment of use: a use at 1000 with a 4000 ms cooldown is ready
        // again at 5000.
        slot.ReadyAtMs = Clock() + slot.CooldownMs;
        Uses.Add(id);
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// The label key is "quick." plus the id, for example "quick.hearthbread". The remaining time
    /// is clamped at 0, so a slot ready at 5000 and read at 6000 shows 0.
    /// </summary>
    private QuickUseEntry View(Slot slot) =>
        new(slot.Id, "quick." + slot.Id, slot.Icon, slot.Count, slot.Ring,
            Math.Max(0, slot.ReadyAtMs - Clock()), slot.CooldownMs);

    private void Add(string ring, params Slot[] slots)
    {
        _rings[ring] = slots.ToList();
        // When two rings share an id, the slot added later wins the lookup by id.
        foreach (Slot slot in slots) _byId[slot.Id] = slot;
    }

    private sealed class Slot
    {
        public required string Id;
        public required string Icon;
        public long CooldownMs;
        public long ReadyAtMs;
        /// <summary>
        /// ReadyAtMs starts at 0, so with a non-negative clock every slot starts with no time
        /// remaining.
        /// </summary>
        public int Count = -1; // negative = no count (runes, emotes)
        public string Ring = "";
    }

    private readonly Dictionary<string, List<Slot>> _rings = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Slot> _byId = new(StringComparer.Ordinal);
}
