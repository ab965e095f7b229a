using System;
using System.Globalization;

namespace Calrivan.Client.Instance;

/// <summary>
/// The instance entry's BUILD plan (LK-7145) — testable without Godot: the step
/// order, the per-step timings and the worst step, and the decode wait bound.
/// </summary>
public sealed class EntryPlan
{
    private long _startMs;
    private int _warmLeft;
    private double _worstMs;
    private EntryStep _worstStep;

    public EntryStep Step { get; private set; }

    /// <summary>0 = leaving for the hub.</summary>
    public uint Target { get; private set; }

    public bool Done => Step == EntryStep.Done;
    /// <summary>
    /// Idle and Done both count as stopped.
    /// </summary>
    public bool Running => Step is not (EntryStep.Idle or EntryStep.Done);

    /// <summary>
    /// The decode wait's bound: once it has passed, the plan moves on to
    /// teardown whether or not decoding is still running.
    /// </summary>
    public const long DecodeWaitMaxMs = 30000;

    /// <summary>Frames shown the fully-built world before the entry finishes (LK-8364).</summary>
    public const int WarmFrames = 3;

    /// <summary>Surfaces are held while a transfer is not yet seen or the loading card fades in.</summary>
    public static bool HoldsSurfaces(int transfers, int seenTransfers, bool cardFadingIn) =>
        transfers != seenTransfers || cardFadingIn;

    /// <summary>The own body is held as surfaces are, and also while the plan waits on decoding.</summary>
    public static bool HoldsOwnBody(int transfers, int seenTransfers, bool cardFadingIn, EntryStep step) =>
        HoldsSurfaces(transfers, seenTransfers, cardFadingIn) || step == EntryStep.Decode;

    /// <summary>Starts an entry; target 0 is the hub, which skips the decode wait.</summary>
    public void Start(uint target, long nowMs)
    {
        Target = target;
        _startMs = nowMs;
        _warmLeft = WarmFrames;
        _worstMs = 0.0;
        _worstStep = EntryStep.Idle;
        DecodeWaitMs = TeardownMs = GrayboxMs = ArtMs = ObjectsMs =
            ArtWorstMs = TotalMs = 0.0;
        ArtSlices = Frames = 0;
        // Target 0 starts at Teardown, skipping the decode wait.
        Step = target == 0 ? EntryStep.Teardown : EntryStep.Decode;
    }

    /// <summary>Records the time the caller's prepare step took (LK-8281).</summary>
    public void Prepared(double ms) => PrepareMs = ms;

    /// <summary>Stops a running plan (LK-8200).</summary>
    public void Reset()
    {
        // A finished plan stays Done, so its timings stay readable.
        if (Running)
            Step = EntryStep.Idle;
    }

    /// <summary>The step to run now. Decode ends when the worker goes idle or its
    /// own bound runs out; the warm steps wait on the frames.</summary>
    public EntryStep Next(long nowMs, bool decoding, bool bodyShown)
    {
        // A stopped plan neither advances nor counts frames.
        if (!Running)
            return Step;
        Frames++;
        // The wait is measured from Start and covers the whole bound at most. The plan moves to
        // Teardown in this same call.
        if (Step == EntryStep.Decode && (!decoding || nowMs - _startMs >= DecodeWaitMaxMs))
        {
            DecodeWaitMs = nowMs - _startMs;
            Step = EntryStep.Teardown;
        }
        // Only frames with the body shown count. With WarmFrames at 3, the third such frame
        // finishes the entry.
        if (Step == EntryStep.Warm && bodyShown && --_warmLeft <= 0)
            Finish(nowMs);
        return Step;
    }

    /// <summary>The adapter ran `step` and says whether it is finished (a slice
    /// that has work left says no, and the plan asks again on a later frame).</summary>
    public void Ran(EntryStep step, double ms, long nowMs, bool finished = true)
    {
        // Ran must report the current step; a stale report throws rather than advancing.
        if (step != Step)
            throw new InvalidOperationException($"entry plan: ran {step} while at {Step}");
        // The worst is per call, so one Art slice is compared, not Art's total.
        if (ms > _worstMs)
        {
            _worstMs = ms;
            _worstStep = step;
        }
        // Decode and Warm have no timing here; Decode's wait is set in Next.
        switch (step)
        {
            case EntryStep.Teardown: TeardownMs += ms; break;
            case EntryStep.Graybox: GrayboxMs += ms; break;
            case EntryStep.Art:
                ArtMs += ms;
                ArtSlices++;
                ArtWorstMs = Math.Max(ArtWorstMs, ms);
                break;
            case EntryStep.Objects: ObjectsMs += ms; break;
        }
        // An unfinished slice adds its time but keeps the step for a later frame.
        if (!finished)
            return;
        // Leaving for the hub ends right after teardown, with no build steps.
        if (step == EntryStep.Teardown && Target == 0)
            Finish(nowMs);
        else
            Step = step switch
            {
                EntryStep.Teardown => EntryStep.Graybox,
                EntryStep.Graybox => EntryStep.Art,
                EntryStep.Art => EntryStep.Objects,
                EntryStep.Objects => EntryStep.Warm,
                _ => Step,
            };
    }

    private void Finish(long nowMs)
    {
        Step = EntryStep.Done;
        // Measured from Start; PrepareMs is kept apart and Start does not reset it.
        TotalMs = nowMs - _startMs;
    }

    public double PrepareMs { get; private set; }
    public double DecodeWaitMs { get; private set; }
    public double TeardownMs { get; private set; }
    public double GrayboxMs { get; private set; }
    public double ArtMs { get; private set; }
    public double ObjectsMs { get; private set; }
    public int ArtSlices { get; private set; }
    public double ArtWorstMs { get; private set; }
    public int Frames { get; private set; }
    public double TotalMs { get; private set; }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal mark; "0.#" keeps at most one decimal.
    /// </summary>
    public string Text() => string.Create(CultureInfo.InvariantCulture,
        $"step={Step.ToString().ToLowerInvariant()} prepare={PrepareMs:0.#} " +
        $"decode_wait={DecodeWaitMs:0.#} teardown={TeardownMs:0.#} " +
        $"graybox={GrayboxMs:0.#} " +
        $"art={ArtMs:0.#} art_slices={ArtSlices} art_worst={ArtWorstMs:0.#} " +
        $"objects={ObjectsMs:0.#} " +
        $"worst={_worstStep.ToString().ToLowerInvariant()}:{_worstMs:0.#} frames={Frames} " +
        $"total={TotalMs:0.#}");
}
