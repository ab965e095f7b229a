using System;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>The player's settings and saved window records, and the file they live in.</summary>
public interface ISettingsStore
{
    public int CurrentVersion { get; }

    public UserSettings Current { get; }

    public string FilePath { get; }

    /// <summary>
    /// Update takes a function from the old settings to the new, so a change is written as one
    /// transform.
    /// </summary>
    public void Update(Func<UserSettings, UserSettings> change);

    public WindowRecord Window(string windowName);

    public void SetWindow(string windowName, WindowRecord record);

    /// <summary>
    /// Null when no preset is detected.
    /// </summary>
    public GraphicsPreset? DetectPreset();

    public void Save();

    public event Action<SettingsChange> Changed;

    public event Action<Type> SectionChanged;

    public event Action<string, string> SaveFailed;
}
