namespace Calrivan.ClientCore;

/// <summary>The control record a frame runs on — the wire ControlPacket's
/// values shape, decoupled from transport.</summary>
public struct ControlFrame
{
    /// <summary>
    /// These are signed 16-bit, so each axis holds -32768..32767. A wider value has to be clamped
    /// before it is stored here, because an unchecked cast wraps instead.
    /// </summary>
    public short Vx;
    public short Vy;
    /// <summary>Dodge-START edge this frame.</summary>
    public bool Dodge;
    /// <summary>
    /// These are signed bytes, so each dodge axis spans -128..127.
    /// </summary>
    public sbyte DodgeDx;
    public sbyte DodgeDy;
    /// <summary>Guard-START edge this frame.</summary>
    public bool Guard;
    /// <summary>
    /// Guard marks only the starting frame and GuardHeld the held state. GuardLevel ORs them, so
    /// the first frame of a guard already reads as guarding even if GuardHeld is not yet set.
    /// </summary>
    public bool GuardHeld;
    /// <summary>Guard LEVEL: currently guarding — the cheap hold-signal
    /// the charged bolt's hold branch reads.</summary>
    public readonly bool GuardLevel => GuardHeld || Guard;
    public bool Attack;
    public bool Swap;
    public bool AttackHeld;
    public int AimX;
    public int AimY;
    public bool PadPull;
    public bool Sprint;
}

/// <summary>One resolved remote snapshot, decoded against its zone's
/// palette — ground truth for the presentation layer. Warp is 0 normally,
/// 1 = toward the trial (the avatar strides on a transition), 2 = from it
/// (the return exit) — the animation read survives vision filtering
/// because the packet carries it, like Action.</summary>
public readonly record struct RemoteSample(
    uint Id, int X, int Y, byte Kind, byte Flags, byte Aux, byte Hp,
    long Tick, byte Facing = 0, byte Flags2 = 0, uint TargetId = 0,
    byte Action = 0, byte Work = 0, byte Warp = 0)
{
    // Presentation-only extras (fields 8/9/17). A Kind
    // may add packet-borne presentation data (Dark's attunement damage
    // kind); the CLIENT owns the kind->color map, so no render concern
    // leaks into the wire/snapshot codec (DESIGN.md §5). Own shots
    // already carry this client-side via Projectile.Atk.Presentation.
    public Calrivan.World.Ports.DamageType Attunement { get; init; }
    public int Rhythm { get; init; }
    public bool TrueWindow { get; init; }

    /// <summary>The owner's QUANTIZED AIM BEARING, 0..255
    /// (Calrivan.Protocol.AimCodec.EncodeBearing) — the avatar's cast stance
    /// (the palette DIRECTIONAL stance artwork,
    /// broadcast with the BODY, not a cosmetic readout). Decode with
    /// Calrivan.Protocol.AimCodec.DecodeFacing. Server-unconsumed (like Facing);
    /// FILTERED to 0 for a watcher without line of the owner
    /// (self-disclosure). A PlayerParty triple, and a
    /// TrialBody/SquadElement field (trial avatars cast too); old-client
    /// truncation reads the byte as DO-NOT-CARE, a safe stale-cast-stance
    /// fallback.</summary>
    public byte Aim { get; init; }
}

/// <summary>One received OWN-player damage event — the outcome passed
/// through (AGENTS.md §6). FALSIFIES the self-damage-dark expectation:
/// own hits flash red + credit the source exactly like remote hits. The
/// ownership boundary is the CLIENT's own-id test, not the packet —
/// combat events carry TargetId and reach observers in vision
/// range.</summary>
public readonly record struct OwnHit(
    uint Attacker, byte AttackerGen, Calrivan.Protocol.CombatOutcome Outcome, int Damage,
    long AtMs);

/// <summary>Observability for the headless client — the counters a test
/// or harness reads in lieu of a UI. The client mechanism stays
/// deterministic (no clocks in the library); AtMs is threaded in, with
/// loopback time as scribed (vision-tracking PR §8).</summary>
public sealed class ClientStats
{
    // Bounded, like the other unbounded observability lists (TopNPer,
    // aoi_test's deliver-order list): a default bot pushes 20/sec
    // forever, so an uncapped correction history leaked at steady
    // state (the loop clamps; harness runs never approach this).
    public const int MaxSamples = 100_000;
    public long Reconciles;
    public long Mispredictions;
    public long ActionMispredictions;
    /// <summary>Reconciles carrying a nonzero server correction — the
    /// overshoot-by-input signature (§8): the same action after
    /// identical input shows corrected=false beside a recorded
    /// server_correct entry. 0 means the sim and the SERVER agree.</summary>
    public long ServerCorrections;
    public long ContactCorrections;  // contacts differed — normal
    public long Snaps;               // offset replaced, not eased
    public long RespawnResets;
    public long WarpResets;
    /// <summary>
    /// The list does not enforce MaxSamples, so whoever appends must check Count first. At the
    /// 20/sec a default bot pushes, the cap fills after 5,000 s, about 83 minutes.
    /// </summary>
    public List<int> CorrectionMm { get; } = new();
    /// <summary>Corrections above <see cref="LargeCorrectionMm"/>,
    /// COUNTED UNCLAMPED — the histogram's safety cap (live.cs's
    /// ReconcileMs trim) can hide it, and a >=100mm
    /// correction is a sim bug regardless of the ≤1mm aggregates.</summary>
    public const int LargeCorrectionMm = 100;
    public long LargeCorrections;
    /// <summary>
    /// This stays 0 until a correction is recorded, so a run with no reconciles reads the same as
    /// perfect agreement.
    /// </summary>
    public int MaxCorrectionMm;
    public long InterpLookups;
    public long InterpStarved;
    public long Snapshots;
    public long MissingBaselines;
    /// <summary>WorldSnapshots for a world the client isn't in — BEFORE
    /// any baseline handling (DedicatedTest S3: the ConnReset offline
    /// bot otherwise renders the boat outside Girandola as stale
    /// baseline data, the run.log closed-tab proof).</summary>
    public long OtherWorldSnapshots;
    public long DecodeErrors;
    /// <summary>Appearance signals dropped INSIDE OnSnapshot — a row
    /// whose (class|name) bytes didn't decode to a known palette value.
    /// Paired with plugin-side clamping (Calrivan.Plugins refuses unknown
    /// bytes at send time); the counter proves the fallbacks fire only
    /// on mismatch (PlayerDetails-client PR).</summary>
    public long AppearanceRejects;
    public long CombatEvents;
    public long CombatEventsDropped;
    public long PacketsSent;
    /// <summary>
    /// BytesSent / PacketsSent gives the mean packet size: for example, 3,000 bytes over 100
    /// packets is 30 bytes.
    /// </summary>
    public long BytesSent;
    public long Ticks;
}
