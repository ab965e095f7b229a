using System;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// The clip RATE law, pure (spec 2026-07-21). A one-shot plays so it FINISHES ON THE SERVER'S
/// BEAT: rate = authored_length ÷ wall time for timed clips, or the remaining length ÷ 0.17s
/// for the dodge get-up. Length/source are the AUTHORED file's, never a second-hand measure.
/// The 0.24s defer slice carries the roll body (7 frames @30fps = 0.233s), then the same clip
/// plays the rest so it lands at the 0.41s tick. Pointer-free int ticks × 20 = ms.
/// Rune durations come from RuneDef.CastTicks, never guessed.
/// </summary>
public static partial class ClipPlan {
    /// <summary>The scene's authored rate: a clip's length in seconds is keyframes-1 ÷ this.</summary>
    public const float Fps = 30f;

    /// <summary>The server's fixed simulation clock: 1000 ÷ 50 = 20ms per tick, so
    /// <c>ms = ticks * 20</c> exactly.</summary>
    public const float TickFps = 50f;

    /// <summary>The player-linked speed clamp: outside this band the client stops riding the link.</summary>
    public const float MinRate = 0.67f;
    public const float MaxRate = 1.5f;

    /// <summary>The roll's body-travel span in authored frames.</summary>
    public const int RollTumbleFrames = 7;

    /// <summary>The get-up's wall time after the tumble.</summary>
    public const int RollGetUpMs = 170;

    /// <summary>The authored frame the gather holds on.</summary>
    public const int GatherHoldFrame = 8;

    /// <summary>The authored roll's own body-travel time: 7 frames @30fps = 233ms.</summary>
    public const float RollTumbleEndS = RollTumbleFrames / Fps;

    /// <summary>A rune's cast span in milliseconds: the server's cast ticks × 20.</summary>
    public static int RuneMs(RuneDef def)
    {
        // The server ticks at 50 per second, so each tick is 20 ms. For example, 30 cast ticks
        // give 600 ms.
        return (def.CastTicks * 20);
    }

    /// <summary>The source clip's AUTHORED rate: the staff bolt/flare/release clips are
    /// server-tick animations; the rig's other clips ride the scene's 30fps.</summary>
    public static float AuthoredFps(String clip)
    {
        // Only these exact names count as 50 fps clips, matched case-sensitively. Every other
        // clip, including one with an unknown name, uses the scene's 30 fps.
        return (((((((clip == "staff_bolt_1") || (clip == "staff_bolt_2")) || (clip == "staff_flare")) || (clip == "staff_release_1")) || (clip == "staff_release_2")) || (clip == "staff_release_3"))
            ? TickFps
            : Fps);
    }

    /// <summary>The timed outgoing clips — rune foci included: each finishes on its authored
    /// span, so a rune attack never winds up at "ready".</summary>
    public static readonly String[] Timed =
    [
        "sword_1", "sword_2", "sword_3", "sword_heavy", "shoulder_bash",
        "greataxe_1", "greataxe_2", "greataxe_3", "greataxe_heavy",
        // The staff atom: bolt/flare bodies, gather & release + weapon swap
        "staff_bolt_1", "staff_bolt_2", "staff_flare",
        "staff_release_1", "staff_release_2", "staff_release_3",
        "weapon_swap",
        // dodge rides its server beat too: the 0.24s slice + the 0.17s get-up = the 0.41 lockout.
        "dodge_roll",
        // the six runes: span = server cast_ticks × 20 ms.
        "rune_thrust", "rune_whirl", "rune_crack", "rune_leap", "rune_tumble", "rune_volley",
    ];

    /// <summary>The rune foci's authored clips by their wire id.</summary>
    public static readonly (String rune, String clip)[] RuneClips =
    [
        ("base:rune_lunging_thrust", "rune_thrust"),
        ("base:rune_whirling_edge", "rune_whirl"),
        ("base:rune_earthsplitter", "rune_crack"),
        ("base:rune_leaping_chop", "rune_leap"),
        ("base:rune_tumbling_shot", "rune_tumble"),
        ("base:rune_volley", "rune_volley"),
    ];

    /// <summary>Playback rate for one clip. Timed one-shots: authored length ÷ wall time.
    /// Dodge roll: two phases in one clip — the tumble over the 0.24s defer slice, then the
    /// rest over the 0.17s get-up so it ends on the 0.41s lockout. <c>untilS</c> is the playback
    /// time of the next phase boundary; infinity for a single-phase clip.</summary>
    public static float Rate(String clip, float lengthS, int timedMs, float t, out float untilS)
    {
        // Single-phase clips never reach a phase boundary. Only the dodge roll's tumble phase sets
        // a finite value.
        untilS = Single.PositiveInfinity;
        if ((clip == "dodge_roll"))
        {
            float slice = 0.24f;
            // The tumble phase lasts while playback is inside the authored 7 frames.
            if ((t < RollTumbleEndS))
            {
                untilS = RollTumbleEndS;
                // 0.2333 ÷ 0.24 ≈ 0.972, so the tumble plays slightly slow and fills the whole
                // defer slice.
                return (RollTumbleEndS / slice);
            }

            // The rest of the clip must fit in 0.17 s. For example, a 0.6 s roll gives (0.6 −
            // 0.2333) ÷ 0.17 ≈ 2.16. This rate is not clamped to MinRate/MaxRate.
            return ((lengthS - RollTumbleEndS) / (RollGetUpMs / 1000f));
        }

        // A positive caller-supplied time takes precedence over the server's.
        int ms = ((timedMs > 0) ? timedMs : ServerMs(clip));
        // The negated comparison also catches a NaN length. With no usable time or length, the
        // clip plays at its authored speed.
        if (((ms <= 0) || !(lengthS > 0f)))
        {
            return 1f;
        }

        // For example, a 0.9 s clip over 600 ms plays at 1.5.
        return (lengthS / (ms / 1000f));
    }
}
