using System;

namespace Calrivan.Client.Settings.Contracts;

/// <summary>The device the player last used, and the glyphs its prompts are drawn with.</summary>
public interface IActiveInput
{
    public InputDevice Device { get; }

    public GlyphFamily GlyphFamily { get; }

    /// <summary>
    /// Fires with no payload; a listener reads Device and GlyphFamily again.
    /// </summary>
    public event Action Changed;
}
