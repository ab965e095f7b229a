using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Sound.Model;

namespace Calrivan.Client.UiShell.Sound;

/// <summary>
/// Dips the <see cref="Shape"/>'s buses under a reward cue and back after. Each cue starts a fresh dip; the last one to start wins, so a flurry of
/// rewards keeps the music down until they stop coming. The level rides on an amplify effect added to each duckable bus.
/// </summary>
public partial class MusicDuck : Node {
    private static readonly NodePath VolumeDb = new("volume_db");

    public MusicDuck(SoundDuck duck) {
        Shape = duck ?? throw new ArgumentNullException(nameof(duck));
        Name = "RewardDuck";
        ProcessMode = ProcessModeEnum.Always;
    }

    public SoundDuck Shape { get; }

    public Tween Running { get; private set; }

    /// <summary>How many cues have asked for a dip, whether or not a tween went out.</summary>
    public int Started { get; private set; }

    /// <summary>The amplify effect this duck drives on <paramref name="busName"/>, or null when the bus never got one.</summary>
    public static AudioEffectAmplify EffectOn(string busName) {
        var bus = AudioServer.GetBusIndex(busName);
        if (bus < 0) {
            return null;
        }

        for (var i = 0; i < AudioServer.GetBusEffectCount(bus); ++i) {
            var effect = AudioServer.GetBusEffect(bus, i);
            // Matching on the resource name leaves any other amplify effect on the bus alone.
            if (effect is AudioEffectAmplify amplify && effect.ResourceName == "ui_reward_duck") {
                return amplify;
            }
        }

        return null;
    }

    public void Start(TimeSpan cueLength) {
        // Counted before any early return, so Started also includes requests that produced no
        // tween.
        ++Started;
        if (!IsInsideTree()) {
            return;
        }

        var effects = EnsureEffects();
        // When no duckable bus exists, nothing is tweened and the current tween is left running.
        if (effects.Count == 0) {
            return;
        }

        // Killing the previous tween makes the last cue win. Without it, two tweens would fight
        // over the same volume.
        Running?.Kill();
        var tween = CreateTween();
        // The tween keeps running while the tree is paused. It also ignores the time scale, so the
        // dip lasts real seconds.
        tween.SetPauseMode(Tween.TweenPauseMode.Process);
        tween.SetIgnoreTimeScale(true);
        tween.SetParallel(true);
        // The dip goes down to minus the depth, for example a depth of 6 dB gives -6 dB.
        Step(tween, effects, -Shape.DepthDb, Shape.Down, chain: false);
        var hold = Shape.Hold(cueLength);
        // A zero or negative hold adds no interval, so the return follows the dip directly.
        if (hold > TimeSpan.Zero) {
            tween.Chain().TweenInterval(hold.TotalSeconds);
        }

        // Chained so that the return starts only after the dip and the hold have finished.
        Step(tween, effects, 0, Shape.Back, chain: true);
        Running = tween;
    }

    /// <summary>Back to full level now, rather than on the tween's clock.</summary>
    public void Release() {
        Running?.Kill();
        Running = null;
        foreach (var bus in Shape.Buses) {
            var effect = EffectOn(bus.ToString());
            if (effect is not null) {
                effect.VolumeDb = 0;
            }
        }
    }

    public override void _ExitTree() {
        // Restores full level so that leaving the tree never strands the music dipped.
        Release();
    }

    /// <summary>One tween property per bus, stepped together so the music dips as one. Only the first is chained when asked, so the rest run alongside it.</summary>
    private static void Step(
        Tween tween,
        IReadOnlyList<AudioEffectAmplify> effects,
        float targetDb,
        TimeSpan duration,
        bool chain
    ) {
        for (var i = 0; i < effects.Count; ++i) {
            // In parallel mode, the later buses join the step the first one opened.
            var step = i == 0 && chain ? tween.Chain() : tween;
            step.TweenProperty(effects[i], VolumeDb, targetDb, duration.TotalSeconds);
        }
    }

    /// <summary>Adds an amplify effect to each duckable bus the first time it is needed, so the unused duck has no cost.</summary>
    private List<AudioEffectAmplify> EnsureEffects() {
        var result = new List<AudioEffectAmplify>();
        foreach (var channel in Shape.Buses) {
            var name = channel.ToString();
            var bus = AudioServer.GetBusIndex(name);
            // Buses missing from the current layout are skipped.
            if (bus < 0) {
                continue;
            }

            var effect = EffectOn(name);
            if (effect is null) {
                effect = new AudioEffectAmplify { ResourceName = "ui_reward_duck", VolumeDb = 0 };
                AudioServer.AddBusEffect(bus, effect);
            }

            result.Add(effect);
        }

        return result;
    }
}
