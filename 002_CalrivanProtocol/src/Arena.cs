using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// One named spawn: where it stands inside the room (centre-relative mm, doc 018) and what
/// it holds for the run to seat there. A save stores `Id`; the encounter files key to it.
public readonly record struct ArenaSlot(string Id, string Kind, int X, int Z, int RadiusMm);

/// A floor mark kept to the room (doc 018): `hold` is the landing a traveller arrives on; `light`
/// a fixed torch, which the emitter burns and which ignites the player's (doc 031). Centre-relative
/// millimetres, like every slot.
public readonly record struct ArenaMark(LevelMarkKind Kind, int X, int Z);

/// A run arena (doc 022): one of the `server/dungeons.md` catalogue rooms, kept in the descent
/// run's own pool so a run can reach the catalogue names its acceptance list
/// does not. The `Room` is the ordinary local playfield; `Slots` are its named encounter spawns.
/// The `From` art every arena is painted against.
public sealed class DescentArena
{
    public required string Id { get; init; }
    /// What the run places it as (doc 022): an entry (the run's landing), a descent, a
    /// normal encounter arena, or the boss room.
    public required ArenaRole Role { get; init; }
    public required string Template { get; init; }
    public required string Art { get; init; }
    public required string From { get; init; }
    public required IReadOnlyList<ArenaSlot> Slots { get; init; }
    /// The floor marks the room keeps (doc 018): `hold` for the landing a traveller arrives
    /// on, `light` for a fixed torch. Centre-relative millimetres, like every slot.
    public required IReadOnlyList<ArenaMark> Marks { get; init; }
    /// A descent arena's link shaft, north of its doors with the room's clearance (doc 022): the
    /// shaft the renderer paints the tower sides on. Null on every other arena.
    public GenRect? Reach { get; init; }
    /// Cover shapes (doc 022, doc 032), or none.
    public IReadOnlyList<ArenaCover> Cover { get; init; } = Array.Empty<ArenaCover>();

    /// <summary>
    /// The reader sets this. Shape, SlotIds and SlotKinds fail on an arena built without it.
    /// </summary>
    internal RoomTemplate Room { get; init; } = null!;

    /// The arena as a placeable shape, doors by their sides. The sockets are sorted by name: a
    /// freshly parsed set is a dictionary whose order is hash iteration, and downstream draws
    /// (camps, the run's shape pick) walk that order.
    public ArenaShape Shape()
    {
        var names = new List<string>(Room.Sockets.Keys);
        names.Sort(StringComparer.Ordinal);
        var socks = new GenSocket[names.Count];
        for (var k = 0; k < names.Count; k++)
        {
            var (x, z) = Room.Sockets[names[k]];
            socks[k] = new GenSocket(names[k], x, z, GenSides.Of(x, z, Room.SizeX, Room.SizeZ));
        }
        return new ArenaShape(Id, Role, Room.SizeX, Room.SizeZ, socks, Reach);
    }

    /// The locally generated floor's slot names, then the arena's own: every name a level
    /// resolves, for the save's `Stood` check.
    public IEnumerable<string> SlotIds()
    {
        // Generated floor slots come before the arena's named slots. SlotKinds walks the same
        // order.
        foreach (var s in Room.Slots) yield return s.Id;
        foreach (var s in Slots) yield return s.Id;
    }

    /// The generated floor's slots then the named ones, kind and optional flag: what the level
    /// file assembles a dungeon from.
    public IEnumerable<(string Kind, bool Optional)> SlotKinds()
    {
        foreach (var s in Room.Slots) yield return (s.Kind, s.Optional);
        // Named slots are never optional.
        foreach (var s in Slots) yield return (s.Kind, false);
    }
}

/// A biome's arena file: the arenas by id, each checked once for the slots and marks its role
/// needs. An id seen twice would seat two arenas under one name, neither reachable.
public sealed class DescentArenas
{
    /// The catalogue's rootcellar authoring file, relative to the repo root (doc 022,
    /// Descent-run contract). The only backcatalog file the descent run reads.
    public const string RootcellarPath = "data/descent/arenas/rootcellar.json";

    public required string Biome { get; init; }
    /// The run-wide door width in millimetres (doc 022).
    public required int DoorWidthMm { get; init; }
    public required IReadOnlyList<DescentArena> All { get; init; }
    /// This file's own room templates, for the descent run's entry (doc 022): the run walks
    /// the entry template's door graph to cross an entry arena.
    internal DungeonTemplates Templates { get; init; } = null!;

    /// One arena by id; an unknown one is a data fault.
    public DescentArena this[string id]
    {
        get
        {
            // Ids are unique after Parse, so the first match is the only match. Lookup is linear
            // in the arena count.
            foreach (var b in All) if (b.Id == id) return b;
            throw new FormatException("descent arenas: no arena '" + id + "'");
        }
    }

    /// The arena a run names by `Id.Hash`, or null.
    public DescentArena? ByHash(uint hash)
    {
        // Two ids that hash alike resolve to the earlier arena in file order.
        foreach (var b in All) if (ContentId.Hash(b.Id) == hash) return b;
        return null;
    }

    /// Reads an arena file with the room templates of the nearest
    /// data/dungeons/templates.json above it.
    public static DescentArenas Load(string path) =>
        Parse(File.ReadAllBytes(path), DungeonTemplates.Load(DungeonTemplates.Find(path)
            ?? throw new FormatException(path + ": no data/dungeons/templates.json lies above it")));

    // Assembles one level's recipe (doc 022): the run pool's encounter arenas, then the landing,
    // descent and optional boss arena, each checked against the role the run places it as.
    internal LevelRecipe Recipe(DescentRunRecipe run, int levels)
    {
        var pool = new List<ArenaShape>(run.Pool.Count);
        // Each pool id must name an Encounter arena, or Role throws.
        foreach (var id in run.Pool) pool.Add(Role(id, ArenaRole.Arena).Shape());

        // A level takes at least one arena and no more than the pool holds.
        if (run.ArenasPerLevel < 1 || run.ArenasPerLevel > pool.Count)
            throw new FormatException($"descent run: {run.ArenasPerLevel} arenas per level from a pool of {pool.Count}");

        return new LevelRecipe(levels, run.ArenasPerLevel, pool,
            Role(run.Landing, ArenaRole.Landing).Shape(),
            Role(run.Stair, ArenaRole.Stair).Shape(),
            run.Boss is not null ? Role(run.Boss, ArenaRole.Boss).Shape() : null);
    }

    private DescentArena Role(string id, ArenaRole role)
    {
        var arena = this[id];
        if (arena.Role != role)
            throw new FormatException($"descent run: arena '{id}' is a {arena.Role}, not a {role}");
        return arena;
    }

    internal static DescentArenas Parse(ReadOnlySpan<byte> utf8, DungeonTemplates templates)
    {
        var reader = new Utf8JsonReader(utf8);
        using var doc = JsonDocument.ParseValue(ref reader);
        var root = doc.RootElement;

        // A missing property throws KeyNotFoundException from GetProperty, not FormatException.
        if (root.GetProperty("version").GetInt32() != 1)
            throw new FormatException("descent arenas: version must be 1");

        var all = new List<DescentArena>();
        foreach (var element in root.GetProperty("arenas").EnumerateArray())
        {
            var arena = ArenaReader.Read(element, templates);
            // Duplicates are refused before the role check, so a repeated id reports as a
            // duplicate even when it is also incomplete.
            if (all.Exists(o => o.Id == arena.Id))
                throw new FormatException("descent arenas: '" + arena.Id + "' is listed twice");
            Check(arena);
            all.Add(arena);
        }

        // The door width is checked only after every arena has parsed and passed Check. Anything
        // under 1000 mm is refused.
        var door = ZoneFile.Mm(root.GetProperty("door_width_m"));
        if (door < 1000)
            throw new FormatException("descent arenas: door_width_m under a metre");

        return new DescentArenas
        {
            Biome = root.GetProperty("biome").GetString() ?? "",
            DoorWidthMm = door,
            All = all,
            Templates = templates,
        };
    }

    // What each role needs: an encounter arena a slot, one hold mark and three lights (doc 018);
    // a boss room a boss slot; a descent its two stair marks; an entry an entry template.
    private static void Check(DescentArena a)
    {
        var kinds = false;
        var bossable = false;
        foreach (var (kind, optional) in a.SlotKinds())
        {
            // Optional slots still satisfy the encounter and boss checks.
            _ = optional;
            kinds = true;
            bossable |= kind == "boss";
        }

        // Arms are tried in order and the first failure is the one reported. An encounter arena is
        // checked for a slot, then one hold mark, then exactly three lights.
        var bad = a.Role switch
        {
            ArenaRole.Arena when !kinds => "an encounter slot",
            ArenaRole.Arena when Count(LevelMarkKind.Hold, a) != 1 => "one hold mark",
            ArenaRole.Arena when Count(LevelMarkKind.Light, a) != DescentArenas.LightsPerArena
                => $"{DescentArenas.LightsPerArena} light marks",
            ArenaRole.Boss when !bossable => "a boss slot",
            ArenaRole.Stair when Count(LevelMarkKind.Stair, a) != 2 => "2 stair marks (stair, stair_b)",
            ArenaRole.Landing when a.Room.Kind != "entry" => "an entry template",
            _ => null,
        };

        if (bad is not null)
            throw new FormatException($"descent arena '{a.Id}' ({a.Role}) needs {bad}");
    }

    /// <summary>
    /// Exactly three lights: two or four are refused alike.
    /// </summary>
    private const int LightsPerArena = 3;

    private static int Count(LevelMarkKind k, DescentArena a)
    {
        var n = 0;
        foreach (var m in a.Marks) if (m.Kind == k) n++;
        return n;
    }
}

/// What the card draw places into one level (follow-up): a piece and its card,
/// and the slots its packs were dealt — written at generation beside the arena and card ids so a
/// loaded level files every encounter group against its slot (doc 022, Encounters).
internal sealed record PlacedCard(int Piece, string Card, IReadOnlyList<string> Slots);

/// The cards a level draws with, in order (doc 022). Arenas differ in slot kinds and card
/// score ranges, so a piece is filled by walking the cards: a pick fits an arena only if
/// its score range covers every pack's slot, and no level repeats a card. No card fits is a
/// data fault, raised here rather than dealt as a monster or chest the pieces cannot hold.
internal sealed class CardDraw
{
    // Feeds the card stream (below) only — a draw added to cards must not move a seed's
    // primary stream.
    private const ulong Salt = 4846245127184859479UL;

    public CardDraw(IReadOnlyList<PlacedCard> placed, IReadOnlyList<EncounterFile.Group> groups)
    {
        Placed = placed;
        Groups = groups;
    }

    /// Placements, one per arena piece with a card, in piece order.
    public IReadOnlyList<PlacedCard> Placed { get; }

    /// Attachments keyed to real arena slots (follow-up), in placement order.
    public IReadOnlyList<EncounterFile.Group> Groups { get; }

    /// The cards this level drew, piece order; written beside the generation config and read back
    /// verbatim, so the drawn set is the file's rather than a replay of the salt.
    public IReadOnlyList<string> Used
    {
        get
        {
            // A new list is built on every read.
            var ids = new List<string>(Placed.Count);
            foreach (var p in Placed) ids.Add(p.Card);
            return ids;
        }
    }

    /// The slots an encounter arena drew cards for, its own pool's deck (follow-up): other
    /// pieces draw against other slots, so the refusal that counts "drew no card for the category"
    /// walks these rather than the whole level's deck.
    public IReadOnlyList<string> PoolSlots(DescentLevel level)
    {
        var slots = new List<string>();
        foreach (var p in Placed)
            if (level.Pieces[p.Piece].Role == ArenaRole.Arena) slots.AddRange(p.Slots);
        return slots;
    }

    public static CardDraw For(
        DescentCards cards,
        DescentLevel level,
        ObjectiveKind kind,
        ulong seed,
        int depth,
        IReadOnlyList<string> used,
        IReadOnlyList<EncounterFile.Group> encounters,
        DescentArenas arenas)
    {
        // XOR with Salt gives the card draw its own stream, so adding draws here leaves the seed's
        // primary stream unmoved.
        var rng = new GenRng(seed ^ Salt, depth);

        // Boss pieces first, then the encounter arenas, each in piece order.
        var pool = new List<int>();
        var spots = new List<int>();
        for (var k = 0; k < level.Pieces.Count; k++)
        {
            // Entry and descent pieces are in neither list and receive no card.
            if (level.Pieces[k].Role == ArenaRole.Boss) spots.Add(k);
            else if (level.Pieces[k].Role == ArenaRole.Arena) pool.Add(k);
        }

        // The run's peak pool in miniature, doc 022: one encounter arena, drawn at random, takes a
        // miniboss when one fits it; otherwise the first encounter arena a miniboss fits does.
        // A level with a single encounter arena, or a cap below the peak, has no peak.
        var max = cards.PeakCap(kind);
        // The random pick consumes one rng draw only when a peak is possible. Changing this
        // condition shifts every later card draw for the seed.
        var peak = pool.Count > 1 && max >= cards.PeakFrom ? pool[rng.Below(pool.Count)] : -1;
        // If no miniboss fits any pool arena, the random pick stays the peak. Its draw then falls
        // back to the non-miniboss cards of the peak range.
        if (peak >= 0 && !MiniBossFits(cards, arenas[level.Pieces[peak].Arena], max))
            foreach (var k in pool)
                if (MiniBossFits(cards, arenas[level.Pieces[k].Arena], max)) { peak = k; break; }

        // The peak's piece before the other encounter arenas: its miniboss pack is scarcer than
        // the rows the other packs fit, so a shuffled order can leave it a room with none free.
        if (peak >= 0) spots.Add(peak);
        // The peak is skipped here so it is not dealt twice.
        foreach (var k in pool) if (k != peak) spots.Add(k);

        // The array is indexed by piece. Entry and descent pieces never get a card and stay null,
        // so placements come out in piece order even though drawing followed boss-then-peak order.
        var placed = new (string Card, List<string> Slots)?[level.Pieces.Count];
        var taken = new List<string>();
        var reserved = new List<(int Piece, int X, int Y)>();
        var groupSlots = new List<(string Slot, string Pack, string Card)>();
        foreach (var k in spots)
        {
            var arena = arenas[level.Pieces[k].Arena];
            int lo, hi;
            // Boss rooms draw from a fixed intensity range of 1 to 3. Ordinary encounter arenas
            // stay below PeakFrom, and only the peak reaches PeakFrom up to the cap.
            if (arena.Role == ArenaRole.Boss) (lo, hi) = (1, 3);
            else if (k != peak) (lo, hi) = (1, cards.PeakFrom - 1);
            else (lo, hi) = (cards.PeakFrom, max);

            // A card re-deals only once the catalogue has nothing new that fits, so a level is
            // never built with one card twice.
            var card = Draw(cards, arena, lo, hi, used, taken, rng, k == peak);
            // The card is recorded before the next piece draws, so later pieces in this level
            // exclude it.
            taken.Add(card.Id);
            var slots = Place(level, k, card, reserved);
            placed[k] = (card.Id, slots);

            // Place returns one slot per pack in pack order, or throws, so slots[m] pairs with
            // card.Packs[m].
            for (var m = 0; m < slots.Count; m++)
                groupSlots.Add((slots[m], card.Packs[m].From, card.Id));
        }

        // Their groups, attached to the named slots the encounter files key to (follow-up).
        var placements = new List<PlacedCard>();
        for (var k = 0; k < placed.Length; k++)
            if (placed[k] is { } p)
                placements.Add(new PlacedCard(k, p.Card, p.Slots));

        var groups = new List<EncounterFile.Group>();
        // Groups come out in the level's slot order, and within a slot in the encounter file's
        // order.
        foreach (var a in level.ArenaSlots)
            foreach (var (name, pack, card) in groupSlots)
            {
                if (name != a.Name) continue;
                var before = groups.Count;
                foreach (var group in encounters)
                    if (group.Slot == pack)
                    {
                        // The copy renames the group's slot from the card's pack name to the level
                        // slot it was dealt.
                        groups.Add(group with { Slot = name });
                    }
                // A card's pack with no groups would leave its slot empty; a pack the card is
                // missing is the refusal's to name, not a silent emptier room.
                if (groups.Count == before) throw new FormatException(
                    $"descent card '{card}': '{pack}' has no encounter groups");
            }

        return new CardDraw(placements, groups);
    }

    private static bool MiniBossFits(DescentCards cards, DescentArena arena, int cap)
    {
        foreach (var card in cards.All)
            if (card.MiniBoss && card.Intensity <= cap && card.Fits(arena)) return true;
        return false;
    }

    private static DescentCard Draw(DescentCards cards, DescentArena arena, int lo, int hi,
        IReadOnlyList<string> used, List<string> mine, GenRng rng, bool miniBoss)
    {
        var pool = new List<DescentCard>();
        var spent = new List<DescentCard>();
        var peaks = new List<DescentCard>();

        // Cards of the intensity range that fit the arena and this level has not drawn yet, split
        // into fresh ones and ones the save has already used; a peak draw also gathers the fresh
        // minibosses.
        foreach (var card in cards.All)
        {
            if (card.Intensity < lo || card.Intensity > hi || !card.Fits(arena)) continue;
            // Cards already drawn for this level are excluded outright. Cards spent by the save
            // (used) are only demoted.
            if (mine.Contains(card.Id)) continue;

            var spentAlready = Contains(used, card.Id);
            (spentAlready ? spent : pool).Add(card);
            if (miniBoss && card.MiniBoss && !spentAlready) peaks.Add(card);
        }

        // No draw has two answers (doc 022, NFS-13): a fresh miniboss, then a fresh card, then a
        // spent one. Data with no card of the intensity at all is a refusal.
        var candidates = peaks.Count > 0 ? peaks : pool.Count > 0 ? pool : spent;
        if (candidates.Count <= 0)
            throw new FormatException($"descent cards: no card of intensity {lo} to {hi} fits arena '{arena.Id}'");
        return candidates[rng.Below(candidates.Count)];
    }

    private static bool Contains(IReadOnlyList<string> list, string id)
    {
        foreach (var s in list) if (s == id) return true;
        return false;
    }

    /// The card's packs, placed each on the free slot of the right kind farthest from every door
    /// plane of the room and from the slots other pieces already reserved.
    private static List<string> Place(DescentLevel level, int k, DescentCard card,
        List<(int Piece, int X, int Y)> placed)
    {
        // Every door of the room counts by its plane: the x of a vertical door, the y of any other.
        var doors = new List<(bool Vertical, int Plane)>();
        foreach (var d in level.File.Dungeon.Doors)
        {
            // A door is counted when this piece is on either side of it.
            if (d.A == k || d.B == k) doors.Add((d.Vertical, d.Vertical ? d.X : d.Y));
        }

        var slots = new List<string>();
        foreach (var pack in card.Packs)
        {
            var kind = DungeonFile.SlotKind(pack.Slot);

            var best = -1;
            var bestGap = -1L;
            for (var n = 0; n < level.ArenaSlots.Count; n++)
            {
                var slot = level.ArenaSlots[n];
                // Only this piece's slots of the pack's kind are considered, and a slot this card
                // already took is skipped. Slots reserved by other pieces are never in this piece,
                // so they only count as distances.
                if (slot.Piece != k || slot.Kind != kind || slots.Contains(slot.Name)) continue;

                // The squared gap to the nearest door plane, doubled, or to the nearest slot
                // another piece reserved, whichever is smaller.
                var gap = long.MaxValue;
                foreach (var d in doors)
                {
                    var d16 = d.Vertical ? slot.X - d.Plane : slot.Y - d.Plane;
                    // The factor 4 is the doubled distance squared: a slot 1000 mm from a door
                    // plane scores 4,000,000, the same as a slot 2000 mm from another piece's
                    // reserved slot. Doors therefore push packs away twice as hard as reserved
                    // slots do. The 4L promotes the product to long before the int difference is
                    // squared.
                    gap = Math.Min(gap, 4L * d16 * d16);
                }

                foreach (var r in placed)
                    if (r.Piece != k)
                        gap = Math.Min(gap, IntGeometry.DistSq(slot.X, slot.Y, r.X, r.Y));

                // Strict comparison means a tie keeps the earlier slot in ArenaSlots order. A room
                // with no doors and nothing reserved leaves every gap at long.MaxValue, so the
                // first eligible slot wins. Starting bestGap at -1 lets any eligible slot beat it.
                if (gap > bestGap) { best = n; bestGap = gap; }
            }

            if (best < 0) throw new FormatException(
                $"descent card '{card.Id}': no free {pack.Slot} slot in {level.Rooms[k]}");

            // Reserved by name, the file's own identity law (doc 022).
            var chosen = level.ArenaSlots[best];
            slots.Add(chosen.Name);
            // The coordinates are kept so later pieces keep their packs away from this one. The
            // same piece skips its own entries when scoring.
            placed.Add((k, chosen.X, chosen.Y));
        }
        return slots;
    }

    /// <summary>
    /// One shared empty draw with no placements and no groups.
    /// </summary>
    public static readonly CardDraw None = new(Array.Empty<PlacedCard>(),
        Array.Empty<EncounterFile.Group>());
}
