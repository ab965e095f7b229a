namespace Calrivan.Client.Instance;

using Godot;

/// <summary>The lantern prompt's variant.</summary>
public enum LanternPromptKind : byte
{
    /// <summary>No prompt.</summary>
    None,
    /// <summary>
    /// Byte-backed. None is 0, the default of an unset kind.
    /// </summary>
    Ready,
    Guarded,
    /// <summary>Your own channel.</summary>
    OwnChannel,
    /// <summary>Someone else's channel.</summary>
    Channel,
}
