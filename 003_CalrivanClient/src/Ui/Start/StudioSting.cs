/*
 * Synthesizes a short studio sound in code and plays it through Godot's Master bus, then removes
 * its own node. Setup creates the generator and starts playback. Each frame, the buffer is topped
 * up with mono samples that are copied to both channels. Each sample is a bass swell plus a bell
 * chime plus a crackle, and the crackle is the only part that keeps state between samples. Calling
 * FadeOut ramps the gain to silence over FadeOutS.
 */
using Godot;

namespace Calrivan.Client.Ui.Start;

/// <summary>Studio sting, procedural rather than a wav: a low felted swell, a warm bell
/// chime, and a little dusty vinyl crackle. The AudioStreamGenerator lets Godot
/// synthesize it in code.</summary>
public sealed partial class StudioSting : AudioStreamPlayer
{
    public const int    MixRateHz  = 44100;
    public const float  BufferS    = 0.25f;
    public const float  VolumeDbAll = -10f;
    public const float  SwellPeakS = 1.2f;
    public const float  EndS       = 4.2f;
    public const float  SwellHz    = 55f;    // a1
    public const float  ChimeHz    = 659.25f; // e5
    public const float  ChimeDecayS = 1.1f;
    public const float  CrackleStartS = 0.2f;
    public const float  CrackleEndS   = 2.4f;
    public const float  CracklePerS   = 26f;
    public const float  FadeOutS      = 0.25f;

    /// <summary>
    /// The fixed seed makes the crackle pattern the same on every run.
    /// </summary>
    private readonly System.Random _random = new(20261020);
    private AudioStreamGeneratorPlayback? _playback;
    private long  _frame;
    private float _pop;
    private float _popTone;
    private float _fadeFrom = -1f;

    public override void _Ready()
    {
        Bus = "Master";
        VolumeDb = VolumeDbAll;
        Stream = new AudioStreamGenerator { MixRate = MixRateHz, BufferLength = BufferS };
        // Play must come before GetStreamPlayback, because the generator playback exists only once
        // the stream is playing.
        Play();
        _playback = GetStreamPlayback() as AudioStreamGeneratorPlayback;
        Fill();
    }

    public override void _Process(double delta) => Fill();

    public void FadeOut() => _fadeFrom = _frame / (float)MixRateHz;

    private void Fill()
    {
        if (_playback is null) return;
        int frames = _playback.GetFramesAvailable();
        for (int i = 0; i < frames; i++)
        {
            float t = _frame++ / (float)MixRateHz;
            float s = t < EndS ? Sample(t) : 0f;
            // Gain falls linearly from the fade start, so a fade called at 2.0 s gives a gain of
            // 0.6 at 2.1 s.
            if (_fadeFrom >= 0f) s *= Mathf.Clamp(1f - (t - _fadeFrom) / FadeOutS, 0f, 1f);
            _playback.PushFrame(new Vector2(s, s));
        }
        // The node frees itself once the clock passes 4.45 s, leaving a quarter second of silence
        // after the sound ends.
        if (_frame / (float)MixRateHz > EndS + 0.25f) QueueFree();
    }

    private float Sample(float t)
        => Swell(t) + Crackle(t) + Chime(t - ChimeDecayS);

    private static float Swell(float t)
    {
        // The swell rises as a square of time up to its peak at 1.2 s (0.25 at 0.6 s), then decays
        // exponentially.
        float rise = t < SwellPeakS ? Mathf.Pow(t / SwellPeakS, 2f) : Mathf.Exp(-(t - SwellPeakS) * 1.3f);
        float w = Mathf.Sin(2f * Mathf.Pi * SwellHz * t) + 0.5f * Mathf.Sin(2f * Mathf.Pi * SwellHz * 1.5f * t);
        return 0.35f * rise * w;
    }

    private float Crackle(float t)
    {
        if (t is < CrackleStartS or > CrackleEndS) return 0f;
        float env = Mathf.Sin(Mathf.Pi * (t - CrackleStartS) / (CrackleEndS - CrackleStartS));
        // The chance of a pop on each frame is 26·env/44100, which gives about 26 pops per second
        // at the envelope peak of 1.3 s.
        if (_random.NextDouble() < CracklePerS * env / MixRateHz)
            _pop = 0.5f + 0.5f * (float)_random.NextDouble();
        _pop *= 0.996f;
        float white = (float)(_random.NextDouble() * 2 - 1) * _pop;
        // A one-pole low-pass smooths the decaying noise into a duller tick.
        _popTone += 0.25f * (white - _popTone);
        return 0.22f * _popTone;
    }

    private static float Chime(float t)
    {
        if (t < 0f) return 0f;
        // The chime has a linear attack of 10 ms and then decays exponentially.
        float env = Mathf.Min(1f, t / 0.010f) * Mathf.Exp(-t / ChimeDecayS * 3f);
        float w = Mathf.Sin(2f * Mathf.Pi * ChimeHz * t)
                + 0.30f * Mathf.Sin(2f * Mathf.Pi * ChimeHz * 2f * t)
                + 0.12f * Mathf.Sin(2f * Mathf.Pi * ChimeHz * 3.01f * t);
        return 0.26f * env * w;
    }
}
