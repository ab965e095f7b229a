using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// Where a cast's rod tip and angler sit, and how long the cast lasts.
/// </summary>
public readonly record struct CastAnchor(Vector3 RodTip, Vector3 Angler, float CastSeconds);
