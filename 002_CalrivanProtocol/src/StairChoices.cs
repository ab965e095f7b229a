using Calrivan.World.DungeonGen;
using Calrivan.World.Ports;

namespace Calrivan.Protocol;

/// <summary>One stair down, as the server and each client read it. <see cref="Level"/> is the descent this step opens
/// from an act's directed arenas; <c>null</c> is a stair of the open recipe.</summary>
internal sealed record StairChoice(int Depth, ulong Seed, AssembledLevel Plan, ObjectiveKind Kind,
    RouteModifier Route, int Embers, CardDraw Cards, DescentLevel Level = null);

/// <summary>The two stairs the server offers below a level. Every client assembles the same two for a given level, so
/// there is no ordering to mismatch: index them where you gather them.</summary>
internal static class StairChoices
{
    /// <summary>
    /// Mixed into the shared seed before any stair draw. Every machine must hold the same value, or
    /// their stairs differ.
    /// </summary>
    const ulong Salt = 0x5354_4149_5253_2121;

    /// <summary>The two stairs the server offers below <paramref name="depth"/>.
    ///
    /// One of the two, picked by the seed, carries a route modifier from the act and its extra Embers; the other is
    /// plain.
    ///
    /// An act with no route modifiers leaves both stairs plain.</summary>
    public static StairChoice[] For(DescentAct act, LevelRecipe recipe, ulong seed, int depth,
        IReadOnlyList<string> used, ObjectiveKind previous, int objectiveEmbers, IReadOnlyList<string> usedCards,
        IReadOnlyList<EncounterFile.Group> encounters)
    {
        // The draw order is kinds, then swap, then modifier. Reordering or adding a draw changes
        // the stairs, so every machine must change together.
        GenRng rng = new(seed ^ Salt, depth);
        ObjectiveKind[] kinds = Kinds(act, recipe, depth, previous, rng);
        // The stair at this index is the plain one; the other stair carries the modifier.
        int swap = rng.Below(2);
        IReadOnlyList<RouteModifier> menu = act.Route?.Modifiers;
        // A null or empty menu draws nothing and leaves both stairs plain.
        RouteModifier mod = menu is { Count: > 0 } ? menu[rng.Below(menu.Count)] : null;
        StairChoice[] offered = new StairChoice[2];
        // This is a copy, so the caller's used list is never changed.
        List<string> claimed = new(used);
        for (int i = 0; i < 2; i++)
        {
            // Multiplication binds before ^, so stair 0 gets seed ^ Salt and stair 1 gets seed ^
            // (Salt * 2), with the product wrapping unchecked.
            ulong salted = seed ^ Salt * (ulong)(i + 1);
            // The second stair avoids the first one's pieces while the pool still has enough left untouched.
            IReadOnlyList<string> avoid = i > 0 && Fresh(recipe, claimed) < Needs(recipe, depth) ? used : claimed;
            AssembledLevel level = LevelAssembler.Assemble(recipe, salted, depth, avoid);
            claimed.AddRange(level.Used);
            RouteModifier burden = i == swap ? null : mod;
            DescentArenas arenas = act.Arenas;
            DescentLevel directed = arenas is null ? null : DescentLevel.Build(level.Pieces, arenas);
            // Only the burdened stair adds its modifier's Embers. With 10 objective Embers and a
            // modifier worth 5, the stairs hold 15 and 10.
            offered[i] = new(depth, salted, level, kinds[i],
                burden, objectiveEmbers + (burden?.Embers ?? 0),
                Cards(act, directed, salted, depth, kinds[i], usedCards, encounters), directed);
        }
        return offered;
    }

    // The cards a stair holds: none unless the act has cards and directed arenas and the level was built from them.
    static CardDraw Cards(DescentAct act, DescentLevel level, ulong seed, int depth, ObjectiveKind stairKind,
        IReadOnlyList<string> usedCards, IReadOnlyList<EncounterFile.Group> encounters)
    {
        if (act.Cards is null || act.Arenas is null || level is null) return CardDraw.None;
        ObjectiveKind kind = act.Objectives is null ? default : ObjectivePlan.KindOf(act, level, seed, depth, stairKind);
        return CardDraw.For(act.Cards, level, kind, seed, depth, usedCards, encounters, act.Arenas);
    }

    /// <summary>The objective of each of the two stairs. An act without objectives gives the default kind to both; the
    /// act's last level with a boss in the recipe gives the boss arena to both; otherwise two kinds are shuffled from
    /// the act's objectives, leaving out the previous level's kind.</summary>
    static ObjectiveKind[] Kinds(DescentAct act, LevelRecipe recipe, int depth, ObjectiveKind previous,
        GenRng rng)
    {
        DescentObjectives plan = act.Objectives;
        if (plan is null) return new ObjectiveKind[2];
        if (depth == act.Levels && recipe.Boss is not null)
            return [ObjectiveKind.Boss, ObjectiveKind.Boss];
        List<ObjectiveKind> options = [];
        foreach (ObjectiveKind kind in plan.Kinds) if (kind != previous) options.Add(kind);
        // If only the previous kind is left, it may come again.
        if (options.Count == 0) options.AddRange(plan.Kinds);
        rng.Shuffle(options);
        // With one option, both stairs share it. An empty Kinds list leaves options empty, and
        // this line throws.
        return [options[0], options[1 % options.Count]];
    }

    /// <summary>Pool pieces a level asks for: every arena but the boss on a recipe's last level when it has one.</summary>
    static int Needs(LevelRecipe recipe, int depth)
        => depth == recipe.Levels && recipe.Boss is not null ? recipe.ArenasPerLevel - 1 : recipe.ArenasPerLevel;

    /// <summary>How many of a recipe's pool pieces the used list has left untouched.</summary>
    static int Fresh(LevelRecipe recipe, List<string> used)
    {
        int free = 0;
        foreach (ArenaShape shape in recipe.Pool) if (!used.Contains(shape.Id)) free++;
        return free;
    }
}
