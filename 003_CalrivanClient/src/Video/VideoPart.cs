using Godot;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;

namespace Calrivan.Client.Video;

/// <summary>
/// Registers <c>video.presets</c>: the graphics grain only. The graphics preset routes one preset
/// through the renderer; the whole-scene render scale is measured underneath it
/// (<see cref="RenderScale"/>).
/// </summary>
public sealed class VideoPart : ILaunchPart
{
    private ClientContext? _context;
    private VideoNode? _node;

    public string Id => "video.presets";
    public int Order => 850;

    public void Attach(ClientContext context)
    {
        // An unplayed context leaves _context null, so Detach skips the unsubscribe.
        if (!context.Played) return; // staging owns no renderer state
        _context = context;
        _node = new VideoNode(context.Settings, RenderScale.Override(context.LaunchValues))
        {
            Name = "VideoPresets",
        };
        context.ScreenRoot.AddChild(_node);
        context.Settings.Changed += OnChanged;
    }

    public void Detach()
    {
        // Unhooks the handler so later settings changes no longer call into this part after it is
        // detached.
        if (_context != null) _context.Settings.Changed -= OnChanged;
        LaunchNodes.Free(_node);
        _node = null;
        _context = null;
    }

    private void OnChanged(SettingsChange change)
    {
        // Only a full or graphics change reapplies the preset; every other kind is ignored.
        if (change == SettingsChange.All || change == SettingsChange.Graphics) _node?.Apply();
    }
}
