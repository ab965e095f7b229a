/*
 * Puts the own player's body sway tuning into the dev panel. The tab offers eleven float sliders
 * in Lean, Twist and Dip groups, each starting at the shipped value. Applying them rebuilds the
 * static Tune that the sway steps with. Angles show in degrees on the sliders and go back to
 * radians on apply.
 */
using System.Collections.Generic;
using Godot;
using Calrivan.Client.DevPanel;
using Calrivan.Client.Net.Views;

namespace Calrivan.Client.Game;

/// The own player's body sway, tuned by hand: every number of <see cref="BodySway.Tune"/>, angles
/// in degrees.
public sealed class PlayerSwayTab : IDevPanelTab
{
    public string Id => "player-sway";
    public string Title => "Player sway";
    public int Order => 50;

    /// <summary>The tuning the own player's sway steps with; the shipped tuning until the tab
    /// applies another.</summary>
    public static BodySway.Tune Tune { get; private set; } = BodySway.Tune.Default;

    public DevPanelTabContent Build(DevPanelContext context)
    {
        // Sliders start at the shipped values, not the current Tune, so a rebuilt tab shows the
        // defaults even after another tuning was applied.
        var d = BodySway.Tune.Default;
        // The apply callback reads each value by its key and passes them by position to the
        // tuning's constructor. The three angle sliders convert back, so a Max lean of 15° becomes
        // about 0.262 rad.
        return new(new List<DevSetting>
        {
            new FloatSetting("lean-per-accel", "Lean per m/s²", "Lean", 0f, 0.02f, d.LeanPerAccel, 0.0005f),
            new FloatSetting("max-lean", "Max lean °", "Lean", 0f, 30f, Mathf.RadToDeg(d.MaxLeanRad), 0.5f),
            new FloatSetting("spring-hz", "Spring Hz", "Lean", 0.5f, 8f, d.SpringHz, 0.1f),
            new FloatSetting("damping", "Damping", "Lean", 0.05f, 2f, d.Damping, 0.05f),
            new FloatSetting("twist-lag", "Hip twist lag s", "Twist", 0f, 0.5f, d.TwistLagS, 0.01f),
            new FloatSetting("max-twist", "Max hip twist °", "Twist", 0f, 60f, Mathf.RadToDeg(d.MaxTwistRad), 1f),
            new FloatSetting("head-lead", "Head lead s", "Twist", 0f, 0.3f, d.HeadLeadS, 0.01f),
            new FloatSetting("max-head", "Max head turn °", "Twist", 0f, 45f, Mathf.RadToDeg(d.MaxHeadRad), 1f),
            new FloatSetting("dip-from", "Dip from m/s²", "Dip", 0f, 60f, d.DipFromAccel, 1f),
            new FloatSetting("dip-per-accel", "Dip per m/s²", "Dip", 0f, 0.02f, d.DipPerAccel, 0.0005f),
            new FloatSetting("max-dip", "Max dip m", "Dip", 0f, 0.3f, d.MaxDipM, 0.01f),
        },
        v => Tune = new(
            v.Float("lean-per-accel"), Mathf.DegToRad(v.Float("max-lean")), v.Float("spring-hz"), v.Float("damping"),
            v.Float("twist-lag"), Mathf.DegToRad(v.Float("max-twist")), v.Float("head-lead"), Mathf.DegToRad(v.Float("max-head")),
            v.Float("dip-from"), v.Float("dip-per-accel"), v.Float("max-dip")));
    }
}
