/*
 * Graphics preferences; preset and shadow level default to High unless an initializer sets them.
 */
namespace Calrivan.Client.Settings.Contracts;

public sealed record GraphicsSettings(AntiAliasing AntiAliasing, bool VerticalSync, int VerticalSyncCount)
{
	public GraphicsPreset Preset { get; init; } = GraphicsPreset.High;
	public ShadowLevel Shadows { get; init; } = ShadowLevel.High;
}
