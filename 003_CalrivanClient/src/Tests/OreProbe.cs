using Godot;
using Calrivan.Client.Net.Views;
using Calrivan.World.Ports;

namespace Calrivan.Client.Tests;

/// Puts a few real ore boulders where the gameplay camera is looking. Called
/// by a walkthrough.
public partial class OreProbe : Node
{
	/// world is the game's world node (its _model builds a model from its id)
	public bool Place(Node3D world)
	{
		var cam = world.GetViewport()?.GetCamera3D();
		if (cam == null) return false;

		// A spot on the ground low in the middle of the screen, where the player is
		// looking, and the boulders a few metres apart so none hides behind another.
		var screen = world.GetViewport().GetVisibleRect().Size;
		var pick = new Vector2(screen.X / 2, screen.Y * 0.8f);
		var o = cam.ProjectRayOrigin(pick);
		var dir = cam.ProjectRayNormal(pick);
		// A near-level ray never meets the ground plane, and the division below would blow up.
		if (Mathf.Abs(dir.Y) < 0.001f) return false;
		// The ray meets the plane y = 0. An origin at y 10 with dir.Y -0.5 lands 20 units along
		// the ray.
		var at = o + dir * (-o.Y / dir.Y);

		// Three boulders: copper, iron, and a spent copper one. The boulders are
		// plain world nodes, so it is the client's NodeView that gives each its
		// kind and charges.
		(string Model, string KindId, float Dx, int Charges)[] rocks =
		[
			("boulder_0", "tardale:copper_rock", -3.2f, 4),
			("boulder_1", "tardale:iron_rock", 0.0f, 4),
			("boulder_0", "tardale:copper_rock", +3.2f, 0),
		];
		for (var i = 0; i < rocks.Length; i++)
		{
			var (model, kind, dx, charges) = rocks[i];
			if (world.Call("_model", model).AsGodotObject() is not Node3D rock) return false;
			rock.Position = at + new Vector3(dx, 0, 0);
			rock.SetMeta("model", model);
			world.AddChild(rock);
			// Ids run 100, 101, 102, and zero charges make the third boulder spent.
			new NodeView(100 + i, ContentId.Hash(kind), rock, world).SetCharges(charges);
		}
		return true;
	}
}
