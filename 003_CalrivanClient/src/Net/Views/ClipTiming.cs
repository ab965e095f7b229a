using System;

namespace Calrivan.Client.Net.Views;

/// <summary>A clip's own timing law, kept apart from the actor's blend machinery: each segment of a
/// clip plays at its own rate, as <see cref="ClipPlan"/> plans it.</summary>
public static class ClipTiming
{
    public const int RecoverMs = 800;

    /// <summary>
    /// Rate of the segment the current state clip is in at StateTime.
    /// </summary>
    public static float Rate(CharacterActor actor) => Segment(actor, actor.State, actor.StateTime, out _);

    /// <summary>The clip time reached after ``elapsedS`` seconds of playback from ``fromS``, each
    /// segment advancing at its own rate. Stops where a segment's rate is not positive.</summary>
    public static float ClipTimeAt(CharacterActor actor, string clip, float fromS, float elapsedS)
    {
        var t = fromS;
        var left = elapsedS;
        while (left > 0)
        {
            var rate = Segment(actor, clip, t, out var untilS);
            // This also catches NaN, and a zero rate would never advance t.
            if (!(rate > 0)) return t;
            // Seconds needed to finish this segment: t 0.2, end 0.6 and rate 2 give 0.2 s.
            var span = (untilS - t) / rate;
            if (left <= span) return t + left * rate;
            t = untilS;
            left -= span;
        }

        return t;
    }

    /// <summary>The seconds of playback the clip needs to get from ``fromS`` to ``toS`` at its segments'
    /// rates. Stops counting at a segment whose rate is not positive.</summary>
    public static float SecondsTo(CharacterActor actor, string clip, float fromS, float toS)
    {
        var t = fromS;
        var seconds = 0f;
        while (t < toS)
        {
            var rate = Segment(actor, clip, t, out var untilS);
            // Same stop as ClipTimeAt: a non-positive or NaN rate ends the count.
            if (!(rate > 0)) break;
            var next = MathF.Min(untilS, toS);
            seconds += (next - t) / rate;
            t = next;
        }

        return seconds;
    }

    /// <summary>
    /// TimedClipMs applies only while this clip is the actor's timed clip; otherwise 0 is passed.
    /// </summary>
    static float Segment(CharacterActor actor, string clip, float t, out float untilS) =>
        ClipPlan.Rate(clip, actor.ClipLength(clip),
            actor.TimedClip == clip ? actor.TimedClipMs : 0, t, out untilS);

    /// <summary>The clip playback's step this frame: the frame's animation step times the actor's
    /// current rate.</summary>
    public static float AnimDt(ViewFrame f, CharacterActor actor, HeldBody body) =>
        f.AnimDtOf(body, 0) * Rate(actor);
}
