using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Shell.Contracts;

/// <summary>
/// Everything a startup job needs — the node tree, the loaded settings and the launch arguments; and the one bridge
/// from the engine, because a "world" folder has no references to Godot (KD-29) and may not even reach Godot (KD-22).
/// </summary>
public sealed class ClientContext
{
    /// <summary>
    /// There is one service per exact type argument, and a later Provide of the same type replaces
    /// the earlier one. A service published as a concrete type is not found through its interface,
    /// and vice versa. The cast in Service cannot fail, because Provide stores each value under its
    /// own typeof(T).
    /// </summary>
    private readonly Dictionary<Type, object> _services = [];

    /// <summary>Initializes a context.</summary>
    public ClientContext(
        Node3D world,
        Node screenRoot,
        Camera3D? camera,
        bool played,
        ISettingsStore settings,
        IKeyMappingRegistry keys,
        IGameLocks locks,
        LaunchArguments launch)
    {
        // Every other dependency is checked here, so members can use them without null checks.
        World = world ?? throw new ArgumentNullException(nameof(world));
        ScreenRoot = screenRoot ?? throw new ArgumentNullException(nameof(screenRoot));
        // This is the only dependency allowed to be null; it is null when no exhibition is
        // present.
        Camera = camera;
        Played = played;
        Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        Keys = keys ?? throw new ArgumentNullException(nameof(keys));
        Locks = locks ?? throw new ArgumentNullException(nameof(locks));
        Launch = launch ?? throw new ArgumentNullException(nameof(launch));
    }

    /// <summary>The 3D work of the exhibition.</summary>
    public Node3D World { get; }

    /// <summary>The UI root. Screens are parented <i>here</i> — never to the lock handle's node.</summary>
    public Node ScreenRoot { get; }

    /// <summary>
    /// The exhibition's camera, when the exhibition is present (KD-28). <i>Not the controller's rig:</i> the
    /// controller lives under <see cref="World"/>, so its instancing makes it absent until play, and a reference taken
    /// at construction is dead by the first title tick (DESIGN §9.2) — re-read per use, not cached. The deleted loop
    /// closed this gap by reading the concrete <c>Exhibition</c>'s own property; this is that, behind the bridge.
    /// </summary>
    public Camera3D? Camera { get; }

    /// <summary>Whether Play was chosen — gives the interface controller its starting mode.</summary>
    public bool Played { get; }

    /// <summary>The loaded user settings — readable only (KD-25).</summary>
    public ISettingsStore Settings { get; }

    /// <summary>The key mapping registry — defaults from the catalogue, effective from the store.</summary>
    public IKeyMappingRegistry Keys { get; }

    /// <summary>The three reasons to stop walking.</summary>
    public IGameLocks Locks { get; }

    /// <summary>The parsed launch arguments — Phase 3's data-root override first (§6).</summary>
    public LaunchArguments Launch { get; }

    /// <summary>The resolved launch values — <i>not</i> the settings. KD-30.</summary>
    public IReadOnlyDictionary<string, string> LaunchValues => Launch.Values;

    /// <summary>Publish a service for a job further up the pipeline.</summary>
    public void Provide<T>(T service) where T : class =>
        _services[typeof(T)] = service ?? throw new ArgumentNullException(nameof(service));

    /// <summary>Resolve a published service, or <c>null</c> when no job published that type.</summary>
    public T? Service<T>() where T : class =>
        _services.TryGetValue(typeof(T), out var service) ? (T)service : null;
}
