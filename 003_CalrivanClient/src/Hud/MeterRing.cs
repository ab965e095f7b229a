using System;
using Godot;
using Calrivan.World.Ports;

namespace Calrivan.Client.Hud;

// The cast popup's clock dial: the hand sweeps one revolution per cycle (1 200 ms unless the fish sets
// its own), over the fish's good/perfect band. Drawn as a Control in the UI layer, in the popup's scale.
public partial class MeterRing : Control
{
    public float Radius { get; }
    /// <summary>Hand, ms of the current revolution; -1 = no hand.</summary>
    public int PhaseMs { get; private set; } = -1;
    public int Filled { get; private set; }
    public int Pips { get; private set; }
    private readonly Label _flash;
    private float _flashLeft;
    // this cast's CatchArc: the rev length, this fish's band, the surge mark. Defaults = the flat arc
    // (cycleMs 1 200, fallback band markers, no surge color).
    public int CycleMs { get; private set; } = 1200;
    public FishBand? Band { get; private set; }
    public bool Surge { get; private set; }

    /// <summary>The CatchArc tension gauge: filled of <see cref="TensionMax"/>, a surge-red dash pip per
    /// tension point, dim beyond. 0/0 = no gauge shown.</summary>
    public int Tension { get; private set; }
    public int TensionMax { get; private set; }

    /// <summary>The grade of the last flash (set by <see cref="Flash(SwingGrade, string)"/>; kept after the
    /// flash fades) — what a test waits on instead of racing the fade.</summary>
    public SwingGrade? Shown { get; private set; }

    /// <summary>The flash text while it's on screen, empty otherwise.</summary>
    public string FlashText => _flash.Visible ? _flash.Text : "";

    private static readonly Color Track = new(0.16f, 0.12f, 0.09f, 0.85f);
    private static readonly Color Rim = new(0.98f, 0.93f, 0.82f, 0.9f);
    private static readonly Color GoodBand = new(0.85f, 0.55f, 0.18f, 1f);
    private static readonly Color PerfectBand = new(1f, 0.88f, 0.45f, 1f);
    private static readonly Color Hand = new(0.99f, 0.96f, 0.88f, 1f);
    private static readonly Color PipOn = new(1f, 0.82f, 0.36f, 1f);
    private static readonly Color PipOff = new(0.45f, 0.38f, 0.3f, 0.8f);
    // surge-red: the CatchArc rim and the tension gauge's hot pips share this hue.
    public static readonly Color SurgeRed = new(0.86f, 0.24f, 0.18f, 1f);
    public const float FlashSeconds = 0.7f;

    /// <summary>A dial of <paramref name="radius"/> px: sized to hold the ring, its rim and the
    /// tension gauge under it; the flash label floats above and takes no clicks.</summary>
    public MeterRing(float radius)
    {
        Radius = radius;
        float thickness = Mathf.Max(5f, radius * 0.22f);
        // The disc spans the radius plus half the ring and the rim on each side; the gauge adds
        // a row of 6 px dashes under it.
        float side = 2f * (radius + thickness + 3f);
        CustomMinimumSize = new Vector2(side, side + 12f);
        MouseFilter = MouseFilterEnum.Ignore;
        _flash = new Label
        {
            Name = "Flash",
            Visible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        _flash.AddThemeConstantOverride("outline_size", 4);
        _flash.AddThemeColorOverride("font_outline_color", new Color(0.1f, 0.07f, 0.05f, 0.9f));
        AddChild(_flash);
    }

    public void SetPhase(int phaseMs)
    {
        // Redraw happens only on a change, and -1 hides the hand.
        if (phaseMs == PhaseMs) return;
        PhaseMs = phaseMs;
        QueueRedraw();
    }

    public void SetPips(int filled, int pips)
    {
        if (filled == Filled && pips == Pips) return;
        // Filled is stored clamped to 0..pips, so SetPips(7, 5) stores 5. Math.Clamp throws if
        // pips is negative.
        Filled = Math.Clamp(filled, 0, pips);
        Pips = pips;
        QueueRedraw();
    }

    /// <summary>This cast's CatchArc (the rev length, this fish's band, the surge mark) — what the ring's drawn as.
    /// The cycle is kept at least 1 ms.</summary>
    public void SetFish(int cycleMs, FishBand band, bool surge)
    {
        if (cycleMs == CycleMs && Band == band && surge == Surge) return;
        // The cycle is a divisor in AngleOf, so it is kept at 1 ms or more.
        int c = Math.Max(1, cycleMs);
        CycleMs = c;
        Band = band;
        Surge = surge;
        QueueRedraw();
    }

    /// <summary>No fish on the hand (fresh cast popup): the default track, no band, no surge color, no gauge.</summary>
    public void ClearFish()
    {
        if (Band is null && CycleMs == 1200 && !Surge && TensionMax == 0) return;
        CycleMs = 1200;
        Band = null;
        Surge = false;
        Tension = 0;
        TensionMax = 0;
        QueueRedraw();
    }

    /// <summary>The tension gauge: <paramref name="tension"/> of <paramref name="max"/> surge-red dash pips.</summary>
    public void SetTension(int tension, int max)
    {
        if (tension == Tension && max == TensionMax) return;
        // Tension is stored clamped to 0..max, and a negative max makes Math.Clamp throw.
        Tension = Math.Clamp(tension, 0, max);
        TensionMax = max;
        QueueRedraw();
    }

    /// <summary>The per-swing flash over the disc, colored by grade (cream for normal, gold for perfect).</summary>
    public void Flash(SwingGrade grade, string text) => Flash(grade, text, grade switch
    {
        SwingGrade.Good => new Color(0.98f, 0.9f, 0.75f, 1f),
        SwingGrade.Perfect => PerfectBand,
        _ => new Color(0.85f, 0.78f, 0.7f, 1f),
    });

    /// <summary>The flash with an explicit <paramref name="color"/>, for lines that don't use the
    /// per-<see cref="SwingGrade"/> palette.</summary>
    public void Flash(SwingGrade grade, string text, Color color)
    {
        Shown = grade;
        _flash.Text = text;
        _flash.AddThemeColorOverride("font_color", color);
        _flash.Visible = true;
        // A new flash mid-fade restarts the full 0.7 s.
        _flashLeft = FlashSeconds;
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        // After expiry nothing runs. The frame that crosses zero still hides the label and
        // redraws, so the Perfect scale settles back to 1.
        if (_flashLeft <= 0f) return;
        _flashLeft -= (float)delta;
        // the flash floats a few px above the dial and fades out over its last 0.28 s — placed each frame
        // from the label's own combined minimum size
        var ms = _flash.GetCombinedMinimumSize();
        _flash.Size = ms;
        // The label rises 10 px over the flash: it starts 4 px above the dial and ends 14 px above
        // it.
        _flash.Position = new Vector2(Size.X / 2f - ms.X / 2f, -ms.Y - 4f - 10f * (1f - _flashLeft / FlashSeconds));
        // Alpha stays at 1 until 0.28 s remain, then fades linearly. With 0.14 s left it is 0.5.
        _flash.Modulate = new Color(1, 1, 1, Mathf.Clamp(_flashLeft / 0.28f, 0f, 1f));
        if (_flashLeft <= 0f)
        {
            _flash.Visible = false;
        }
        QueueRedraw();
    }

    // the band fallbacks are on the default 1 200 ms arc (good 720–1 080 ms, perfect 840–960 ms);
    // AngleOf(ms, cycleMs) is the CatchArc's (the rev length).
    public static float AngleOf(int ms) => AngleOf(ms, 1200);
    /// <summary>
    /// Angle in radians with 0 ms at 12 o'clock, running clockwise because Godot's y axis points
    /// down. For example, 300 ms of 1 200 gives -π/2 + τ·0.25 = 0, which is 3 o'clock.
    /// </summary>
    public static float AngleOf(int ms, int cycleMs) => -Mathf.Pi / 2f + Mathf.Tau * ms / cycleMs;

    public override void _Draw()
    {
        var c = Size / 2f;
        float r = Radius;
        // The ring is at least 5 px thick. At r 40 it is 8.8 px.
        float thickness = Mathf.Max(5f, r * 0.22f);
        // on a Perfect flash the disc knocks out to ~1.08× then eases back over the flash (the Control
        // pivots at its top-left, so the draw radius is scaled around `c` instead)
        float scale = _flashLeft > 0f && Shown == SwingGrade.Perfect
            ? 1f + 0.08f * (_flashLeft / FlashSeconds)
            : 1f;
        // one circular disc with its track; the bands mark the hit window, 12 o'clock is 0 ms
        DrawCircle(c, r * scale + thickness * 0.5f + 1.5f, Track);
        DrawArc(c, r * scale, 0, Mathf.Tau, 48, Surge ? SurgeRed : new Color(0.3f, 0.24f, 0.18f, 1f), thickness);
        if (Band is { } fb)
        {
            DrawArc(c, r * scale, AngleOf(fb.CenterMs - fb.GoodHalfMs, CycleMs),
                AngleOf(fb.CenterMs + fb.GoodHalfMs, CycleMs), 16, GoodBand, thickness);
            DrawArc(c, r * scale, AngleOf(fb.CenterMs - fb.PerfectHalfMs, CycleMs),
                AngleOf(fb.CenterMs + fb.PerfectHalfMs, CycleMs), 8, PerfectBand, thickness + 2f);
        }
        else
        {
            DrawArc(c, r * scale, AngleOf(720), AngleOf(1080), 16, GoodBand, thickness);
            DrawArc(c, r * scale, AngleOf(840), AngleOf(960), 8, PerfectBand, thickness + 2f);
        }
        // face edge: a thin cream rim, or a thicker surge-red one while the surge is on
        DrawArc(c, r * scale + thickness * 0.5f + 1f, 0, Mathf.Tau, 48, Surge ? SurgeRed : Rim, Surge ? 2.5f : 1.5f);
        if (PhaseMs >= 0)
        {
            float a = AngleOf(PhaseMs, CycleMs);
            // The hand runs from 45% of the radius out to the track's outer edge.
            var tip = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (r + thickness * 0.5f);
            DrawLine(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (r * 0.45f), tip, Hand, 3f);
            DrawCircle(tip, 3.5f, Hand);
        }
        // the tension gauge: surge-red dash pips
        if (TensionMax > 0)
        {
            float stepX = 8f;
            // The dashes are centered under the dial, 8 px apart. For example, max 5 puts them
            // from c.X - 16 to c.X + 16.
            float x0 = c.X - stepX * (TensionMax - 1) / 2f;
            for (int i = 0; i < TensionMax; i++)
            {
                var p = new Vector2(x0 + stepX * i, c.Y + r + thickness + 5f);
                DrawLine(p - new Vector2(0f, 3f), p + new Vector2(0f, 3f),
                    i < Tension ? SurgeRed : PipOff, 2.5f);
            }
        }
        // the mini score pips
        if (Pips <= 0) return;
        // Spacing is capped at 7 px, and Max(1, …) keeps a single pip from dividing by zero. For
        // example, r 20 with 5 pips gives 26 / 4 = 6.5 px.
        float spacing = Math.Min(7f, r * 1.3f / Math.Max(1, Pips - 1));
        float x0p = c.X - spacing * (Pips - 1) / 2f;
        // When the tension gauge is shown, the score pips sit 3 px higher.
        float y = TensionMax > 0 ? c.Y - 3f : c.Y;
        for (int i = 0; i < Pips; i++)
            DrawCircle(new Vector2(x0p + spacing * i, y), Math.Min(2.6f, spacing * 0.4f), i < Filled ? PipOn : PipOff);
    }
}
