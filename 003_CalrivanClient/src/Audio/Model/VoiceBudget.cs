/*
 * Tracks live sound voices against a fixed total, decides whether a new voice may start, and keeps
 * peak, steal, start and drop counters for Report. Admit only decides, emptying and then filling
 * the steal list and removing stolen voices from the budget. The new voice counts only once
 * Started adds it, and Ended or Sweep remove voices that finish.
 */
namespace Calrivan.Client.Audio.Model;

using System;
using System.Collections.Generic;
using System.Globalization;

public sealed class VoiceBudget
{
    /// <summary>
    /// Live voices in start order, because Started appends, so a lower index is an older voice.
    /// </summary>
    private readonly List<Live> _live = new();
    private readonly Dictionary<string, int> _peakByEvent = new(StringComparer.Ordinal);
    /// <summary>
    /// Indexed by the SfxTier value, whose three members run 0 to 2.
    /// </summary>
    private readonly int[] _droppedByTier = new int[3];
    private readonly int[] _startedByTier = new int[3];

    public VoiceBudget(int total)
    {
        if (total < 1) throw new ArgumentOutOfRangeException(nameof(total), "the voice budget needs at least one voice");
        Total = total;
    }

    public int Total { get; }
    public int Count => _live.Count;
    public int Peak { get; private set; }
    public int Stolen { get; private set; }

    public int Dropped(SfxTier tier) => _droppedByTier[(int)tier];
    public int StartedAt(SfxTier tier) => _startedByTier[(int)tier];

    public int PeakOf(string eventId) => _peakByEvent.GetValueOrDefault(eventId);

    public int CountOf(string eventId)
    {
        int count = 0;
        foreach (Live voice in _live)
            if (voice.Event == eventId) count++;
        return count;
    }

    public bool Admit(string eventId, SfxVoice voice, SfxTier tier, List<long> steal)
    {
        steal.Clear();
        // The per-event cap comes first: at MaxVoices, a same-event voice of equal or lesser
        // importance must be stolen, or the request is dropped.
        if (CountOf(eventId) >= voice.MaxVoices && !StealOldest(eventId, tier, steal)) return Drop(tier);
        // Then the total: free room admits the voice; otherwise it steals from any event, or else
        // drops. Drop returns false so it can end the chain.
        return _live.Count < Total || StealOldest(null, tier, steal) || Drop(tier);
    }

    public void Started(long id, string eventId, SfxTier tier)
    {
        _live.Add(new Live(id, eventId, tier));
        _startedByTier[(int)tier]++;
        Peak = Math.Max(Peak, _live.Count);
        _peakByEvent[eventId] = Math.Max(_peakByEvent.GetValueOrDefault(eventId), CountOf(eventId));
    }

    public void Ended(long id) => _live.RemoveAll(v => v.Id == id);
    public void Sweep(Predicate<long> ended) => _live.RemoveAll(v => ended(v.Id));

    public string Report() => string.Format(CultureInfo.InvariantCulture,
        "voices {0}/{1} peak {2} stolen {3} started combat={4} others={5} world={6} dropped combat={7} others={8} world={9}",
        _live.Count, Total, Peak, Stolen, _startedByTier[0], _startedByTier[1], _startedByTier[2],
        _droppedByTier[0], _droppedByTier[1], _droppedByTier[2]);

    /// <summary>
    /// Picks the least important eligible voice, taking the oldest among ties, removes it, records
    /// its id and counts the steal. For example, with live [World A, Combat B] and an Others
    /// request, A is taken and B is skipped as more important.
    /// </summary>
    private bool StealOldest(string? eventId, SfxTier tier, List<long> steal)
    {
        int found = -1;
        for (int i = 0; i < _live.Count; i++)
        {
            Live voice = _live[i];
            if (voice.Tier < tier) continue;
            if (eventId is not null && voice.Event != eventId) continue;
            if (found >= 0 && voice.Tier <= _live[found].Tier) continue;
            found = i;
        }
        if (found < 0) return false;
        steal.Add(_live[found].Id);
        _live.RemoveAt(found);
        Stolen++;
        return true;
    }

    private bool Drop(SfxTier tier)
    {
        _droppedByTier[(int)tier]++;
        return false;
    }

    private readonly record struct Live(long Id, string Event, SfxTier Tier);
}
