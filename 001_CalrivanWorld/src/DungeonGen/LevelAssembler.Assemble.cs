using System;
using System.Collections.Generic;

namespace Calrivan.World.DungeonGen;

/// <summary>
/// Lays one descent level's chain of pieces, retrying the lay when no socket pair has room for the next piece.
/// </summary>
public static class LevelAssembler
{
    /// <summary>The most lays tried before giving up on the level.</summary>
    public const int MaxLays = 64;

    /// <summary>Lays and assembles a descent level. Throws when no lay of it fits in <see cref="MaxLays"/>.</summary>
    public static AssembledLevel Assemble(LevelRecipe recipe, ulong seed, int depth, IReadOnlyList<string> used)
    {
        // Depth counts from 1, and only the last depth, Recipe.Levels, can hold the boss.
        if (depth < 1 || depth > recipe.Levels) throw new ArgumentOutOfRangeException(nameof(depth), $"depth {depth} is outside 1 to {recipe.Levels}");

        var rng = new GenRng(seed, depth);
        // The boss takes one of the level's arena slots, so a boss level picks one arena fewer
        // from the pool.
        var boss = depth == recipe.Levels && recipe.Boss is not null;
        var pick = Pick(recipe.Pool, used, boss ? recipe.ArenasPerLevel - 1 : recipe.ArenasPerLevel, rng);
        // The capacity covers the picks plus the landing, boss and stair. The chain always starts
        // at the landing and ends at the stair, with the boss just before it.
        var chain = new List<ArenaShape>(pick.Count + 3) { recipe.Landing };
        chain.AddRange(pick);
        if (boss) chain.Add(recipe.Boss!);
        chain.Add(recipe.Stair);
        // A failed lay starts over from the landing with the same picks; nothing is re-picked
        // between tries.
        for (var attempt = 0; attempt < MaxLays; attempt++)
        {
            var laid = Lay(chain, rng);
            if (laid is null) continue;
            // Only the pool picks are reported; the landing, boss and stair ids are left out.
            var ids = new List<string>(pick.Count);
            foreach (var shape in pick) ids.Add(shape.Id);
            return new(depth, laid.Value.Placements, laid.Value.Joins, ids);
        }
        throw new InvalidOperationException($"descent level {depth}: no lay of {chain.Count} pieces fits in {MaxLays} tries");
    }

    /// <summary>
    /// Arenas not in used come first, in random order, and used ones only once those run out.
    /// Example: a pool of 5 with 3 in used and a count of 4 gives both fresh arenas, then 2 of the
    /// 3 used ones.
    /// </summary>
    private static List<ArenaShape> Pick(IReadOnlyList<ArenaShape> pool, IReadOnlyList<string> used, int count, GenRng rng)
    {
        var fresh = new List<ArenaShape>();
        var seen = new List<ArenaShape>();
        foreach (var shape in pool) (Contains(used, shape.Id) ? seen : fresh).Add(shape);
        // This check means the loop never draws from two empty lists.
        if (count > pool.Count) throw new ArgumentException($"a level takes {count} arenas and the pool holds {pool.Count}");

        var picked = new List<ArenaShape>(count);
        while (picked.Count < count)
        {
            var from = fresh.Count > 0 ? fresh : seen;
            var index = rng.Below(from.Count);
            picked.Add(from[index]);
            // Removing the drawn shape keeps any shape from being picked twice.
            from.RemoveAt(index);
        }
        return picked;
    }

    private static bool Contains(IReadOnlyList<string> ids, string id)
    {
        foreach (var used in ids) if (used == id) return true;
        return false;
    }

    // One pass down the chain, positioning each arena against the one before it. Null when no socket pair has room.
    private static (List<LevelPiece> Placements, List<LevelJoin> Joins)? Lay(List<ArenaShape> chain, GenRng rng)
    {
        var placements = new List<LevelPiece>(chain.Count) { new(chain[0].Id, chain[0].Role, 0, 0) };
        var boxes = new List<GenRect>(chain.Count) { new(0, 0, chain[0].SizeXMm, chain[0].SizeZMm) };
        var reaches = new List<GenRect?>(chain.Count) { chain[0].ReachAt(0, 0) };
        var joins = new List<LevelJoin>(chain.Count - 1);
        var entered = "";
        var options = new List<(int Out, int Arrive, GenRect Box)>();
        for (var i = 1; i < chain.Count; i++)
        {
            var after = chain[i - 1];
            var shape = chain[i];
            var at = placements[i - 1];
            Options(after, at, entered, shape, boxes, reaches, options);
            // There is no backtracking, so one dead end discards the whole lay.
            if (options.Count == 0) return null;

            // Every fitting socket pair is equally likely, so an exit with more matching arrivals
            // is chosen more often.
            var pick = options[rng.Below(options.Count)];
            var out_ = pick.Out;
            var arrive = pick.Arrive;
            var box = pick.Box;
            placements.Add(new(shape.Id, shape.Role, box.MinX, box.MinZ));
            boxes.Add(box);
            reaches.Add(shape.ReachAt(box.MinX, box.MinZ));
            joins.Add(new(i - 1, after.Sockets[out_].Name, i, shape.Sockets[arrive].Name));
            // The next step skips this socket name as an exit, and so skips any socket that shares
            // the name.
            entered = shape.Sockets[arrive].Name;
        }
        return (placements, joins);
    }

    // Every socket on the arena standing other than the one it was entered by, paired with every opposite-facing socket on the one being placed, in pick order.
    private static void Options(ArenaShape a, LevelPiece at, string entered, ArenaShape b, List<GenRect> boxes, List<GenRect?> reaches, List<(int Out, int Arrive, GenRect Box)> into)
    {
        into.Clear();
        for (var out_ = 0; out_ < a.Sockets.Length; out_++)
        {
            var outs = a.Sockets[out_];
            if (outs.Name == entered) continue;
            var mouthX = at.XMm + outs.X;
            var mouthZ = at.ZMm + outs.Z;
            for (var arrive = 0; arrive < b.Sockets.Length; arrive++)
            {
                var arrives = b.Sockets[arrive];
                if (arrives.Side != GenSides.Opposite(outs.Side)) continue;
                // These coordinates put the arriving socket exactly on the mouth. Example: a piece
                // at (0, 0) with an exit at (10000, 4000) and an arrival socket at (0, 3000) puts
                // the new origin at (10000, 1000).
                var originX = mouthX - arrives.X;
                var originZ = mouthZ - arrives.Z;
                var box = new GenRect(originX, originZ, originX + b.SizeXMm, originZ + b.SizeZMm);
                if (Clear(box, b.ReachAt(box.MinX, box.MinZ), boxes, reaches)) into.Add((out_, arrive, box));
            }
        }
    }

    // Box to box, 2 m of air against every arena but the one being joined to, which may touch. Reach to box and box to reach, none at all.
    private static bool Clear(in GenRect box, GenRect? reach, List<GenRect> boxes, List<GenRect?> reaches)
    {
        for (var placed = 0; placed < boxes.Count; placed++)
        {
            // The last placed arena is the one being joined to.
            var gap = placed >= boxes.Count - 1 ? 0 : 2000;
            if (box.Near(boxes[placed], gap)) return false;
            if (reach is not null && reach.Value.Near(boxes[placed], 0)) return false;
            // Reaches are never tested against each other, so two reaches may overlap.
            if (reaches[placed] is { } rect && box.Near(rect, 0)) return false;
        }
        return true;
    }
}
