/*
 * Builds the last two tab pages, Audio and Video, and connects each control so that changing it
 * writes a new settings record through Change. Both pages are added after any part-supplied tabs,
 * so they always come last. Each volume slider can drive several audio channels at once, and every
 * slider is kept in _volumes by its label. Each dropdown's item order must match the integer
 * values of the enum it edits. The stored index is cast straight back to that enum, and the
 * current setting is cast to the index that is shown selected.
 */
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Menus;

public partial class SettingsWindow
{
    /// <summary>The height kept for the window around the pages: title, tabs and buttons.</summary>
    private const float ChromeHeight = 300f;

    /// <summary>Page height floor, for a window that cannot be made any taller than the screen.</summary>
    private const float MinPageHeight = 120f;

    /// <summary>The volume step - the smallest nudge the slider can make.</summary>
    private const double VolumeStep = 0.05;

    /// <summary>Volume readout width, so the labels after it start in the same place.</summary>
    private const float ValueWidth = 48f;

    /// <summary>
    /// Builds the Audio and Video pages: the volumes and background sound, then the graphics options.
    /// </summary>
    private void AddAudioVideoTabs()
    {
        // Titles are set by each page's own index, which works wherever the pages land after the
        // earlier tabs.
        AudioTab = new VBoxContainer { Name = "Audio" };
        VideoTab = new VBoxContainer { Name = "Video" };
        Tabs.AddChild(AudioTab);
        Tabs.AddChild(VideoTab);
        Tabs.SetTabTitle(AudioTab.GetIndex(), _text.Get("Audio"));
        Tabs.SetTabTitle(VideoTab.GetIndex(), _text.Get("Video"));

        var audio = AudioTab;
        audio.AddChild(new Label
        {
            Name = "VolumeHeading",
            Text = _text.Get("Volume"),
            ThemeTypeVariation = "SectionHead",
        });
        // The label is both the node name and the key for Volume(name).
        AddVolume("Master", AudioChannel.Master);
        // Music also drives LocalMusic, so one slider sets both channels to the same level.
        AddVolume("Music", AudioChannel.Music, AudioChannel.LocalMusic);
        // The Effects slider sets three channels together: world effects, global effects and
        // voices.
        AddVolume("Effects", AudioChannel.WorldEffects, AudioChannel.GlobalEffects, AudioChannel.Voices);
        AddVolume("Ambience", AudioChannel.Ambience);
        AddVolume("Interface", AudioChannel.Interface);
        // The toggle is the inverse of the stored flag. When the toggle is on, MuteInBackground is
        // false, and the reverse.
        BackgroundSound = Toggle(AudioTab, "BackgroundSound", "Play sound when in background",
            !_settings.Current.Audio.MuteInBackground,
            v => Change(s => s with { Audio = s.Audio with { MuteInBackground = !v } }));

        var video = VideoTab;
        video.AddChild(new Label
        {
            Name = "GraphicsHeading",
            Text = _text.Get("Graphics"),
            ThemeTypeVariation = "SectionHead",
        });

        // The order must follow GraphicsPreset's values, because the selected index is cast to the
        // enum and back.
        var presetNames = new List<string>
        {
            _text.Get("Low"), _text.Get("Medium"), _text.Get("High"), _text.Get("Handheld"),
        };
        PresetChoice = Choice(VideoTab, "GraphicsPreset", "Quality", presetNames,
            (int)_settings.Current.Graphics.Preset,
            index => Change(s => s with
            {
                Graphics = s.Graphics with { Preset = (GraphicsPreset)index },
            }));

        // The line under the dropdown is why a person would pick Medium: what it actually
        // gives up, stated rather than left to be inferred from one word.
        video.AddChild(new Label
        {
            Name = "PresetHint",
            Text = _text.Get(
                "High is the full look. Medium and Low soften shadows and turn off soft light "
                + "bounce for speed. Handheld is Low drawn smaller, for the Steam Deck."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(320f, 0f),
        });

        var recommend = new Button
        {
            Name = "PickPreset",
            Text = _text.Get("Pick the quality"),
            FocusMode = Control.FocusModeEnum.All,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        recommend.Pressed += () =>
        {
            // DetectPreset may return no preset. In that case the dropdown and the settings are
            // both left as they are.
            var preset = _settings.DetectPreset();
            if (preset is not { } chosen) return;
            // The dropdown is updated to the chosen preset, and Change is called directly so the
            // store records it too.
            PresetChoice.Select((int)chosen);
            Change(s => s with { Graphics = s.Graphics with { Preset = chosen } });
        };
        Row(VideoTab, "PickPresetRow", "For this computer", recommend);

        // Only two items are offered. A stored Subpixel value shows as item 1, and any other
        // stored value shows as item 0 (TAA). Choosing item 1 writes Subpixel, and choosing item 0
        // writes Temporal.
        var smoothing = new List<string> { _text.Get("TAA (smooth)"), _text.Get("SMAA (sharp)") };
        SmoothingChoice = Choice(VideoTab, "AntiAliasing", "Edge smoothing", smoothing,
            _settings.Current.Graphics.AntiAliasing == AntiAliasing.Subpixel ? 1 : 0,
            index => Change(s => s with
            {
                Graphics = s.Graphics with
                {
                    AntiAliasing = index == 1 ? AntiAliasing.Subpixel : AntiAliasing.Temporal,
                },
            }));

        // Off, Low and High map to ShadowLevel by integer value: 0, 1 and 2.
        var shadows = new List<string> { _text.Get("Off"), _text.Get("Low"), _text.Get("High") };
        ShadowsChoice = Choice(VideoTab, "Shadows", "Shadows", shadows,
            (int)_settings.Current.Graphics.Shadows,
            index => Change(s => s with { Graphics = s.Graphics with { Shadows = (ShadowLevel)index } }));

        video.AddChild(new Label
        {
            Name = "ShadowsHint",
            Text = _text.Get(
                "Shadows cost the most frame time. Low keeps the sun's shadows, coarser, and "
                + "drops the lamps'; Off draws none."),
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(320f, 0f),
        });
    }

    /// <summary>One volume slider that sets every channel in <paramref name="channels"/>.</summary>
    private void AddVolume(string label, params AudioChannel[] channels)
    {
        // The slider's starting position is read from the first channel only. For Effects that is
        // WorldEffects, even if Voices holds a different level.
        var value = _settings.Current.Audio.Volumes[(int)channels[0]];
        var slider = Slider(AudioTab, label, label, 0.0, 1.0, VolumeStep, value, v =>
        {
            Change(s =>
            {
                // A fresh array is filled from the current levels and then changed, so the old
                // record's array is never written to.
                var levels = new float[8];
                for (var i = 0; i < levels.Length; i++) levels[i] = s.Audio.Volumes[i];
                // Every listed channel gets the same value. For example, moving Music to 0.4 sets
                // both Music and LocalMusic to 0.4.
                foreach (var channel in channels) levels[(int)channel] = (float)v;
                return s with { Audio = s.Audio with { Volumes = levels } };
            });
        });
        // The slider is stored in the dictionary so that Volume(label) can find it later.
        _volumes[label] = slider;
    }
}
