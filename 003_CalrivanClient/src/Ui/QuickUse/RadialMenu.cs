using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Ui.QuickUse;

/// <summary>
/// The quick-use wheel — a held-button radial menu.
/// While it is open, the mouse direction or the right stick aims at a segment. Pressing on a
/// segment that opens a sub-ring steps into it, and releasing the held button uses the aimed
/// supply. Each plate carries its item's own <c>Icon</c> glyph, with its count beside it.
///
/// <para><b>Composition:</b> the segments and their use come from the <see cref="IQuickUseSource"/>,
/// the open state is reported to the <see cref="UiInputMode"/>, and Escape cancels through the
/// <see cref="IEscapeHierarchy"/> — all constructor-injected.</para>
/// </summary>
public partial class RadialMenu : Control
{
    /// <summary>Ring radius in pixels at the reference font size — scaled with the font.</summary>
    public const float RingRadius = 112f;
    /// <summary>
    /// Scaled the same way as RingRadius, so plates keep their size relative to the ring.
    /// </summary>
    private const float PlateRadius = 30f;

    private readonly IQuickUseSource _source;
    private readonly ILocalizer _text;
    private readonly IEscapeHierarchy _escape;
    private readonly UiInputMode? _mode;
    /// <summary>
    /// Stack of ring ids, outermost first. Open pushes the top ring, so it is empty only while the
    /// wheel is closed.
    /// </summary>
    private readonly List<string> _rings = new();

    /// <summary>Whether the wheel is showing.</summary>
    public bool IsOpen => Visible;

    /// <summary>The innermost open ring; the top ring is the empty string.</summary>
    public string CurrentRing => _rings.Count > 0 ? _rings[^1] : "";

    /// <summary>The segments <see cref="CurrentRing"/> shows — live from the source, never snapshotted.</summary>
    public IReadOnlyList<QuickUseEntry> Segments => _source.Ring(CurrentRing);

    /// <summary>The aimed segment, or -1 in the dead zone.</summary>
    public int Highlight { get; private set; } = -1;
    /// <summary>
    /// The bounds check is needed because Segments is read live. The source can shrink a ring while
    /// Highlight still holds an older index.
    /// </summary>
    public QuickUseEntry? Highlighted
        => Highlight >= 0 && Highlight < Segments.Count ? Segments[Highlight] : null;

    /// <summary>Fires when a supply is used.</summary>
    public event Action<QuickUseEntry>? Used;

    public RadialMenu(
        IQuickUseSource source,
        ILocalizer text,
        IEscapeHierarchy escape,
        UiInputMode? mode)
    {
        _source = source;
        _text = text;
        _escape = escape;
        _mode = mode;
        Name = "Radial";
        Visible = false;
        // The wheel takes no GUI mouse events. Aiming comes through _Input, so controls beneath
        // keep their hover and clicks.
        MouseFilter = MouseFilterEnum.Ignore;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Segments are never snapshotted, so a change in the source only needs a repaint.
        _source.Changed += QueueRedraw;
    }

    /// <summary>Whether the radial's button is still held; once it answers false while the wheel is
    /// open, the aimed segment is confirmed.</summary>
    public Func<bool>? Held { get; set; }

    /// <summary>Open on the top ring with nothing aimed; Escape cancels while it is open.</summary>
    public void Open()
    {
        // Without this guard, a second Open would push Cancel onto the escape hierarchy twice.
        if (IsOpen) return;
        _rings.Clear();
        // The top ring's id is the empty string, which CurrentRing and the title lookup rely on.
        _rings.Add("");
        // Clears the stick so a reading left from the last session cannot mix with the first new
        // axis event.
        _stick = Vector2.Zero;
        Highlight = -1;
        Visible = true;
        if (_mode != null) _mode.RadialOpen = true;
        _escape?.Push(Cancel);
        QueueRedraw();
    }

    /// <summary>Point at a direction (normalised; screen-down positive) — the hover/stick seam.</summary>
    public void Point(float x, float y)
    {
        // The 0.4 is the same threshold the mouse path checks before it calls in.
        int index = RadialMath.SegmentAt(x, y, Segments.Count, 0.4f);
        // Skips the repaint when the aim has not moved to another segment.
        if (index == Highlight) return;
        Highlight = index;
        QueueRedraw();
    }

    /// <summary>Step INTO the aimed segment when it opens a sub-ring.
    /// Returns whether the ring changed.</summary>
    public bool EnterRing()
    {
        var segment = Highlighted;
        if (segment is null || !segment.OpensRing) return false;
        _rings.Add(segment.Ring);
        // The old index belongs to the outer ring, so aiming restarts from nothing in the new
        // ring.
        Highlight = -1;
        // Stick aiming in the new ring starts from the next axis event, not from the reading that
        // chose the sub-ring.
        _stick = Vector2.Zero;
        QueueRedraw();
        return true;
    }

    /// <summary>Close the wheel and use the aimed supply when it is ready. Returns the used entry,
    /// or null when nothing ready was aimed or the use was refused.</summary>
    public QuickUseEntry? Confirm()
    {
        // Read the aim first, because Close resets Highlight and clears the ring stack.
        var segment = Highlighted;
        // The wheel closes whether or not the use goes through.
        Close();
        if (segment is null || !segment.Ready) return null;
        // The source may refuse the use. Used fires only when it accepts.
        if (!_source.Use(segment.Id)) return null;
        Used?.Invoke(segment);
        return segment;
    }

    /// <summary>Cancel — the Escape handler. The source is never touched.</summary>
    public void Cancel() => Close();

    private void Close()
    {
        // Confirm (from release) and Cancel (from Escape) can both reach here, so closing must be
        // idempotent.
        if (!IsOpen) return;
        Visible = false;
        Highlight = -1;
        _rings.Clear();
        if (_mode != null) _mode.RadialOpen = false;
        _escape?.Remove(Cancel);
    }

    /// <inheritdoc/>
    public override void _Process(double delta)
    {
        // Release-to-use: the delegate answers "is the radial button still held".
        if (IsOpen && Held is not null && !Held()) Confirm();
    }

    /// <summary>
    /// The right stick's last reading. The stick or the mouse (outside the dead zone) aims; a press
    /// of the pad's A button or the left mouse button steps into the aimed sub-ring.
    /// </summary>
    private Vector2 _stick;

    public override void _Input(InputEvent @event)
    {
        if (!IsOpen) return;
        if (@event is InputEventJoypadMotion motion)
        {
            // Each axis event carries one axis, so the other component is kept from earlier
            // events. Axes other than the right stick are ignored.
            if (motion.Axis == JoyAxis.RightX) _stick.X = motion.AxisValue;
            else if (motion.Axis == JoyAxis.RightY) _stick.Y = motion.AxisValue;
            else return;
            Point(_stick.X, _stick.Y);
            return;
        }
        if (@event is InputEventMouseMotion mouse)
        {
            // The direction is in ring radii. For example, a cursor 56 px from centre with a 112
            // px ring gives a length of 0.5.
            Vector2 direction = (mouse.Position - Centre) / Scaled(RingRadius);
            // Inside the dead zone (within 44.8 px at a 112 px ring) the mouse leaves the current
            // aim as it is.
            if (!(direction.Length() >= 0.4f)) return;
            Point(direction.X, direction.Y);
            return;
        }
        bool releaseOverSegment =
            @event is InputEventJoypadButton { ButtonIndex: JoyButton.A, Pressed: true }
            || @event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true };
        // Only presses count. A release, or any other event, falls through untouched.
        if (!releaseOverSegment) return;
        EnterRing();
        // Marked handled even when the segment opens no sub-ring, so the press never reaches
        // controls under the wheel.
        GetViewport().SetInputAsHandled();
    }

    // --- drawing: colours come from the theme's Tokens, with fallbacks ---

    private Vector2 Centre => Size / 2f;

    /// <summary>A pixel figure scaled by the theme's default font size against a 16-pixel base,
    /// never below half.</summary>
    private float Scaled(float pixels) => pixels * Math.Max(0.5f, GetThemeDefaultFontSize() / 16f);

    private Color Token(string name, Color fallback)
    {
        // Token names use hyphens and theme keys use underscores, so "paper-sunken" is looked up
        // as "paper_sunken" under the "Tokens" type.
        string key = name.Replace('-', '_');
        return HasThemeColor(key, "Tokens") ? GetThemeColor(key, "Tokens") : fallback;
    }

    public override void _Draw()
    {
        if (!IsOpen) return;
        Font font = GetThemeDefaultFont();
        // With Scaled, a font size of 24 gives a 168 px ring. A font size of 6 is held at half,
        // giving 56 px.
        float ring = Scaled(RingRadius);
        float plate = Scaled(PlateRadius);
        Color wood = Token("wood", new Color(0.48f, 0.31f, 0.18f));
        Color paper = Token("paper", new Color(0.96f, 0.91f, 0.80f));

        // This draws the concentric backing. At scale 1 the wood rim is 152 px, the paper disc 147
        // px and the sunken hub 76 px. The 10, 5 and 6 px offsets are not scaled.
        DrawCircle(Centre, ring + plate + 10f, wood);
        DrawCircle(Centre, ring + plate + 5f, paper with { A = 0.94f });
        DrawCircle(Centre, ring - plate - 6f, Token("paper-sunken", new Color(0.89f, 0.81f, 0.65f)));

        Color ink = Token("ink", Colors.Black);
        IReadOnlyList<QuickUseEntry> segments = Segments;
        for (int i = 0; i < segments.Count; i++)
        {
            QuickUseEntry entry = segments[i];
            (float x, float y) = RadialMath.Direction(i, segments.Count);
            Vector2 at = Centre + new Vector2(x, y) * ring;
            bool aimed = i == Highlight;
            DrawCircle(at, aimed ? plate + 4f : plate, aimed ? paper : Token("paper-sunken", Colors.Tan));
            DrawArc(at, aimed ? plate + 4f : plate, 0, Mathf.Tau, 40,
                aimed ? Token("focus-ring", Colors.Gold) : Token("wood-line", Colors.SaddleBrown),
                aimed ? 3f : 1.5f, true);

            // Sub-ring segments stay inked even when not ready, because entering a ring does not
            // need Ready.
            Color tint = entry.Ready || entry.OpensRing ? ink : Token("ink-disabled", Colors.Gray);
            // Glyph size is 90% of the plate radius, for example 27 at a 30 px plate.
            int number = (int)(plate * 0.9f);
            float width = font.GetStringSize(entry.Icon, HorizontalAlignment.Left, -1f, number).X;
            DrawString(font, at + new Vector2(-width / 2f, number * 0.36f), entry.Icon,
                HorizontalAlignment.Left, -1f, number, tint);
            // A negative count draws no number.
            if (entry.Count >= 0)
            {
                // The item's quantity rides WITH the icon: count in ink on a paper halo at the
                // plate's corner, so it clears the icon.
                string count = entry.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
                int countSize = (int)(plate * 0.5f);
                float countWidth = font.GetStringSize(count, HorizontalAlignment.Left, -1f, countSize).X;
                // The count's right edge sits 0.7 plate right of the centre, with its baseline
                // 0.95 plate below.
                Vector2 label = at + new Vector2(plate * 0.7f - countWidth, plate * 0.95f);
                // The outline goes first so the paper halo lies under the digits.
                DrawStringOutline(font, label, count, HorizontalAlignment.Left, -1f, countSize, 4, paper);
                DrawString(font, label, count, HorizontalAlignment.Left, -1f, countSize, ink);
            }
            if (entry.OpensRing)
            {
                // A sub-ring marker, drawn beyond the plate.
                DrawCircle(at + new Vector2(x, y) * (plate + 6f), 3.5f, Token("wood", Colors.SaddleBrown));
            }
        }

        // The title names the aimed segment, or the current ring when nothing is aimed.
        QuickUseEntry? aim = Highlighted;
        string title = aim is not null
            ? _text.Get(aim.LabelKey)
            : _text.Get(CurrentRing.Length == 0 ? "ui.radial.title" : "ui.radial.ring." + CurrentRing);
        int titleSize = GetThemeDefaultFontSize();
        float titleWidth = font.GetStringSize(title, HorizontalAlignment.Left, -1f, titleSize).X;
        DrawString(font, Centre + new Vector2(-titleWidth / 2f, titleSize * 0.35f), title,
            HorizontalAlignment.Left, -1f, titleSize, ink);
    }
}
