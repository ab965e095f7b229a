using System.Collections.Generic;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// Fold stays set from a Fold action until a Draw spends it. Steady covers only the next action,
/// since Apply sets it from the current action alone.
/// </summary>
public readonly record struct WorkBars(int Progress, int Finish, int Temper, int Patience,
    bool Fold, bool Steady);

/// The pure craft math, no time and no world. Multiplies are promoted to long before they can
/// overflow; a grade and a condition both scale an action as permille.
public static class CraftRules
{
    /// The swing grade as permille. Any other grade is the floor, a miss never zeroes an action.
    public static int GradePerMille(SwingGrade g) => g switch
    {
        SwingGrade.Perfect => 1250,
        SwingGrade.Good => 1000,
        _ => 750,
    };

    public static int ProgressPerMille(CraftCondition c) => c == CraftCondition.Hot ? 1500 : 1000;

    public static int FinishPerMille(CraftCondition c) => c switch
    {
        CraftCondition.Bright => 2000,
        CraftCondition.Dull => 500,
        _ => 1000,
    };

    /// <summary>
    /// Brittle doubles the heat cost, so temper 10 costs 20, unless the previous action was steady.
    /// </summary>
    public static int TemperCostPerMille(CraftCondition c) => c == CraftCondition.Brittle ? 2000 : 1000;

    /// amount times a times b div 1000000 in the long domain, so the caller never overflows.
    public static int Scale(int amount, int a, int b) => (int)((long)amount * a * b / 1000000L);

    /// The heat an action costs, heat conditions applied, a steady action pays no heat.
    public static int TemperCost(CraftActionDef a, CraftCondition c, bool steady) =>
        a.Temper <= 0 ? a.Temper : steady ? 0 : Scale(a.Temper, 1000, TemperCostPerMille(c));

    /// One applied work action, the pure step. Temper is capped at maxTemper.
    public static WorkBars Apply(in WorkBars s, CraftActionDef a, CraftCondition c, int gradePerMille,
        int maxTemper)
    {
        // Scaling truncates toward zero. For example, finish 100 at Perfect in Bright gives 100 x
        // 1250 x 2000 / 1000000 = 250.
        int base_ = Scale(a.Finish, gradePerMille, FinishPerMille(c));
        bool fold = s.Fold;
        // The doubling applies after scaling, so 250 becomes 500, and the pending fold is spent.
        if (a.Action == CraftAction.Draw && fold) { base_ *= 2; fold = false; }
        // The temper cost reads the steady flag left by the previous action. A restoring action
        // cannot lift temper past maxTemper.
        return new WorkBars(
            s.Progress + Scale(a.Progress, gradePerMille, ProgressPerMille(c)),
            s.Finish + base_,
            IntMath.Min(maxTemper, s.Temper - TemperCost(a, c, s.Steady)),
            s.Patience - a.Patience,
            fold || a.Action == CraftAction.Fold,
            a.Action == CraftAction.Steady);
    }

    /// Done the moment progress reaches the recipe's target, Cracked when the temper runs out or
    /// the step cap is used up.
    public static WorkOutcome OutcomeOf(in WorkBars s, RecipeDef d, int steps) =>
        s.Progress >= d.Target ? WorkOutcome.Done
        : s.Temper <= 0 || steps >= 24 ? WorkOutcome.Cracked
        : WorkOutcome.Running;

    /// The condition table's weighted roll, index the declaration order. A pick the
    /// table cannot fill keeps the default Even.
    public static CraftCondition Pick(IReadOnlyList<int> weights, uint roll)
    {
        // The roll is compared unsigned against the running total. With weights 5, 3, 2, a roll of
        // 6 picks index 1, and a roll of 10 or more falls through to Even.
        int total = 0;
        for (int i = 0; i < weights.Count; i++)
        {
            total += weights[i];
            if (roll < (uint)total) return (CraftCondition)i;
        }
        return CraftCondition.Even;
    }

    /// The repeats over a recipe, each repeat discounts 90 permille, floored at 100.
    public static int RepeatPerMille(int repeats) => IntMath.Max(100, 1000 - 90 * IntMath.Max(0, repeats));
}
