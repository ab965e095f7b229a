using System;
using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Theme;

/// <summary>The themes a screen can take: a colour theme changes the colours only, never the widgets.</summary>
public sealed class UiTheme : IDisposable
{
    private readonly Control _root;
    private readonly Settings.Contracts.ISettingsStore? _settings;

    /// <summary>The active theme: <c>day</c>, <c>dusk</c> or <c>high_contrast</c>.</summary>
    public string Current { get; private set; } = "";

    /// <summary>The active theme's status colours, read once at switch time.</summary>
    public StatusColours StatusColours { get; private set; }

    /// <summary>Raised after <see cref="Current"/> changes. Raised only on an actual switch.</summary>
    public event Action? Changed;

    /// <summary>Starts on the saved theme, or on day without a store, and follows the store's changes.</summary>
    public UiTheme(Control root, Settings.Contracts.ISettingsStore? settings = null)
    {
        // Apply writes _root.Theme, so the root must exist before the first switch.
        _root = root ?? throw new ArgumentNullException(nameof(root));
        _settings = settings;
        if (settings is null)
        {
            Apply("day");
            return;
        }

        Apply(settings.Current.Interface.ColourTheme);
        // Subscribed only after the first Apply, so the initial load never goes through
        // SettingsChanged.
        settings.Changed += SettingsChanged;
    }

    /// <summary>Switches to a generated theme and refreshes the captured status colours. Unknown names
    /// are programming errors, not accepted aliases.</summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="theme"/> is none of <c>day</c>, <c>dusk</c> or <c>high_contrast</c>.</exception>
    /// <exception cref="InvalidOperationException">The generated theme resource is missing.</exception>
    public void Apply(string theme)
    {
        // Each accepted name and its listed alias map to one generated file, and that file name is
        // what Current holds.
        string file = theme switch
        {
            "day" or "light" => "day",
            "dusk" or "dark" => "dusk",
            "high_contrast" or "high-contrast" => "high_contrast",
            _ => throw new ArgumentOutOfRangeException(nameof(theme)),
        };

        // Current starts empty, so the first Apply always loads; after that a repeat name, or its
        // alias, returns without raising Changed.
        if (Current == file)
        {
            return;
        }

        Godot.Theme loaded = ResourceLoader.Load<Godot.Theme>("res://themes/" + file + ".tres", null, ResourceLoader.CacheMode.Reuse)
            ?? throw new InvalidOperationException("Missing generated theme " + file);
        // The skin is dressed onto day and dusk only; high contrast keeps its own look.
        if (UiSkin.AppliesTo(file))
        {
            UiSkin.Dress(loaded);
        }

        // Runs for every switch, so Active is false under high contrast.
        UiSkin.Follow(file);
        _root.Theme = loaded;
        Current = file;
        // A snapshot taken at switch time; later edits to the theme resource are not reflected
        // here.
        StatusColours = new StatusColours(
            loaded.GetColor("ink", UiTokens.ThemeType),
            loaded.GetColor("good", UiTokens.ThemeType),
            loaded.GetColor("attention", UiTokens.ThemeType),
            loaded.GetColor("bad", UiTokens.ThemeType),
            loaded.GetColor("bad_soft", UiTokens.ThemeType));
        // Raised last, so handlers see the new Current, the new theme and the new status colours.
        Changed?.Invoke();
    }

    /// <summary>Switches through the settings enum, so every binding goes through one place.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The value is not a declared <see cref="ColourTheme"/>.</exception>
    public void Apply(ColourTheme theme) => Apply(theme switch
    {
        ColourTheme.Day => "day",
        ColourTheme.Dusk => "dusk",
        ColourTheme.HighContrast => "high_contrast",
        _ => throw new ArgumentOutOfRangeException(nameof(theme)),
    });

    private void SettingsChanged(Settings.Contracts.SettingsChange change)
    {
        // Other settings changes are ignored; an unchanged theme ends in Apply's early return.
        if (change == Settings.Contracts.SettingsChange.ColourTheme && _settings is not null)
        {
            Apply(_settings.Current.Interface.ColourTheme);
        }
    }

    /// <summary>Stops listening to the store and drops the change listeners.</summary>
    public void Dispose()
    {
        if (_settings is not null)
        {
            _settings.Changed -= SettingsChanged;
        }

        // Dropping every subscriber means handlers attached before disposal are never called
        // again.
        Changed = null;
    }
}
