using Calrivan.Client.UiShell.Contracts;

namespace Calrivan.Client.UiShell.Windows;

/// <summary>
/// A tab scoped to a single game object (a machine, a corner, an animal).
///
/// Attach is called before show, so a tab has always been handed its object by the time
/// it appears. Shown/Hidden fire on a tab switch; the window's open/close is routed
/// through ObjectWindow.
/// </summary>
public abstract class ObjectTab<TObject> : IObjectTab<TObject>, IWindowTabLifecycle
{
    /// <summary>
    /// This holds default until Attach runs.
    /// </summary>
    public TObject Object { get; private set; } = default!;

    /// <summary>
    /// An override that skips the base call leaves Object at default.
    /// </summary>
    public virtual void Attach(TObject obj) => Object = obj;

    public abstract void OnShown();

    public abstract void OnHidden();
}
