using Godot;
using Calrivan.Protocol;

namespace Calrivan.Client.Instance;

public partial class InstanceLoader
{
	// The authored markers the art build leaves out: every point of the zone file, by its name,
	// since the objects view draws those live and a static copy would stand beside each one.
	static string[] ArtSkip(DungeonFile file) => [.. file.PointNames];
}
