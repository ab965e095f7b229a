/*
 * The quick-use radial menu, which draws the current ring's entries as plates around the screen
 * centre and moves a highlight with the right stick or the mouse. Open pushes Cancel onto the
 * escape hierarchy and sets the input mode's RadialOpen flag, and Close undoes both. _rings is a
 * stack of ring keys: EnterRing pushes a key and CurrentRing reads the top. Segments queries the
 * source again on every access. _Process confirms the highlighted entry as soon as Held reports
 * false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.UiShell.Radial;

/// <summary>The quick-use menu: entries on a circle around the screen centre, with nested rings.</summary>
public partial class RadialMenu : Godot.Control
{
    /// <summary>
    /// Both radii are in unscaled pixels and go through Scaled before drawing; RingRadius runs from
    /// the centre to each plate's centre.
    /// </summary>
    public const float RingRadius = 112f;
    private const float PlateRadius = 30f;
    private readonly IQuickUseSource _source;
    private readonly ILocalizer _text;
    private readonly IEscapeHierarchy _escape;
    private readonly UiInputMode _mode;
    /// <summary>Rings opened from parents; trailing name is a ring key.</summary>
    private readonly List<string> _rings = new();
    /// <summary>
    /// Each joypad motion event carries only one axis, so the last X and Y are kept here and
    /// combined on every event.
    /// </summary>
    private Vector2 _stick;

    public RadialMenu(IQuickUseSource source, ILocalizer text, IEscapeHierarchy escape, UiInputMode mode)
    {
        _source = source;
        _text = text;
        _escape = escape;
        _mode = mode;
        Name = "Radial";
        Visible = false;
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Redraws whenever the source changes, so counts and readiness stay current while the menu
        // is open.
        _source.Changed += QueueRedraw;
    }

    /// <summary>
    /// When this is null the menu never confirms by itself and only closes through Cancel or an
    /// explicit Confirm.
    /// </summary>
    public Func<bool> Held { get; set; }

    public event System.Action<QuickUseEntry> Used;

    public bool IsOpen
    {
        get
        {
            return Visible;
        }
    }

    public string CurrentRing
    {
        get
        {
            return _rings.Count == 0 ? "" : _rings[^1];
        }
    }

    public IReadOnlyList<QuickUseEntry> Segments { get => _source.Ring(CurrentRing); }

    public int Highlight { get; private set; } = -1;

    public QuickUseEntry Highlighted
    {
        get
        {
            // The bounds check covers both -1 (no highlight) and a ring that shrank after
            // Highlight was set.
            return Highlight < 0 || Highlight >= Segments.Count ? null : Segments[Highlight];
        }
    }

    public void Open()
    {
        if (IsOpen)
        {
            return;
        }

        _rings.Clear();
        // The empty string is the root ring key, the same value CurrentRing returns when the stack
        // is empty.
        _rings.Add("");
        _stick = Vector2.Zero;
        Highlight = -1;
        Visible = true;
        if (_mode is not null)
        {
            _mode.RadialOpen = true;
        }

        // Close removes this same method-group delegate, which compares equal by target and
        // method.
        _escape?.Push(Cancel);
        QueueRedraw();
    }

    /// <summary>x,y in [-1,1] relative to the screen centre (-Y is up).</summary>
    public void Point(float x, float y)
    {
        // 0.4 is the same radius that the mouse path uses as its dead centre.
        var i = RadialMath.SegmentAt(x, y, Segments.Count, 0.4f);
        if (i == Highlight)
        {
            return;
        }

        Highlight = i;
        QueueRedraw();
    }

    /// <summary>Go into the highlighted entry's own ring. Used by Gamepad and by the mouse alike.</summary>
    public bool EnterRing()
    {
        var entry = Highlighted;
        if (entry is null || !entry.OpensRing)
        {
            return false;
        }

        _rings.Add(entry.Ring);
        // The highlight and stick are reset so an index from the parent ring doesn't carry over
        // into the child ring's entries.
        Highlight = -1;
        _stick = Vector2.Zero;
        QueueRedraw();
        return true;
    }

    /// <summary>Apply the highlighted entry and close in one tick. Returns what was used, for the caller to act on.</summary>
    public QuickUseEntry Confirm()
    {
        var entry = Highlighted;
        // The entry is captured before Close, because Close resets Highlight and Highlighted would
        // then be null. The menu closes even if the entry is missing, not ready, or refused by the
        // source.
        Close();
        if (entry is null || !entry.Ready || !_source.Use(entry.Id))
        {
            return null;
        }

        Used?.Invoke(entry);
        return entry;
    }

    public void Cancel()
    {
        Close();
    }

    private void Close()
    {
        // This guard lets Cancel run harmlessly after Confirm has already closed the menu.
        if (!IsOpen)
        {
            return;
        }

        Visible = false;
        Highlight = -1;
        _rings.Clear();
        if (_mode is not null)
        {
            _mode.RadialOpen = false;
        }

        _escape?.Remove(Cancel);
    }

    public override void _Process(double delta)
    {
        if (IsOpen && Held is not null && !Held())
        {
            Confirm();
        }
    }

    public override void _Input(InputEvent @event)
    {
        if (!IsOpen)
        {
            return;
        }

        switch (@event)
        {
            case InputEventJoypadMotion { Axis: JoyAxis.RightX } motion:
                _stick.X = motion.AxisValue;
                Point(_stick.X, _stick.Y);
                return;
            case InputEventJoypadMotion { Axis: JoyAxis.RightY } motion:
                _stick.Y = motion.AxisValue;
                Point(_stick.X, _stick.Y);
                return;
            case InputEventMouseMotion mouse:
                // The offset is measured in ring radii: at scale 1, a cursor 56px right of centre
                // gives (0.5, 0) and selects, while one at 40px gives 0.36 and keeps the current
                // highlight.
                var offset = (mouse.Position - Centre) / Scaled(RingRadius);
                if (offset.Length() < 0.4f)
                {
                    return; // dead centre - neither stick nor mouse has chosen yet
                }

                Point(offset.X, offset.Y);
                return;
            case InputEventJoypadButton { ButtonIndex: JoyButton.A, Pressed: true }:
            case InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true }:
                EnterRing();
                // The click is marked handled even when EnterRing finds no ring to open, so it
                // doesn't reach controls underneath.
                GetViewport().SetInputAsHandled();
                return;
        }
    }

    private Vector2 Centre
    {
        get
        {
            return Size / 2f;
        }
    }

    private float Scaled(float pixels)
    {
        // Font size 24 gives a scale of 1.5 (a 168px ring), while font size 6 would give 0.375 and
        // is clamped to 0.5.
        return pixels * System.Math.Max(0.5f, GetThemeDefaultFontSize() / 16f);
    }

    /// <summary>A palette colour by token name, falling back to <paramref name="fallback"/> when not provided.</summary>
    private Color Token(string name, Color fallback)
    {
        // For example, "paper-sunken" is looked up as "paper_sunken" under the "Tokens" theme
        // type.
        var key = name.Replace('-', '_');
        return HasThemeColor(key, "Tokens") ? GetThemeColor(key, "Tokens") : fallback;
    }

    public override void _Draw()
    {
        if (!IsOpen)
        {
            return;
        }

        var font = GetThemeDefaultFont();
        var ring = Scaled(RingRadius);
        var r = Scaled(PlateRadius);
        var plateFill = Token("paper", new Color(0.96f, 0.91f, 0.8f, 1f));

        // The wood rim extends 10px past the plates and the translucent paper disc 5px past them.
        // The sunken inner disc stops 6px short of the plates, leaving a band behind them.
        DrawCircle(Centre, ring + r + 10f, Token("wood", new Color(0.48f, 0.31f, 0.18f, 1f)));
        var disc = plateFill;
        disc.A = 0.94f;
        DrawCircle(Centre, ring + r + 5f, disc);
        DrawCircle(Centre, ring - r - 6f, Token("paper-sunken", new Color(0.89f, 0.81f, 0.65f, 1f)));

        var ink = Token("ink", Colors.Black);
        var segments = Segments;
        for (int i = 0; i < segments.Count; i++)
        {
            var e = segments[i];
            var (cos, sin) = RadialMath.Direction(i, segments.Count);
            var at = Centre + new Vector2(cos, sin) * ring;
            var lit = i == Highlight;
            DrawCircle(at, lit ? r + 4 : r, lit ? plateFill : Token("paper-sunken", Colors.Tan));
            DrawArc(at, lit ? r + 4 : r, 0f, Mathf.Tau, 40, lit ? Token("focus-ring", Colors.Gold) : Token("wood-line", Colors.SaddleBrown), lit ? 3 : 1.5f, true);
            // Entries that open a ring stay fully inked even when not ready, because entering a
            // ring does not depend on Ready.
            var ghosted = !e.Ready && !e.OpensRing;
            var colour = ghosted ? Token("ink-disabled", Colors.Gray) : ink;
            var size = (int)(r * 0.9f);
            var width = font.GetStringSize(e.Icon, HorizontalAlignment.Left, -1, size).X;
            DrawString(font, at + new Vector2(-width / 2f, size * .36f), e.Icon, HorizontalAlignment.Left, -1, size, colour);
            // A negative Count draws no badge.
            if (e.Count >= 0)
            {
                var digits = e.Count.ToString(CultureInfo.InvariantCulture);
                var digitSize = (int)(r * 0.5f);
                var digitWidth = font.GetStringSize(digits, HorizontalAlignment.Left, -1, digitSize).X;
                // The badge is right-aligned to 0.7r right of the plate centre and sits near its
                // bottom, outlined in the plate colour so it reads over the plate.
                var place = at + new Vector2(r * 0.7f - digitWidth, r * 0.95f);
                DrawStringOutline(font, place, digits, HorizontalAlignment.Left, -1, digitSize, 4, plateFill);
                DrawString(font, place, digits, HorizontalAlignment.Left, -1, digitSize, ink);
            }

            // nested rings mark the segment that opens one
            if (e.OpensRing)
            {
                // The marker dot sits just outside the plate rim, in the direction pointing away
                // from the centre.
                DrawCircle(at + new Vector2(cos, sin) * (r + 6), 3.5f, Token("wood", Colors.SaddleBrown));
            }
        }

        var centreEntry = Highlighted;
        // The title comes from the highlighted entry's label first, then the root title, then a
        // per-ring key such as "ui.radial.ring." plus the ring name.
        var title = centreEntry is not null ? _text.Get(centreEntry.LabelKey)
            : CurrentRing.Length == 0 ? _text.Get("ui.radial.title") : _text.Get("ui.radial.ring." + CurrentRing);
        var bodySize = GetThemeDefaultFontSize();
        var titleWidth = font.GetStringSize(title, HorizontalAlignment.Left, -1, bodySize).X;
        DrawString(font, Centre + new Vector2(-titleWidth / 2f, bodySize * .35f), title, HorizontalAlignment.Left, -1, bodySize, ink);
    }
}
