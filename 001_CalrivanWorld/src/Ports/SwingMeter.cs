using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>
/// The skilling interaction — a swing meter. Each swing cycles 0–1200 ms; 720–1080 is a hit
/// that counts for 1 swing of progress out of 4, 840–960 a dead centre that counts for 2,
/// and anything outside is a miss that counts for nothing.
/// </summary>
public static class SwingMeter
{
    public const int CycleMs = 1200;
    public const int GoodFromMs = 720;
    public const int GoodToMs = 1080;
    public const int PerfectFromMs = 840;
    public const int PerfectToMs = 960;
    public const int ProgressNeeded = 4;
    public const int FlawlessExtra = 1;
    /// <summary>
    /// At 1500 per mille, 200 xp pays 300. The long product keeps large xp from overflowing int.
    /// </summary>
    public const int FlawlessXpPerMille = 1500;

    /// <summary>Which swing a moment lands in — each one's first millisecond is the start.</summary>
    public static long CycleOf(long startMs, long atMs) => atMs < startMs ? -1 : (atMs - startMs) / CycleMs;

    /// <summary>
    /// Before the start this reads 0, which grades as a miss. Example: start 1000, at 1900 gives
    /// phase 900, a perfect.
    /// </summary>
    public static int PhaseMs(long startMs, long atMs) => atMs < startMs ? 0 : (int)((atMs - startMs) % CycleMs);

    /// <summary>
    /// The ranges are half-open, so 960 is good, not perfect, and 1080 is a miss. Perfect is tested
    /// first because it sits inside good.
    /// </summary>
    public static SwingGrade GradeOf(int phaseMs) =>
        phaseMs is >= PerfectFromMs and < PerfectToMs ? SwingGrade.Perfect
        : phaseMs is >= GoodFromMs and < GoodToMs ? SwingGrade.Good
        : SwingGrade.Miss;

    public static SwingGrade Grade(long startMs, long atMs) =>
        atMs < startMs ? SwingGrade.Miss : GradeOf(PhaseMs(startMs, atMs));

    /// <summary>
    /// With ProgressNeeded at 4, a perfect counts 2, so two perfects or four goods finish a node.
    /// </summary>
    public static int Progress(SwingGrade g) => g switch
    {
        SwingGrade.Perfect => ProgressNeeded / 2,
        SwingGrade.Good => 1,
        _ => 0,
    };

    /// <summary>The bonus a flawless node pays, per mille of the xp.</summary>
    public static int FlawlessXp(int xp) => (int)((long)xp * FlawlessXpPerMille / 1000);

    /// <summary>The shared judging clock — the host calls it.</summary>
    public static long JudgedMs(CombatTuning t, long nowMs, long viewMs, int lagBoundMs, long floorMs)
        => Rewind.JudgedMs(t, nowMs, viewMs, lagBoundMs, floorMs);
}
