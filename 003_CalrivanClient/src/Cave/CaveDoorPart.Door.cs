using Calrivan.Client.Instance;
using Calrivan.World.Ports;

namespace Calrivan.Client.Cave;

public sealed partial class CaveDoorPart
{
    /// <summary>The cave door whose end the own body stands at, within <see cref="ReachMm"/>; the first in
    /// authored order wins.</summary>
    private bool Find()
    {
        if (_zone is null || Host?.Client is not { Welcomed: true, HasPrediction: true } c || c.OwnDown) return false;
        var doors = _zone.Zone.Doors;
        for (int i = 0; i < doors.Length; i++)
        {
            if (doors[i].Kind != ZoneDoorKind.SharedCave) continue;
            var side = DoorRules.SideNear(in doors[i], c.Predicted.X, c.Predicted.Y, ReachMm);
            if (side == DoorSide.None) continue;
            Door = i;
            Side = side;
            return true;
        }
        return false;
    }

    /// <summary>The name key of the cave the door in reach opens into; empty when its cave file is missing.</summary>
    private string CaveName()
    {
        if (_zone is null || Door < 0) return "";
        int cave = _zone.Zone.Doors[Door].Cave;
        return cave >= 0 && cave < _zone.CaveFiles.Count ? CaveView.NameKey(_zone.CaveFiles[cave].Key) : "";
    }

    /// <summary>Asks the server to carry the body across; the fade and the cave follow from its answer.</summary>
    private void Press(PromptPress press)
    {
        if (_zone is null || Door < 0 || Host?.Client is not { } c) return;
        if (c.UseDoor(_zone.Zone.Doors[Door].Id) != 0) Uses++;
    }
}
