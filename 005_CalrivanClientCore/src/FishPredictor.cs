using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>What the compass and its host say about the fish line now. A snapshot, not an event.</summary>
/// <remarks>Read on the clock thread ONLY: the rod is simulated there, between snapshots.</remarks>
public readonly record struct FishLook(
    FishPhase Phase,
    bool Nibble, bool Bite,
    int CycleMs, int PhaseMs, FishBand Band, bool Surge, int Progress, int Need, int Tension, int TensionMax);

/// <summary>
/// The line's clock, kept at millisecond grain between snapshots.
/// </summary>
/// <remarks>
/// Every timing here is read straight off <see cref="FishLine"/>, so a click that will land lands
/// exactly, and the recast cadence and pump rate cannot drift from the server.
///
/// What it will NOT say is WHICH contest the server will forward a save to: that roll is the
/// server's alone, and a guess here would put a bite flash on a fish that got away. Confirmed on the
/// server's report, into the same fold as the result band.
/// </remarks>
public sealed class FishPredictor
{
    /// <summary>How long the nibble flash shows, in milliseconds.</summary>
    public const int NibbleShowMs = 250;

    FishSetup _setup;
    int _attempt;
    long _attemptMs;
    ReelState _reel;

    /// <summary>The line state as set by the last packet, with nothing since confirmed.</summary>
    public FishPhase Phase { get; private set; }

    /// <summary>The line went out; the attempt clock starts at <c>CastMs</c>.</summary>
    public void Cast(in FishSetup s)
    {
        _setup = s;
        Phase = FishPhase.Bite;
        _attempt = 0;
        _attemptMs = s.CastMs;
        _reel = default;
    }

    /// <summary>The fish got away, or a save landed: nothing on the water.</summary>
    public void End()
    {
        Phase = FishPhase.None;
        _reel = default;
    }

    /// <summary>
    /// Compass and host numbers at <paramref name="view"/>: the last snapshot's clock data
    /// rolled forward by the client's own frame-age estimate.
    /// </summary>
    public FishLook At(long view)
    {
        FishSetup s = _setup;
        if (Phase == FishPhase.None)
            return default;

        if (Phase == FishPhase.Bite)
        {
            // Works on copies so At stays read-only: repeated calls never move the stored attempt.
            int attempt = _attempt;
            long attemptMs = _attemptMs;
            FishLine.Advance(in s, ref attempt, ref attemptMs, view);
            long biteMs = FishLine.BiteMs(in s, attempt, attemptMs);
            bool nibbling = false;
            int nibbles = FishLine.Nibbles(in s, attempt);
            for (int k = 0; k < nibbles; k++)
            {
                long nm = FishLine.NibbleMs(in s, attempt, attemptMs, k);
                // Each nibble shows for the half-open window [nm, nm + NibbleShowMs).
                nibbling |= view >= nm && view < nm + NibbleShowMs;
            }
            // Bite stays true from biteMs onward, not just at the instant.
            return new FishLook(FishPhase.Bite, nibbling, view >= biteMs,
                0, 0, default, false, 0, s.Need, 0, s.TensionMax);
        }

        // A negative cycle means no cycle is running, so no surge is reported.
        long cycle = FishLine.CycleOf(in _reel, view);
        return new FishLook(FishPhase.Reel, false, false,
            _reel.CycleMs, FishLine.PhaseMs(in _reel, view), FishLine.BandAt(in s, in _reel),
            cycle >= 0 && FishLine.Surge(in s, cycle), _reel.Progress, s.Need, _reel.Tension, s.TensionMax);
    }

    /// <summary>The bite moment for the current attempt, for "wait for the bite", end to end.</summary>
    public long BiteMs(long view)
    {
        int attempt = _attempt;
        long attemptMs = _attemptMs;
        FishLine.Advance(in _setup, ref attempt, ref attemptMs, view);
        return FishLine.BiteMs(in _setup, attempt, attemptMs);
    }

    /// <summary>
    /// The next moment on the host line at which <see cref="CanPress"/> turns true, for an
    /// "is a press going to pay" speed line.
    /// </summary>
    public long NextBandMs(long view)
    {
        FishBand band = FishLine.BandAt(in _setup, in _reel);
        // Before the anchor, the first chance is the first cycle's band center.
        if (view < _reel.AnchorMs)
            return _reel.AnchorMs + band.CenterMs;

        // Start of the current cycle plus the band center. If that is not after view, use the next
        // cycle. Example: cycle 1000, phase 700, center 400 at view 5700 gives 5400, so 6400.
        long next = view - FishLine.PhaseMs(in _reel, view) + band.CenterMs;
        return next > view ? next : next + _reel.CycleMs;
    }

    /// <summary>Time matters to both phases (a stray cast press is a valid save on a fish that pays nothing).</summary>
    public bool CanPress(long view) => Phase == FishPhase.Bite
        || (Phase == FishPhase.Reel && FishLine.CycleOf(in _reel, view) >= 0);

    /// <summary>
    /// A press at <paramref name="view"/>, judged as the server will judge it: while reeling it
    /// settles on the reel (its grade in <paramref name="grade"/>); while casting it is a hook
    /// against the bite, perfect (PerfectHook), in the window (Hook) or early or late (Spook), and the line
    /// waits for the server's word before it reels.
    /// </summary>
    public FishOutcome Press(long view, out ReelGrade grade)
    {
        grade = ReelGrade.Miss;
        if (Phase == FishPhase.Reel)
        {
            grade = FishLine.Press(in _setup, ref _reel, view) ?? ReelGrade.Miss;
            return FishOutcome.Reel;
        }
        return FishLine.HookOf(BiteMs(view), view) switch
        {
            HookGrade.Perfect => FishOutcome.PerfectHook,
            HookGrade.Good => FishOutcome.Hook,
            _ => FishOutcome.Spook,
        };
    }

    /// <summary>
    /// Folds the server's word into the same line. A roll on the actual fish keeps the same line
    /// alive (another contest), so a second roll is ignored rather than fed twice: the client's
    /// arming plays once per bite.
    /// </summary>
    public void Confirm(in FishResultPacket p)
    {
        FishSetup s = _setup;
        switch (p.Outcome)
        {
            case FishOutcome.Catch:
            case FishOutcome.Stop:
                End();
                break;
            case FishOutcome.Caught:
                break;                      // a save lands the fish now and a Landed follows: nothing to show in between
            case FishOutcome.Hook:
            case FishOutcome.PerfectHook:
                // A repeat Bit or Won while reeling is ignored so the running reel is not
                // restarted.
                if (Phase == FishPhase.Reel) break;
                Phase = FishPhase.Reel;
                _reel = FishLine.StartReel(in s, p.JudgedMs, p.Outcome == FishOutcome.PerfectHook);
                break;
            case FishOutcome.Spook:
                // A Missed while still casting changes nothing: the attempt is already waiting.
                if (Phase == FishPhase.Bite) break;
                ToNextBite(p.JudgedMs);
                break;
            case FishOutcome.Reel:
                _reel.Progress = p.Progress;
                _reel.Tension = p.Tension;
                // Tension at or above the maximum ends this contest and starts the next attempt at
                // the judged time.
                if (p.Tension >= s.TensionMax) ToNextBite(p.JudgedMs);
                break;
        }
    }

    void ToNextBite(long atMs)
    {
        Phase = FishPhase.Bite;
        // A new attempt index with its clock restarted at the judged time gives a fresh bite
        // schedule.
        _attempt++;
        _attemptMs = atMs;
        _reel = default;
    }
}
