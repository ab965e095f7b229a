using System;
using Godot;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>The interface's scale: how it is computed, and the value currently applied.</summary>
public interface IUiScale
{
    /// <summary>
    /// The layout divisors behind the computation.
    /// </summary>
    public UiScaleTunables Tunables { get; }

    /// <param name="screenSize">The client root canvas's logical size.</param>
    /// <param name="dpi">Screen ppi when the platform reports one (0 otherwise).</param>
    /// <param name="userScale">The player's accessibility slider.</param>
    /// <param name="bigPicture">True while hosted in Steam Big Picture.</param>
    public float Compute(Vector2 screenSize, float dpi, float userScale, bool bigPicture);

    /// <summary>The applied scale. Anything that builds or measures a control reads this.</summary>
    public float Current { get; }

    /// <summary>
    /// Fires when <see cref="Current"/> changes. A window re-measures its own footprint on this.
    /// </summary>
    public event Action<float>? Changed;
}
