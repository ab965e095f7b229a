using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Tests;

/// <summary>
/// Controller rumble against a real pad index. The probe owns its own CombatFx and copies
/// the running client's feel settings into it before each cue, so nothing leaks into the
/// game. Gameplay test, not a build test.
/// </summary>
public partial class RumbleProbe : Node
{
    private const int TestPad = 0;
    private const float SettleS = 1f;

    private ISettingsStore? _settings;
    private CombatFx? _fx;

    public bool Attach(Node shell)
    {
        if (shell is not ClientShell s) return false;
        _settings = s.Context.Settings;
        _fx = new CombatFx { PadInUse = true, RumblePad = TestPad };
        AddChild(_fx);
        return true;
    }

    /// <summary>Plays one cue against pad 0 and returns whether the kernel accepted it.</summary>
    public bool Play(string key)
    {
        _fx!.Tick(SettleS);                      // clear any earlier cue and cooldown
        // Stops any motor still running on pad 0 before the new cue starts.
        Input.StopJoyVibration(TestPad);
        // Feel is read fresh on each play, so a settings change between calls takes effect.
        _fx.Feel = GameSettings.CombatFeel(_settings!.Current);
        var before = _fx.Rumbles;
        _fx.Rumble(key);
        // A zero-length tick lets the cue run without advancing time; acceptance is read as a rise
        // in Rumbles.
        _fx.Tick(0);
        return _fx.Rumbles > before;
    }

    public void Step(float seconds) => _fx!.Tick(seconds);

    /// <summary>rumble switch and strength, as the running client holds them.</summary>
    public string State()
    {
        var f = GameSettings.CombatFeel(_settings!.Current);
        // Invariant culture keeps the strength as 0.50 rather than 0,50.
        return $"rumble={(f.Rumble ? 1 : 0)} strength={f.RumbleStrength.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}";
    }
}
