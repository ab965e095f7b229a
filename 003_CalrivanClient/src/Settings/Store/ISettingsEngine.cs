using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.Store;

/// <summary>
/// The seam between the validated settings and the engine that has to be told a setting changed. It exists
/// so the store can be tested without a window.
/// </summary>
public interface ISettingsEngine
{
    /// <summary>Whether an unfocused window still runs its loop.</summary>
    public void ApplyRunInBackground(bool run);

    public void ApplyAudio(AudioSettings audio);

    /// <summary>
    /// ApplyFrameCap and ApplyVerticalSync both take verticalSyncCount, so the cap and vertical
    /// sync read one count.
    /// </summary>
    public void ApplyFrameCap(int verticalSyncCount);

    public void ApplyVerticalSync(bool enabled, int verticalSyncCount);
}
