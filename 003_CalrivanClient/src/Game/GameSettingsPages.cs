/*
 * Builds the game's own parts of the settings window, which are exposed through Parts. Each
 * control starts from the stored value at build time. On change it goes through Feel, Minimap or
 * Onboarding, which read the section from the settings handed to page.Change, apply a
 * with-expression and store the whole rebuilt section. The Interface tab gathers the controls
 * returned by its three groups so it can wire keyboard and gamepad focus between them. The minimap
 * group listens for section changes to keep its zoom slider current and stops listening when its
 * box leaves the tree.
 */
using System;
using System.Linq;
using Godot;
using Calrivan.Client.Settings.Store;
using Calrivan.Client.UiShell.Menus;

namespace Calrivan.Client.Game;

/// <summary>The game's own settings tabs. The player's own choices: how the combat feels,
/// controller feedback, and what the world layers onto the HUD.</summary>
public static class GameSettingsPages
{
    /// <summary>
    /// The rumble slider runs from 0 to 1 in 0.1 steps, which gives eleven positions.
    /// </summary>
    private const double RumbleStep = 0.1;
    /// <summary>
    /// The aim opacity slider runs from 0.2 to 1.0, so a 0.05 step gives 16 steps and 17 positions.
    /// </summary>
    private const double OpacityStep = 0.05;

    /// <summary>
    /// The change is applied to the combat feel read from the settings passed into page.Change, not
    /// to the record captured when the rows were built. Successive toggles therefore build on each
    /// other instead of undoing earlier edits.
    /// </summary>
    private static void Feel(SettingsPage page, Func<CombatFeelSettings, CombatFeelSettings> change) =>
        page.Change(s => s.With(change(s.CombatFeel())));

    private static void AddCombatFeel(SettingsPage page)
    {
        // This snapshot only seeds the initial state of each control; later edits never read it.
        var feel = page.Settings.Current.CombatFeel();
        page.Heading("CombatFeelHeading", "Combat feel");
        page.Toggle("Hitstop", "Hitstop on hits", feel.Hitstop,
            on => Feel(page, f => f with { Hitstop = on }));
        // The selected index is cast straight to HitstopProfile, so the three labels must stay in
        // the same order as the enum's members.
        page.Choice("HitstopProfile", "Hitstop weight",
            page.Texts("Standard", "Weighty", "Weighty, slow motion"), (int)feel.HitstopProfile,
            i => Feel(page, f => f with { HitstopProfile = (HitstopProfile)i }));
        page.Toggle("PerfectGuardText", "\"Perfect guard\" text", feel.PerfectGuardText,
            on => Feel(page, f => f with { PerfectGuardText = on }));
        page.Toggle("WeaponTrails", "Weapon trails", feel.WeaponTrails,
            on => Feel(page, f => f with { WeaponTrails = on }));
        page.Toggle("DamageNumbers", "Damage numbers", feel.DamageNumbers,
            on => Feel(page, f => f with { DamageNumbers = on }));
        page.Toggle("CameraKick", "Camera kick on heavy hits", feel.CameraKick,
            on => Feel(page, f => f with { CameraKick = on }));
        page.Toggle("AllGroundTelegraphs", "Show every attack on the ground", feel.AllGroundTelegraphs,
            on => Feel(page, f => f with { AllGroundTelegraphs = on }));
        page.Toggle("HoldToHeavy", "Hold attack for a heavy thrust (sword)", feel.HoldToHeavy,
            on => Feel(page, f => f with { HoldToHeavy = on }));
        page.Toggle("ThreatEdges", "Arrows at the screen edge for monsters coming at you", feel.ThreatEdges,
            on => Feel(page, f => f with { ThreatEdges = on }));
        // The index is cast directly to CameraLead, so Off, Light and Full must follow the enum
        // order. A stored Full is lowered to Light by migration 4.
        page.Choice(
            "CameraLead", "Camera leans toward your aim",
            page.Texts("Off", "Light", "Full"), (int)feel.CameraLead,
            i => Feel(page, f => f with { CameraLead = (WorldRendering.Camera.CameraLead)i }));
        page.Toggle(
            "StrikeOverlay", "Strike timing overlay", feel.StrikeOverlay,
            on => Feel(page, f => f with { StrikeOverlay = on }));
    }

    private static void AddRumble(SettingsPage page)
    {
        var feel = page.Settings.Current.CombatFeel();
        page.Toggle("Rumble", "Controller rumble", feel.Rumble,
            on => Feel(page, f => f with { Rumble = on }));
        // The slider reports a double, which is narrowed to float for RumbleStrength.
        page.Slider("RumbleStrength", "Rumble strength", min: 0.0, max: 1.0,
            step: RumbleStep, value: feel.RumbleStrength,
            v => Feel(page, f => f with { RumbleStrength = (float)v }));
    }

    /// <summary>The Interface tab: minimap, aim and new-player settings, each switch applied
    /// the moment it changes.</summary>
    private static void AddInterfaceTab(SettingsPage page)
    {
        // Link the controls of all three groups into one vertical focus chain once the page is ready.
        var chain = AddMinimap(page).Concat(AddAim(page)).Concat(AddNewPlayers(page)).ToArray();
        // GetPathTo needs the controls to be in the scene tree, so the neighbours are assigned on
        // Ready rather than while the page is being built.
        page.Box.Ready += () =>
        {
            // The first control gets no top neighbour and the last gets no bottom one. With the
            // current groups (six minimap, six aim and two new-player controls) the chain holds
            // fourteen. Index 0 has only a bottom link and index 13 has only a top link.
            for (var i = 0; i < chain.Length; i++)
            {
                if (i > 0)
                {
                    chain[i].FocusNeighborTop = chain[i].GetPathTo(chain[i - 1]);
                }

                if (i < chain.Length - 1)
                {
                    chain[i].FocusNeighborBottom = chain[i].GetPathTo(chain[i + 1]);
                }
            }
        };
    }

    /// <summary>
    /// Returns the six interactive minimap controls in display order. The hint label is left out
    /// because it cannot take focus.
    /// </summary>
    private static Control[] AddMinimap(SettingsPage page)
    {
        var minimap = page.Settings.Current.Minimap();
        page.Heading("MinimapHeading", "Minimap");
        // N toggles the minimap straight during play — the switch states what that key now means,
        // and the hint says why turning it off here is not forever.
        CheckButton shown = page.Toggle(
            "MinimapShown", "Show minimap", minimap.Shown, on => Minimap(page, s => s with { Shown = on }));
        var hint = new Label
        {
            Name = "MinimapHint",
            Text = page.Text("N hides it until you press N again; this turns it off for good."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
        };
        page.Box.AddChild(hint);
        OptionButton shape = page.Choice(
            "MinimapShape", "Shape", page.Texts("Round", "Square"), (int)minimap.Shape,
            i => Minimap(page, s => s with { Shape = (MinimapShape)i }));
        OptionButton corner = page.Choice(
            "MinimapCorner", "Corner", page.Texts("Top-right", "Bottom-right"), (int)minimap.Corner,
            i => Minimap(page, s => s with { Corner = (MinimapCorner)i }));
        OptionButton size = page.Choice(
            "MinimapSize", "Size", page.Texts("Small", "Medium", "Large"), (int)minimap.Size,
            i => Minimap(page, s => s with { Size = (MinimapSize)i }));
        // The slider moves in whole steps from 2 to 5, matching the clamp in ReadMinimap. Its
        // value is rounded before being stored as an integer cell count.
        HSlider zoom = page.Slider(
            "MinimapZoom", "Zoom (cells across)", min: 2.0, max: 5.0, step: 1.0, value: minimap.Cells,
            v => Minimap(page, s => s with { Cells = (int)Math.Round(v) }));
        CheckButton monsters = page.Toggle(
            "MinimapMonsters", "Show monsters you can see", minimap.Monsters,
            on => Minimap(page, s => s with { Monsters = on }));

        // Keep the zoom slider in step when the minimap settings change from elsewhere.
        void Synced(Type section)
        {
            // The handler can fire after the slider has been freed, hence the validity check.
            // SetValueNoSignal updates the slider without firing its own callback, which would
            // otherwise issue another Change for the same value.
            if (section == typeof(MinimapSettings) && GodotObject.IsInstanceValid(zoom))
            {
                zoom.SetValueNoSignal(page.Settings.Current.Minimap().Cells);
            }
        }

        // Each subscription is paired with the removal on TreeExiting, so the handler does not
        // outlive the page.
        page.Settings.SectionChanged += Synced;
        page.Box.TreeExiting += () => page.Settings.SectionChanged -= Synced;
        return [shown, shape, corner, size, zoom, monsters];
    }

    private static Control[] AddAim(SettingsPage page)
    {
        var feel = page.Settings.Current.CombatFeel();
        page.Heading("AimHeading", "Aim");
        // The aim-assist index is cast through byte before becoming the enum, and the labels Off,
        // Light and Full follow that enum's values.
        return
        [
            page.Toggle("AimIndicator", "Show my aim on the ground", feel.AimIndicator,
                on => Feel(page, f => f with { AimIndicator = on })),
            page.Toggle("AimPreview", "Show the next swing or bolt while ready", feel.AimPreview,
                on => Feel(page, f => f with { AimPreview = on })),
            page.Slider("AimOpacity", "Aim indicator strength",
                min: 0.2f, max: 1.0, step: OpacityStep, value: feel.AimOpacity,
                v => Feel(page, f => f with { AimOpacity = (float)v })),
            page.Choice("AimLook", "Aim look", page.Texts("Soft", "Crisp"), (int)feel.AimLook,
                i => Feel(page, f => f with { AimLook = (AimLookStyle)i })),
            page.Toggle("GameCursor", "Game cursor (hide the system cursor in play)", feel.GameCursor,
                on => Feel(page, f => f with { GameCursor = on })),
            page.Choice("AimAssist", "Aim assist (gamepad)",
                page.Texts("Off", "Light", "Full"), (int)feel.AimAssist,
                i => Feel(page, f => f with { AimAssist = (ClientCore.AimAssist)(byte)i })),
        ];
    }

    /// <summary>New players: the coach-mark switch and a reset for the dismissed cards — the one
    /// place a returning player brings the controls card back.</summary>
    private static Control[] AddNewPlayers(SettingsPage page)
    {
        var onboarding = page.Settings.Current.Onboarding();
        page.Heading("NewPlayersHeading", "New players");
        CheckButton tips = page.Toggle(
            "Tips", "Show tips for new players", onboarding.Hints,
            on => Onboarding(page, s => s with { Hints = on }));
        var buttons = new HBoxContainer { Name = "TipButtons" };
        // Spaces the two tip buttons 10 units apart.
        buttons.AddThemeConstantOverride("separation", 10);
        // Forgets that the controls card was dismissed, so it shows again; no confirmation.
        var showControls = new Button { Name = "ShowControls", Text = page.Text("Show the controls card") };
        showControls.ThemeTypeVariation = "SecondaryButton";
        // Removes only the "controls" id and keeps the rest, so ["controls", "dash"] becomes
        // ["dash"].
        showControls.Pressed += () => Onboarding(
            page, s => s with { Seen = [.. s.Seen.Where(id => id != "controls")] });
        var reset = new Button { Name = "ResetTips", Text = page.Text("Reset tips") };
        reset.ThemeTypeVariation = "SecondaryButton";
        // Keeps only the "controls" id, so every other card shows again while the controls card
        // stays dismissed. ["controls", "dash"] becomes ["controls"], and ["dash"] becomes [].
        reset.Pressed += () => Onboarding(
            page, s => s with { Seen = [.. s.Seen.Where(id => id == "controls")] });
        buttons.AddChild(showControls);
        buttons.AddChild(reset);
        page.Box.AddChild(buttons);
        // Only the tips toggle and the show-controls button join the focus chain; the reset button
        // is not linked into it.
        return [tips, showControls];
    }

    /// <summary>
    /// Same pattern as Feel, for the minimap section.
    /// </summary>
    private static void Minimap(SettingsPage page, Func<MinimapSettings, MinimapSettings> change) =>
        page.Change(s => s.With(change(s.Minimap())));

    /// <summary>
    /// Same pattern as Feel, for the onboarding section.
    /// </summary>
    private static void Onboarding(SettingsPage page, Func<OnboardingSettings, OnboardingSettings> change) =>
        page.Change(s => s.With(change(s.Onboarding())));

    /// <summary>
    /// Combat feel rows go under the game rows and rumble under the controls rows. The minimap, aim
    /// and new-player groups form one extra Interface tab.
    /// </summary>
    public static SettingsWindowParts Parts { get; } = new()
    {
        GameRows = AddCombatFeel,
        ControlsRows = AddRumble,
        Tabs = [new SettingsTab("Interface", "Interface", UiShell.Theme.SkinGlyph.Scroll, AddInterfaceTab)],
    };
}
