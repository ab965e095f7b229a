using System.Text.Json;

using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// A notice board: a fixed building in a zone, the slots, and the requests it offers
public sealed record NoticeBoardDef(
    string Id, string Zone, int X, int Y, int Slots,
    IReadOnlyList<NoticeRequest> Requests,
    // Being at the board for a while earns the rested bonus, the way inns do; 0 turns it off
    int RestedPctPerHour, int RestedMaxPct) : IDef
{
    public const string TypeName = "notice_board";

    public uint Hash { get; } = ContentId.Hash(Id);

    /// <summary>
    /// Field order here is the canonical layout; reordering or adding fields changes the bytes
    /// written.
    /// </summary>
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id); w.WriteString(Zone); w.WriteInt32(X); w.WriteInt32(Y); w.WriteInt32(Slots);
        w.WriteInt32(Requests.Count);
        foreach (var r in Requests) { r.Quest.WriteCanonical(w); w.WriteInt32(r.Minutes); }
        w.WriteInt32(RestedPctPerHour); w.WriteInt32(RestedMaxPct);
    }

    public static NoticeBoardDef Parse(JsonElement e)
    {
        DefJson.Only(e, "id", "zone", "at_mm", "slots", "requests", "rested");
        var id = DefJson.Str(e, "id");
        var reqs = new List<NoticeRequest>();
        foreach (var r in e.GetProperty("requests").EnumerateArray())
            if (r.TryGetProperty("template", out _))
                throw new SimFormatException(id + ": a templated request is expanded by HgContent; parse the loaded packs, not a raw board");
            else
            {
                DefJson.Only(r, "minutes", "quest");
                reqs.Add(new NoticeRequest(QuestJson.Parse(r.GetProperty("quest")), DefJson.Int(r, "minutes")));
            }
        // These apply when "rested" or either of its fields is left out.
        var pct = 2; var max = 20;
        if (e.TryGetProperty("rested", out var rested))
        {
            DefJson.Only(rested, "pct_per_hour", "max_pct");
            pct = DefJson.Int(rested, "pct_per_hour", pct); max = DefJson.Int(rested, "max_pct", max);
        }
        var (x, y) = QuestJson.Point(e.GetProperty("at_mm"));
        var d = new NoticeBoardDef(id, DefJson.Str(e, "zone"), x, y, DefJson.Int(e, "slots"), reqs, pct, max);
        d.Validate();
        return d;
    }

    public void Validate()
    {
        if (!ContentId.IsValid(Id)) throw new SimFormatException("notice board id '" + Id + "' is not <pack>:<name>");
        if (Zone.Length == 0) throw new SimFormatException(Id + ": zone must be set");
        // The uint cast makes negative coordinates fail the same test.
        if ((uint)X >= 2048000u || (uint)Y >= 2048000u)
            throw new SimFormatException(Id + ": the board must lie on the map");
        if (Slots is < 1 or > NoticeBoardRules.MaxSlots) throw new SimFormatException($"{Id}: 1 to {NoticeBoardRules.MaxSlots} slots");
        if (Requests.Count > NoticeBoardRules.MaxRequests) throw new SimFormatException($"{Id}: at most {NoticeBoardRules.MaxRequests} requests");
        // Two per slot also keeps each slot's rotation cycle non-empty.
        if (Requests.Count < 2 * Slots) throw new SimFormatException($"{Id}: {Slots} slots need at least {2 * Slots} requests (two per slot)");
        var mixed = false;
        foreach (var r in Requests)
        {
            if (r.Minutes is < NoticeBoardRules.MinMinutes or > NoticeBoardRules.MaxMinutes)
                throw new SimFormatException($"{Id}: request '{r.Quest.Id}' minutes must be {NoticeBoardRules.MinMinutes} to {NoticeBoardRules.MaxMinutes}");
            if (r.Quest.Requires.Count > 0)
                throw new SimFormatException(Id + ": request '" + r.Quest.Id + "' may not require other quests (anyone can take a board request)");
            // Passes as soon as any one timer differs from the first.
            mixed |= r.Minutes != Requests[0].Minutes;
        }
        if (!mixed) throw new SimFormatException(Id + ": every request has the same timer; G45 wants mixed timers");
        if (RestedPctPerHour is < 0 or > 100 || RestedMaxPct is < 0 or > NoticeBoardRules.MaxRestedPct)
            throw new SimFormatException($"{Id}: rested pct_per_hour 0 to 100 and max_pct 0 to {NoticeBoardRules.MaxRestedPct} (a small bonus, G45)");
    }
}

// The board's clock: one request is posted per slot, and each slot rotates its requests in a
// fixed order, one lasting the whole of its minutes (so the rotation never depends on when you
// look). The slots' phases are spread evenly round one trip of the rotation, so the board does
// not change all at once. From IDs and the tick only, so it is shared and replayable.
public static class NoticeBoardRules
{
    public const int MaxSlots = 6;
    public const int MaxRequests = 32;
    public const int MinMinutes = 15;
    public const int MaxMinutes = 1440;
    public const int DefaultRestedPctPerHour = 2, DefaultRestedMaxPct = 20;
    // The highest rested cap a board file may ask for
    public const int MaxRestedPct = 50;
    // How close to the board a turn-in has to be
    public const int ReachMm = 3000;
    const long TicksPerHour = 180_000;

    // The request posted in slot 'slot' at 'tick', and the tick its turn runs out
    public static int Posted(NoticeBoardDef board, int slot, long tick, out long untilTick)
    {
        // The uint cast rejects negative slots as well.
        if ((uint)slot >= (uint)board.Slots) throw new ArgumentOutOfRangeException(nameof(slot));
        if (tick < 0) throw new ArgumentOutOfRangeException(nameof(tick));
        var requests = board.Requests;
        long cycle = 0;
        // Validate requires two requests per slot, so every slot sums at least two entries here.
        for (var i = slot; i < requests.Count; i += board.Slots) cycle += requests[i].Ticks;
        // Spreads the slots' start points evenly round their own trip. With 3 slots and a 900-tick
        // trip, slot 2 starts 600 ticks in, so the slots do not all change together.
        var phase = cycle * slot / board.Slots;
        // pos is how far the slot is into its current trip, and end becomes the tick that trip
        // began. With a 100-tick cycle and 2 slots, slot 1 has phase 50, so tick 30 gives pos 80
        // and end -50.
        var pos = (tick + phase) % cycle;
        var end = tick - pos;
        // Walks only this slot's requests (slot, slot+Slots, ...); since pos is below cycle, it
        // returns before running past them.
        for (var i = slot; ; i += board.Slots)
        {
            end += requests[i].Ticks;
            if (pos < requests[i].Ticks) { untilTick = end; return i; }
            pos -= requests[i].Ticks;
        }
    }

    // The slot a request lives in (-1 if it is not posted at 'tick'), and the window it is
    // on for at 'tick'
    public static int SlotOf(NoticeBoardDef board, int request, long tick, out long fromTick, out long untilTick)
    {
        fromTick = untilTick = 0;
        if ((uint)request >= (uint)board.Requests.Count) return -1;
        // Posted only ever returns indexes in the slot's own stride, so a request can only sit in
        // request % Slots.
        var slot = request % board.Slots;
        if (Posted(board, slot, tick, out untilTick) != request) return -1;
        // The window starts at the turn's end less that request's own length.
        fromTick = untilTick - board.Requests[request].Ticks;
        return slot;
    }

    // The rested bonus as a percent for time away, counted in whole hours and capped by the board
    public static int RestedPercent(NoticeBoardDef board, long ticksAway)
    {
        if (ticksAway <= 0) return 0;
        // Dividing first counts whole hours only (180 000 ticks each, 50 per second). 450 000
        // ticks at 2% per hour is 2 hours, so 4%.
        var p = ticksAway / TicksPerHour * board.RestedPctPerHour;
        // Capped while still a long, so the cast to int cannot truncate.
        return p >= board.RestedMaxPct ? board.RestedMaxPct : (int)p;
    }

    // The bonus applied to a gold amount, floored
    public static int WithRested(int amount, int pct) => checked(amount + (int)((long)amount * pct / 100));
}

// The loaded quests in a stable order: file declarations and each board's own requests,
// sorted by id
public static class QuestCatalog
{
    public static QuestDef[] InIdOrder(DefDb defs)
    {
        var all = new List<QuestDef>(defs.All<QuestDef>("quests"));
        foreach (var b in Boards(defs))
            foreach (var r in b.Requests) all.Add(r.Quest);
        var a = all.ToArray();
        // Ordinal comparison keeps the order independent of culture.
        Array.Sort(a, (x, y) => string.CompareOrdinal(x.Id, y.Id));
        return a;
    }

    public static NoticeBoardDef[] Boards(DefDb defs)
    {
        var a = new List<NoticeBoardDef>(defs.All<NoticeBoardDef>("quests")).ToArray();
        Array.Sort(a, (x, y) => string.CompareOrdinal(x.Id, y.Id));
        return a;
    }
}

// Take a request from a board; hand in a board request; set the world's wall-clock time
public sealed record BoardAcceptCommand(uint Board, uint Quest) : Command;
public sealed record BoardTurnInCommand(uint Board, uint Quest) : Command;
public sealed record WorldClockCommand(long UnixSeconds) : Command;

// What a dialogue choice needs before it is shown
public readonly record struct DialogueCondition(DialogueConditionKind Kind, int A, int B)
{
    public static readonly DialogueCondition Always = default;
}
