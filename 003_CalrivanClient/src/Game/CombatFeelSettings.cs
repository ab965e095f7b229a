using Calrivan.Client.WorldRendering.Camera;

namespace Calrivan.Client.Game;

/// <summary>
/// Settings for the combat-feel layers (debt.md #100-#102 and its UX pass) - the hitstop pause
/// ("Hit Freeze"), the PERFECT GUARD letters, the weapon-trail after-images, and the strike-flash
/// overlay - plus the UI-audit additions: damage numbers, the directional camera kick (and the lead
/// style that is its sibling), all-ground-telegraph mode, the threat-edge ring, hold-to-charge, the
/// hitstop profile, controller rumble, and the aim aids. Together they make a hit feel like a hit and
/// a parry feel like a parry.
/// </summary>
public sealed record CombatFeelSettings
{
    /// <summary>
    /// StrikeOverlay is the only one of the four that starts off. Every setting not named here
    /// takes the constructor body's default.
    /// </summary>
    public static CombatFeelSettings Default { get; } = new(
        Hitstop: true,
        PerfectGuardText: true,
        WeaponTrails: true,
        StrikeOverlay: false);

    /// <summary>The faintest the aim indicator may be drawn.</summary>
    public const float MinAimOpacity = 0.2f;

    /// <summary>
    /// Only four settings are constructor parameters. Every other setting takes its default in this
    /// body, so Default and any new(...) start from the same values. The rest are changed through
    /// with.
    /// </summary>
    public CombatFeelSettings(
        bool Hitstop,
        bool PerfectGuardText,
        bool WeaponTrails,
        bool StrikeOverlay)
    {
        this.Hitstop = Hitstop;
        this.PerfectGuardText = PerfectGuardText;
        this.WeaponTrails = WeaponTrails;
        this.StrikeOverlay = StrikeOverlay;
        // AllGroundTelegraphs, AimPreview and AimLook are never assigned here. The two flags start
        // false and AimLook starts at its enum's zero value.
        DamageNumbers = true;
        CameraKick = true;
        ThreatEdges = true;
        HoldToHeavy = true;
        // Hitstop is the master switch over this profile, so Weighty only takes effect while
        // Hitstop is on.
        HitstopProfile = HitstopProfile.Weighty;
        Rumble = true;
        // 1 is full strength within 0..1. It only applies while Rumble is on.
        RumbleStrength = 1f;
        CameraLead = CameraLead.Light;
        AimIndicator = true;
        // Starts at the top of the MinAimOpacity..1 range (0.2..1), so the indicator draws fully
        // opaque.
        AimOpacity = 1f;
        GameCursor = true;
        // Aim assist starts off, leaving the precise aim. The type is written with its full
        // namespace because the property carries the same name.
        AimAssist = Calrivan.ClientCore.AimAssist.Off;
    }

    /// <summary>
    /// Master switch for the hitstop pause - a brief freeze of the whole scene on a landed hit, which is
    /// what makes a strike feel weighty rather than a flash. The length (and whether it is hitstop or
    /// slow-motion) follows <see cref="HitstopProfile"/>.
    /// </summary>
    public bool Hitstop { get; init; }

    /// <summary>Show the arcade "PERFECT GUARD" letters on a perfect guard.</summary>
    public bool PerfectGuardText { get; init; }

    /// <summary>Show the blade's after-image sweep while it is swinging.</summary>
    public bool WeaponTrails { get; init; }

    /// <summary>Show the brief strike-flash screen glow on a landed hit (off by default - subtle but a touch busy).</summary>
    public bool StrikeOverlay { get; init; }

    /// <summary>
    /// Pop a floating number over the sprite on a landed hit (UI-audit Phase 3 #10) - the mechanical
    /// truth next to the felt truth of the camera shake and screen flash. On by default (it is tiny
    /// text); the player who finds it noisy turns it off.
    /// </summary>
    public bool DamageNumbers { get; init; }

    /// <summary>
    /// The directional camera-punch sibling of the impact shake (UI-audit Phase 3 #17) - the view rocks
    /// along the strike's knockback axis instead of shuddering omnidirectionally. On by default, where
    /// it is felt rather than seen; off keeps the purely omnidirectional shake.
    /// </summary>
    public bool CameraKick { get; init; }

    /// <summary>
    /// Draw a telegraph for EVERY incoming attack (UI-audit Phase 3 #13 - ATLUS-style signal
    /// maximalism: you are never surprised by damage, only by your options) - each attack's own windup
    /// ground glyph, kind encoded in the colour and intended-parry ones marked with the dashed outer
    /// ring. Off (the default) keeps the baseline "every threat has a ground ring" stance.
    /// </summary>
    public bool AllGroundTelegraphs { get; init; }

    /// <summary>
    /// Draw the pulsing red-ring "incoming threat" marker around the player while ANY enemy is inside
    /// its melee reach (UI-audit Phase 3 #11 - the action-RPG universal, where "get out of the red
    /// circle" is the whole rule). On by default - it tells you a swing has your name on it BEFORE the
    /// telegraph reads.
    /// </summary>
    public bool ThreatEdges { get; init; }

    /// <summary>
    /// The attack button SHORT-PRESSED stays the normal attack and HOLDING it past the charge window
    /// opens the charged heavy (UI-audit Phase 3 #6) - on releasing the charge still ready, the button
    /// fires the charged heavy. On by default; off keeps the two-button polarity: Attack = normal,
    /// Heavy = charged heavy on the bindable channel.
    /// </summary>
    public bool HoldToHeavy { get; init; }

    /// <summary>
    /// What a landed hit FEELS like (UI-audit Phase 3 #8) - Off (no hitstop at all) / Weighty (the
    /// frame freeze; the default) / Cinematic (a brief SLOW-MOTION crawl). Orthogonal to the strength.
    /// </summary>
    public HitstopProfile HitstopProfile { get; init; }

    /// <summary>
    /// Game controller rumble on a landed hit and on a block (UI-audit Phase 3 #27). On by default.
    /// </summary>
    public bool Rumble { get; init; }

    /// <summary>Controller rumble intensity (0..1, default 1) when <see cref="Rumble"/> is on.</summary>
    public float RumbleStrength { get; init; }

    /// <summary>
    /// How much the camera leads ahead of the player as they move (UI-audit Phase 3 #7) - Off (the
    /// FFXIV-style rock-steady view), Light (the default), Generous (a further push). Orthogonal to the
    /// camera framing and the shake/kick toggles.
    /// </summary>
    public CameraLead CameraLead { get; init; }

    /// <summary>
    /// Draw the aim indicator - the line of pips from the player toward the stick-held aim, and the
    /// direction-pip ring around them (UI-audit Phase 3 #5 - the surface of "atlus-style signal
    /// maximalism": you always know exactly where an attack will point). With aim assist raised the
    /// line begins pulling toward an enemy near the aim, on screen ONLY; the wire aim is untouched.
    /// </summary>
    public bool AimIndicator { get; init; }

    /// <summary>
    /// The aim indicator's opacity (UI-audit Phase 3 #24) - how strongly its line/pips tint - from
    /// <see cref="MinAimOpacity"/> to 1 (default 1). Ignored while <see cref="AimIndicator"/> is off.
    /// </summary>
    public float AimOpacity { get; init; }

    /// <summary>
    /// Ghost a translucent preview pip at the strike point of an attack held ready (UI-audit Phase 3
    /// #25) - the move's reach, visible before you commit. Off by default.
    /// </summary>
    public bool AimPreview { get; init; }

    /// <summary>
    /// Show the aiming game cursor - the round white-dot sprite at the aim point (UI-audit Phase 3 #20).
    /// On by default; off keeps the stock OS arrow everywhere.
    /// </summary>
    public bool GameCursor { get; init; }

    /// <summary>How the blade marks the player's facing - a fixed side arc or the ring of directional pips (UI-audit Phase 3 #5, presentation only).</summary>
    public AimLookStyle AimLook { get; init; }

    /// <summary>What the aim line and the hit test do near a target - assist off (the precise default) / point toward / lock within a narrow cone (UI-audit Phase 3 #4, client-side).</summary>
    public Calrivan.ClientCore.AimAssist AimAssist { get; init; }

    /// <summary>
    /// Deconstructs only the four constructor settings; the rest are read by property. Record
    /// equality still compares every property, including the ones set in the constructor body.
    /// </summary>
    public void Deconstruct(
        out bool Hitstop,
        out bool PerfectGuardText,
        out bool WeaponTrails,
        out bool StrikeOverlay)
    {
        Hitstop = this.Hitstop;
        PerfectGuardText = this.PerfectGuardText;
        WeaponTrails = this.WeaponTrails;
        StrikeOverlay = this.StrikeOverlay;
    }
}
