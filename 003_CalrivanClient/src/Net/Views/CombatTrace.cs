using System.Text;
using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Opt-in frame trace of combat events: each line is the process frame, the event kind and an
/// optional detail.
/// </summary>
public static class CombatTrace
{
    public const string Contact = "contact";
    public const string Release = "release";
    public const string Land = "land";
    public const string Arrive = "arrive";
    public const string Confirm = "confirm";
    // Cue is the spoken cue that starts a hit's reaction; Flash and Flinch are the per-renderer
    // beats it starts on a player and an animal.
    public const string Cue = "cue";
    public const string Flash = "flash";
    public const string Flinch = "flinch";
    public const string Impact = "impact";
    public const string Sound = "sound";
    // The per-kick half of the feel layer: each kick's hitstop, camera shake, and the body's
    // visible kick back.
    public const string Hitstop = "hitstop";
    public const string Shake = "shake";
    public const string Kick = "kick";

    public static bool On { get; private set; }

    /// <summary>
    /// Clears before switching on, so lines from an earlier session never show up in the new trace.
    /// </summary>
    public static void Start() { s_lines.Clear(); On = true; }

    /// <summary>
    /// Lines not drained yet are discarded.
    /// </summary>
    public static void Stop() { On = false; s_lines.Clear(); }

    // One field is the frame: a second timestamp would be a second clock to reconcile (D01).
    public static void Mark(string kind, string detail = "")
    {
        // When the trace is off, marking buffers nothing and costs only this check.
        if (!On) return;
        s_lines.Append(Engine.GetProcessFrames()).Append(' ').Append(kind);
        // An empty detail leaves the line as just "frame kind", with no trailing space.
        if (detail.Length > 0) s_lines.Append(' ').Append(detail);
        s_lines.Append('\n');
    }

    /// <summary>One frame's cue + visible reaction, named by who the blow landed on and whether
    /// it burns (each trace line's frame is the process frame at the call — D01).</summary>
    public static void HitCue(bool own, bool burn = false)
    {
        // Burn takes precedence, so a burning hit on the own body is marked "burn" rather than
        // "own".
        Mark(Cue, burn ? "burn" : own ? "own" : "other");
        Mark(Flash);
    }

    /// <summary>The trace taken and emptied.</summary>
    public static string Drain()
    {
        // Returns everything since the last Start or Drain. This works even after Stop, which
        // already cleared the buffer.
        var text = s_lines.ToString();
        s_lines.Clear();
        return text;
    }

    /// <summary>
    /// One buffer shared by every caller.
    /// </summary>
    static readonly StringBuilder s_lines = new();
}

/// <summary>A world sound player that marks each sound in the combat trace before playing it.</summary>
public sealed class TracedSfx : IWorldSfx
{
    readonly IWorldSfx _inner;

    public TracedSfx(IWorldSfx inner) { _inner = inner; }

    public void Play(string id, Vector3 at, string species = null, bool others = false)
    {
        // Marked before delegating, so the trace line carries the frame of the call.
        CombatTrace.Mark(CombatTrace.Sound, id);
        _inner.Play(id, at, species, others);
    }
}
