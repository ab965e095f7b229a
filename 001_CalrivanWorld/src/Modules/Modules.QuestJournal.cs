using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

// The quest journal as a kernel module. One row per (character, quest) ever started: an Active run, then
// a terminal Done. CanAccept is the journal's whole answer to "may this character take this quest?" — the
// Requires/Excludes prerequisite graph plus a free slot — and ReadyToTurnIn its answer to "may the
// giver be greeted by name?": on the final step with the target met. A step is met when any one of its
// objective sets is: a Deliver objective watches the bags themselves (BagCount over twenty-four slots),
// not a counter; every other objective watches its own counter, numbered across all of the step's
// alternatives. DoneTick is kept raw on the row; DoneBefore — in world-local time, the same unit the board
// rotates by — is what decides whether a finished posting may be taken again.
// The stored schema carries the quest's content-id hash, not dense indices, so a defs change that orphans
// a row drops it at a slice import.

/// <summary>
/// One journal row: which quest, the definition's version when the character took it, where they stand,
/// and the two watches — a Done row keeps the tick a time-gated retake is measured from, an Active row's
/// Counters are the objectives' progress.
/// </summary>
internal sealed class QuestRow
{
    public int Quest;
    public int Version;
    public QuestStatus Status;
    public int Step;
    public readonly int[] Counters = new int[8];

    // WORLD-LOCAL time of the turn-in for the time-gated board retake; -1 while the row is Active. Kept raw
    // because the gate is measured against the character's CURRENT cadence, which can change after the fact.
    public long DoneTick = -1;
}

/// <summary>
/// The journal table. It serves three views: <see cref="IQuestView"/> to the present (the HUD reads its
/// own mirror of Defs — quest content crosses the ABI once), <see cref="IQuestsSection"/> (its slice is
/// the only writer of a quest row, as the bags are of an item) and <see cref="ICharacterSection"/> (its
/// saved facts — the flag bank, the rested clock and the rows — ride the character's world slice).
/// </summary>
internal sealed class QuestTable : IQuestView, IQuestsSection, ICharacterSection
{
    /// <summary>
    /// QUEST SCHEMA, save v2: the journal's slice VERSION (v2 carries the rested clock) and the WRAPPER
    /// version carry qst_v. The byte layout below is unchanged, so the loader's OldestVersion migration is
    /// empty — the real migrations live in content (<see cref="QuestMigration"/>) and are applied per row
    /// at a slice import, against the DEF's own version (see <see cref="ReadCharacter"/>).
    /// </summary>
    public const int SaveVersion = 2;

    public const ushort SectionVersion = 2;

    /// <summary>
    /// The adapter-owned clock base: <see cref="WorldTime"/> adds it to a kernel tick to give the
    /// world-local time the boards rotate by. Set once, after binding and before the first tick;
    /// <see cref="Write"/> carries it so a restored run reads the same time for the same tick.
    /// </summary>
    public long ClockBase;
    public QuestDef[] DefList = [];
    private readonly Dictionary<uint, int> _index = new();

    /// <summary>
    /// The hold sites the definitions declare, built by <see cref="SetDefs"/>.
    /// </summary>
    public QuestHoldSite[] HoldSites = [];

    // Reused across frames and exposed through HoldPoolsWanted — the shape of the other tables'
    // holdWanted fields, so the buffer (and its capacity) survives time-sync.
    public readonly List<QuestHoldSite> HoldWanted = new();

    public ReadOnlySpan<QuestHoldSite> HoldPoolsWanted => CollectionsMarshal.AsSpan(HoldWanted);

    /// <summary>
    /// The boards, in the catalog's order, rebuilt by <see cref="SetDefs"/>.
    /// </summary>
    public NoticeBoardDef[] BoardList = [];

    /// <summary>
    /// Each board's requests as QUEST indices — <see cref="NoticeRequest.Quest"/> is a content id,
    /// resolved once here rather than per frame.
    /// </summary>
    public int[][] BoardQuest = [];

    /// <summary>
    /// For a quest that is some board's request: its (board index, request slot). <c>(-1, -1)</c> for a
    /// quest no board posts.
    /// </summary>
    public (int Board, int Request)[] RequestOf = [];

    public IReadOnlyList<QuestDef> Defs => DefList;

    public int IndexOf(uint hash) => _index.TryGetValue(hash, out var i) ? i : -1;

    public IReadOnlyList<NoticeBoardDef> Boards => BoardList;

    public int BoardIndexOf(uint hash)
    {
        for (var i = 0; i < BoardList.Length; i++)
            if (BoardList[i].Hash == hash) return i;
        return -1;
    }

    /// <summary>
    /// Replace the definitions and rebuild the index and the board maps from scratch: each separate
    /// load rebinds a fresh table, and a module that appended its (identical) content on every bind would
    /// corrupt the second load. Defs come in content-id order (ordinals never cross the ABI), so every
    /// consumer's iteration order — and the journal written into saves — is deterministic.
    /// Allocates; called once per bind, never per frame.
    /// </summary>
    public void SetDefs(DefDb defs)
    {
        DefList = QuestCatalog.InIdOrder(defs);
        HoldSites = QuestJson.HoldSites(DefList);
        _index.Clear();
        for (var i = 0; i < DefList.Length; i++) _index[DefList[i].Hash] = i;

        // The board index maps denormalise the boards' request groups: each board's
        // requests as QUEST indices, each quest's (board, request) back — resolved here once.
        BoardList = QuestCatalog.Boards(defs);
        BoardQuest = new int[BoardList.Length][];
        RequestOf = new (int, int)[DefList.Length];
        // This fill is needed because the default (0, 0) would read as board 0, slot 0 for every
        // quest no board posts.
        Array.Fill(RequestOf, (-1, -1));
        for (var b = 0; b < BoardList.Length; b++)
        {
            var requests = BoardList[b].Requests;
            BoardQuest[b] = new int[requests.Count];
            for (var k = 0; k < requests.Count; k++)
            {
                var q = IndexOf(requests[k].Quest.Hash);
                BoardQuest[b][k] = q;
                // A quest posted by more than one request keeps the last (board, slot) written
                // here.
                RequestOf[q] = (b, k);
            }
        }
    }

    /// <summary>
    /// Kernel tick → world-local time: the board's clock (<see cref="ClockBase"/> the offset). Signed.
    /// </summary>
    public long WorldTime(long tick) => ClockBase + tick;

    /// <summary>The board that posts <paramref name="quest"/> and its request slot; -1 for both when none does.</summary>
    public int BoardRequestOf(int quest, out int request)
    {
        // The unsigned compare also sends a negative quest to (-1, -1).
        if ((uint)quest >= (uint)RequestOf.Length)
        {
            request = -1;
            return -1;
        }

        var (board, slot) = RequestOf[quest];
        request = slot;
        return board;
    }

    /// <summary>The rested percent for a character on a board at a tick, from the world-local time elapsed
    /// since the character's rested clock began; <see cref="NoticeBoardRules"/> does the arithmetic. No rest
    /// recorded counts as an unbounded wait; an unknown board is 0.</summary>
    public int RestedPercent(EntityId character, int board, long tick)
    {
        if ((uint)board >= (uint)BoardList.Length) return 0;
        var from = Has((int)character.Index, character.Generation) ? RestedFrom[(int)character.Index] : 0;
        var now = WorldTime(tick);
        // A RestedFrom of 0 or less, including a character with no journal, means no rest was
        // recorded. Otherwise elapsed is world time: with ClockBase 1000, tick 500 and RestedFrom
        // 1200, elapsed is 300.
        return NoticeBoardRules.RestedPercent(BoardList[board], from <= 0 ? long.MaxValue : now - from);
    }

    /// <summary>
    /// A request's journal state for one viewer — the ONE truth the slate and the click both read.
    /// <paramref name="bags"/> is the inventory table's read face (Ready asks whether the giver's items are
    /// already in hand); null where nothing in hand can matter. A character with no live journal is the
    /// undetermined viewer: nothing is taken, never saturation.
    /// </summary>
    public BoardRequestState BoardState(EntityId character, int board, int request, long tick, IInventoryView bags)
    {
        // Board and request must be in range; nothing is checked here.
        var quest = BoardQuest[board][request];
        var row = Find(character, quest);
        if (row != null && row.Status == QuestStatus.Active)
            return ReadyToTurnIn(character, quest, bags) ? BoardRequestState.Ready : BoardRequestState.Taken;
        // Done: refused for this posting unless the turn-in predates the posting's release.
        if (row != null && row.Status == QuestStatus.Done && !DoneBefore(row, board, request, tick))
            return BoardRequestState.DoneThisPosting;
        // Full before Open: a live character already running sixteen quests sees the request as full.
        var i = (int)character.Index;
        // A character with no journal never reads Full, matching CanAccept, which lets it through.
        return Has(i, character.Generation) && ActiveCount(i) >= 16
            ? BoardRequestState.Full
            : BoardRequestState.Open;
    }

    /// <summary>The Done refusal's arithmetic — whether the row's turn-in predates THIS posting's release.
    /// When the board has no current slot for <paramref name="request"/> this is false, so the row stays
    /// refused.</summary>
    public bool DoneBefore(QuestRow row, int board, int request, long tick)
    {
        // SlotOf below 0 means no current slot, which keeps the row refused. The comparison is
        // strict, so a turn-in at the release time itself counts as this posting.
        return NoticeBoardRules.SlotOf(BoardList[board], request, WorldTime(tick), out var release, out _) >= 0
            && row.DoneTick < release;
    }

    /// <summary>
    /// Generation 0 is never live, and the unsigned compare rejects a negative index.
    /// </summary>
    public bool Has(int i, uint generation) => generation != 0 && (uint)i < (uint)Slots && Gen[i] == generation;

    public int Ensure(EntityId e)
    {
        var i = (int)e.Index;
        if (Has(i, e.Generation)) return i;
        // All four columns grow together, so one index stays valid across every column.
        if (i >= Gen.Length)
        {
            var capacity = EntityColumns.GrownCapacity(Gen.Length, i);
            EntityColumns.Grow(ref Gen, capacity);
            EntityColumns.Grow(ref FlagCol, capacity);
            EntityColumns.Grow(ref RestedFrom, capacity);
            EntityColumns.Grow(ref Rows, capacity);
        }

        Gen[i] = e.Generation;
        FlagCol[i] = 0;
        RestedFrom[i] = 0;
        Rows[i] = new List<QuestRow>();
        // Slots is the high-water mark of used indices; Remove trims it back past trailing free
        // slots.
        if (i >= Slots) Slots = i + 1;
        return i;
    }

    public QuestRow Find(EntityId e, int quest) => Has((int)e.Index, e.Generation) ? Find((int)e.Index, quest) : null;

    public QuestRow Find(int i, int quest)
    {
        var rows = Rows[i];
        if (rows == null) return null;
        foreach (var row in rows)
            if (row.Quest == quest) return row;
        return null;
    }

    public QuestRow Start(int i, int quest)
    {
        var rows = Rows[i];
        var row = new QuestRow { Quest = quest, Version = DefList[quest].Version, Status = QuestStatus.Active };
        var at = 0;
        while (at < rows.Count && rows[at].Quest < quest) at++;
        rows.Insert(at, row);
        return row;
    }

    public int ActiveCount(int i)
    {
        var count = 0;
        var rows = Rows[i];
        if (rows != null)
            foreach (var row in rows)
                if (row.Status == QuestStatus.Active) count++;
        return count;
    }

    public QuestStatus Status(EntityId character, int quest, out int step)
    {
        var row = Find(character, quest);
        step = row != null ? row.Step : 0;
        return row != null ? row.Status : QuestStatus.None;
    }

    public int Counter(EntityId character, int quest, int objective)
    {
        var row = Find(character, quest);
        // A Done row, or an objective index outside 0 to 7, reads 0.
        return row != null && row.Status == QuestStatus.Active && (uint)objective < 8 ? row.Counters[objective] : 0;
    }

    public ulong Flags(EntityId character) =>
        Has((int)character.Index, character.Generation) ? FlagCol[(int)character.Index] : 0;

    public bool CanAccept(EntityId character, int quest)
    {
        if ((uint)quest >= (uint)DefList.Length) return false;
        var i = (int)character.Index;
        var live = Has(i, character.Generation);
        // Any existing row refuses, a Done one included, so the journal holds at most one row per
        // quest.
        if (live && Find(i, quest) != null) return false;
        foreach (var required in DefList[quest].Requires)
        {
            var q = IndexOf(ContentId.Hash(required));
            // A required quest that is unknown to the defs, or missing from a character with no
            // journal, fails the requirement.
            var row = q >= 0 && live ? Find(i, q) : null;
            if (row == null || row.Status != QuestStatus.Done) return false;
        }

        foreach (var excluded in DefList[quest].Excludes)
        {
            var q = IndexOf(ContentId.Hash(excluded));
            // An excluded quest unknown to the defs is ignored. An Active or a Done row of it
            // refuses.
            if (q >= 0 && live && Find(i, q) != null) return false;
        }

        // No journal counts as zero active quests. Otherwise at most sixteen quests may be Active
        // at once.
        return !live || ActiveCount(i) < 16;
    }

    public bool ReadyToTurnIn(EntityId character, int quest, IInventoryView bags)
    {
        var row = Find(character, quest);
        if (row == null || row.Status != QuestStatus.Active) return false;
        var def = DefList[quest];
        // Only the final step can be turned in. A quest with no steps never is, because Step 0
        // cannot equal -1.
        return row.Step == def.Steps.Count - 1 && StepMet(def.Steps[row.Step], row, character, bags);
    }

    public static bool StepMet(QuestStep step, QuestRow row, EntityId character, IInventoryView bags)
    {
        if (step.Ways.Count == 0) return true;
        var slot = 0;
        foreach (var way in step.Ways)
        {
            var met = true;
            foreach (var objective in way)
            {
                // Objectives are numbered across all ways, Deliver ones included even though they
                // never read a counter. For ways [[A, B], [C]], A reads counter 0, B reads 1 and C
                // reads 2. With null bags a Deliver objective counts 0 and stays unmet unless its
                // Count is 0 or less.
                var have = objective.Kind == QuestObjectiveKind.Deliver
                    ? bags == null ? 0 : BagCount(bags, character, objective.TargetHash)
                    : row.Counters[slot];
                // No early break once an objective fails: slot must still advance past every
                // objective of this way, or the next way's counters would be read from the wrong
                // index.
                if (have < objective.Count) met = false;
                slot++;
            }

            if (met) return true;
        }

        return false;
    }

    public static int BagCount(IInventoryView bags, EntityId e, uint def)
    {
        var count = 0;
        for (var slot = 0; slot < 24; slot++)
        {
            var stack = bags.At(e, slot);
            if (stack.Def == def) count += stack.Count;
        }

        return count;
    }

    public ushort SectionId => 8;

    public ushort Version => 2;

    public ushort OldestVersion => 2;

    // ICharacterSection — one EntityState per live character with any journal fact, ascending entity
    // index. Remove drops the column with the rest: the ids recycle.
    public uint[] Gen = [];
    public ulong[] FlagCol = []; // The flag bank, one column (meta.component_banks_one_block).

    // WORLD-LOCAL clock time at which the current rested clock began (0 = none). A kernel tick only
    // reaches the section through WorldTime(tick) = ClockBase + tick.
    public long[] RestedFrom = [];
    public List<QuestRow>[] Rows = [];

    /// <summary>This tick's journal event feed; <see cref="Read"/> empties it.</summary>
    public readonly List<SimEvent> Journal = [];

    public int Slots;

    public bool Export(EntityId e, SimWriter w)
    {
        var i = (int)e.Index;
        // Because && binds tighter than ||, a live character with no flags, no rested clock and no
        // rows exports nothing.
        if (!Has(i, e.Generation) || FlagCol[i] == 0 && RestedFrom[i] == 0 && Rows[i].Count == 0) return false;
        WriteCharacter(w, i);
        return true;
    }

    public void Import(int i, ushort version, ReadOnlySpan<byte> bytes)
    {
        // The slot is cleared first, so an unreadable version leaves an empty journal rather than
        // stale facts. Rows[i] must already exist, as Ensure makes it.
        FlagCol[i] = 0;
        RestedFrom[i] = 0;
        Rows[i].Clear();
        if (version != SaveVersion) return;
        try
        {
            var r = new SimReader(bytes);
            ReadCharacter(ref r, i, migrate: true);
            // Trailing bytes fail the slice like any malformed read.
            if (!r.End) throw new SimFormatException("quests slice: trailing bytes");
        }
        catch (SimFormatException)
        {
            // A later row being wrong corrupts nothing already written: drop the whole set.
            FlagCol[i] = 0;
            RestedFrom[i] = 0;
            Rows[i].Clear();
        }
    }

    /// <summary>One character's record, shared by the slice (<see cref="Export"/>/<see cref="Import"/>) and
    /// the whole-table <see cref="Write"/>/<see cref="Read"/>: the flag bank first, then the rested clock,
    /// then the journal rows in quest order, each with its eight counters.</summary>
    private void WriteCharacter(SimWriter w, int i)
    {
        var rows = Rows[i];
        w.WriteUInt64(FlagCol[i]);
        w.WriteInt64(RestedFrom[i]);
        w.WriteByte((byte)rows.Count);
        foreach (var row in rows)
        {
            // Writing the content hash rather than the index lets rows survive defs being
            // reordered or extended.
            w.WriteUInt32(DefList[row.Quest].Hash);
            w.WriteUInt16((ushort)row.Version);
            w.WriteByte((byte)row.Status);
            w.WriteByte((byte)row.Step);
            w.WriteInt64(row.DoneTick);
            // The counter count is written so the reader can accept a different length.
            w.WriteByte((byte)8);
            foreach (var counter in row.Counters) w.WriteInt32(counter);
        }
    }

    private void ReadCharacter(ref SimReader r, int i, bool migrate)
    {
        FlagCol[i] = r.ReadUInt64();
        RestedFrom[i] = r.ReadInt64();
        var count = r.ReadByte();
        var list = Rows[i];
        for (var n = 0; n < count; n++)
        {
            var hash = r.ReadUInt32();
            var row = new QuestRow
            {
                Version = r.ReadUInt16(),
                Status = (QuestStatus)r.ReadByte(),
                Step = r.ReadByte(),
                DoneTick = r.ReadInt64(),
            };
            var saved = r.ReadByte();
            // The saved counter count is honoured in both directions. Extras beyond eight are read
            // and discarded, and missing ones stay 0.
            for (var c = 0; c < saved; c++)
            {
                var count_ = r.ReadInt32();
                if (c < 8) row.Counters[c] = count_ < 0 ? 0 : count_; // Negative clamps to 0
            }

            var found = IndexOf(hash);
            // A slice import skips an unknown quest, a status other than Active or Done, or a
            // second row for the same quest. The whole-table read refuses the entire save for any
            // of these.
            if (found < 0 || row.Status is not (QuestStatus.Active or QuestStatus.Done) || Find(i, found) != null)
            {
                if (!migrate)
                    throw new SimFormatException("quests save: a row of an unknown quest, a bad status or a second row");
                continue;
            }

            row.Quest = found;
            // A slice import maps the row onto the def's current version; the whole-table read takes rows
            // as they were written.
            if (migrate) Migrate(row, DefList[found]);
            // This runs after migration, so a migration entry that maps past the last step also
            // lands here. At a slice import the throw drops the character's whole journal.
            if (row.Step >= DefList[found].Steps.Count)
                throw new SimFormatException("quests save: a step past the quest's last");

            // Rows stay in quest order.
            var at = 0;
            while (at < list.Count && list[at].Quest < found) at++;
            list.Insert(at, row);
        }
    }

    /// <summary>
    /// SAVE-FORWARD: map one row to the current definition version at a slice import —
    /// step clamped to the new length for an unchanged row; a matching qst_migrate entry remaps its saved step
    /// through <see cref="QuestMigration.Steps"/> and RESETS the counters (counters are defined against the new
    /// version's objectives). Without a matching entry the step is only clamped.
    /// </summary>
    private static void Migrate(QuestRow row, QuestDef def)
    {
        if (row.Version == def.Version)
        {
            // An unchanged version keeps its counters; only the step is pulled back inside the
            // current step list.
            row.Step = IntMath.Min(row.Step, def.Steps.Count - 1);
            return;
        }

        // The saved step is clamped first so that a version change with no matching entry still
        // lands on a real step. The lookup below indexes by the unclamped saved step, and because
        // the loop does not break, the last matching entry wins.
        var step = IntMath.Min(row.Step, def.Steps.Count - 1);
        foreach (var m in def.Migrations)
            if (m.From == row.Version && row.Step < m.Steps.Count)
                step = m.Steps[row.Step];
        row.Step = step;
        row.Version = def.Version;
        // Any version change clears the counters, whether or not an entry matched.
        Array.Clear(row.Counters);
    }

    public void Remove(int i)
    {
        Gen[i] = 0;
        FlagCol[i] = 0;
        RestedFrom[i] = 0;
        // A null row list together with Gen 0 marks the slot free.
        Rows[i] = null!;
        while (Slots > 0 && Gen[Slots - 1] == 0) Slots--;
    }

    public void Write(SimWriter w)
    {
        w.WriteInt64(ClockBase);
        var rows = 0;
        // Live characters are counted first because the count precedes their records.
        for (var i = 0; i < Slots; i++)
            if (Gen[i] != 0) rows++;
        w.WriteInt32(rows);
        for (var i = 0; i < Slots; i++)
        {
            if (Gen[i] == 0) continue;
            w.WriteInt32(i);
            w.WriteUInt32(Gen[i]);
            WriteCharacter(w, i);
        }
    }

    public void Read(ref SimReader r, int version)
    {
        SaveVersions.Check("quests", version, OldestVersion, Version);
        // Only Gen and Rows need clearing here. Ensure resets the flags, the clock and the rows of
        // each character it reads back.
        for (var i = 0; i < Slots; i++) Rows[i] = null!;
        Array.Clear(Gen);
        Slots = 0;
        Journal.Clear();
        ClockBase = r.ReadInt64();
        var rows = r.ReadInt32();
        if (rows < 0) throw new SimFormatException("quests save: negative row count");
        var last = -1;
        for (var n = 0; n < rows; n++)
        {
            var index = r.ReadInt32();
            var generation = r.ReadUInt32();
            // Indices must strictly ascend, which also refuses a character written twice.
            if (index <= last || generation == 0) throw new SimFormatException("quests save: rows out of order or without a generation");
            last = index;
            // With migrate false, rows come back exactly as written, and any bad row fails the
            // whole read.
            ReadCharacter(ref r, Ensure(new EntityId((uint)index, generation)), migrate: false);
        }
    }
}
