using System;
using Godot;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;

namespace Calrivan.Client.World;

// The tiers and the roles, in one place, because every renderer that
// builds a chunk mesh uses them and the layer stacking depends on them
// being the same constants everywhere. The order is the draw order:
// opaque roles first, so the translucent ones below blend over them.
public enum CellTier { Near, Mid, Far }

/// <summary>
/// Solid is 0 and Void is 7, and these numbers are the draw order, so a new role goes where it
/// should draw.
/// </summary>
public enum MeshRole { Solid, Foliage, Glow, GlowCore, DryrotGlow, Flame, Flow, Void, EyesWhite, Mat, Paint }
