using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>The dummy's per-character failure counts — the meaningful numbers (Combat.md).</summary>
/// <remarks>
/// <para>
/// A dummy skeleton that insisted on a perfect fight would be boss logic in a teaching
/// room, so the count is here for the player to watch improve rather than for the
/// drill to grade. One row per character — good work carries between bouts. Dies
/// idle: forgets on its own after a minute with no mistake.
/// </para>
/// </remarks>
internal sealed unsafe class PracticeTable
{
    public readonly EntityTable<PracticeRow> Rows = new("combat");

    public int Count(EntityId player, PracticeDrill drill, long nowMs)
    {
        // A missing row, or one idle more than 60,000 ms, starts from zero. With the last mistake
        // at 10,000, a count at 70,000 keeps the totals and one at 70,001 resets them.
        if (!Rows.TryGet(player, out PracticeRow r) || nowMs - r.LastMs > 60_000) r = default;
        r.LastMs = nowMs;
        // Each count caps at 9999. Any drill other than PerfectGuard counts as a dodge.
        int value = drill == PracticeDrill.PerfectGuard ? r.Guards = IntMath.Min(9999, r.Guards + 1) : r.Dodges = IntMath.Min(9999, r.Dodges + 1);
        Rows.Set(player, ref r);
        return value;
    }

    /// <summary>
    /// Returns the stored row as it is; only Count applies the minute's expiry.
    /// </summary>
    public PracticeRow Of(EntityId player) => Rows.GetOr(player, default);

    public void Write(SimWriter w)
        => Rows.Write(w, static (SimWriter s, in PracticeRow r) => { s.WriteInt32(r.Guards); s.WriteInt32(r.Dodges); s.WriteInt64(r.LastMs); });

    public void Read(ref SimReader r)
        => Rows.Read(ref r, 39, 39, 39,
            (ref SimReader s, int _) =>
            {
                PracticeRow row = new() { Guards = s.ReadInt32(), Dodges = s.ReadInt32(), LastMs = s.ReadInt64() };
                // Load accepts only the range Count can produce, 0 to 9999.
                if (row.Guards is < 0 or > 9999 || row.Dodges is < 0 or > 9999)
                    throw new SimFormatException("combat save: practice count out of range");
                return row;
            });
}
