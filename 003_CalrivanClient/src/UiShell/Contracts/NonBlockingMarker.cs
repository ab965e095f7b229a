using GameFeature = Calrivan.Client.Shell.Contracts.GameFeature;
using NonBlockingMarker = Calrivan.Client.UiShell.Contracts.NonBlockingMarker;

namespace Calrivan.Client.UiShell.Contracts;

/// <summary>
/// A visible scene-tree item that is deliberately excluded from
/// ManagedBlockingFeatures. Discovery tests use this instead of an unexplained
/// ignore list.
/// </summary>
public sealed record NonBlockingMarker(GameFeature BlocksFeatures);
