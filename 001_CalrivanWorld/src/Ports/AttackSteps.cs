using System.Runtime.CompilerServices;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

// The bound authored steps the resolve consults: (moveset code, combo hit) to
// its per-tick travel curve. With none bound, callers fall back to the builtin
// flat curves.
public sealed class AttackSteps
{
    static readonly ConditionalWeakTable<DefDb, AttackSteps> s_tables = new();

    static readonly Lazy<AttackSteps> s_shipped = new(() => For(HgContent.Shipped));

    public static AttackSteps Shipped => s_shipped.Value;

    public static AttackSteps For(DefDb defs) => s_tables.GetValue(defs, d => new AttackSteps(d));

    // Four moveset codes by eight combo hits, slot code*8+hit.
    readonly int[][] _curves = new int[4 * 8][];

    AttackSteps(DefDb defs)
    {
        // A family without a moveset counts as code 0, so its steps share code 0's slots.
        var codes = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (var w in defs.All<WeaponFamilyDef>("stats"))
            codes[w.Id] = w.Moveset?.Code ?? 0;
        foreach (var s in defs.All<AttackStepDef>("stats"))
        {
            if (!codes.TryGetValue(s.Family, out var code))
                throw new InvalidOperationException(
                    $"attack step {s.Id} names unknown weapon family '{s.Family}'"
                );
            foreach (var hit in s.Hits)
            {
                ref var slot = ref _curves[Slot(code, hit)];
                // Each (code, hit) takes one step, even across families sharing a code.
                if (slot is not null)
                    throw new InvalidOperationException(
                        $"attack step {s.Id}: {s.Family} hit {hit} has two steps"
                    );
                // The parsed array itself is bound, so callers must not write into a curve.
                slot = s.MmPerTick;
            }
        }
    }

    /// <summary>
    /// Example: code 2, hit 3 is slot 19.
    /// </summary>
    static int Slot(int code, int hit) => code * 8 + hit;

    // The curve a moveset's combo hit steps along - null when none is bound,
    // and the caller falls back to the matching builtin.
    public int[] Of(int code, int hit) =>
        (uint)code <= 3u && (uint)hit <= 7u
            ? _curves[Slot(code, hit)]
            : null;

    // The same travel on every active tick.
    static int[] Flat(int mmPerTick, int ticks)
    {
        var b = new int[ticks];
        System.Array.Fill(b, mmPerTick);
        return b;
    }

    // 400mm of travel over an 8-tick swing.
    public static readonly int[] FlatSwing = Flat(50, 8);

    // A thrust's travel: 1000mm over 10 ticks.
    public static readonly int[] FlatThrust = Flat(100, 10);
}
