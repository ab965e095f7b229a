using Obririx.Net;
using Obririx.Net.Action;
using Obririx.Sim.Kernel;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>Client-side game client: a fixed-tick schedule, seq-stamped input, own-player
/// prediction reconciled against the server's echoes, plus the party, quest, board and repair
/// requests the player sends.</summary>
public sealed partial class GameClient
{
    // ----- OWN PLAYER: seq-stamped input as predicted truth, reconciled against echoes -----
    private bool TryOwnAt(out int x, out int y)
    {
        // A live prediction wins over the latest echoed sample. With neither, the position is (0,
        // 0) and the result is false.
        if (HasPrediction)
        {
            x = Predicted.X;
            y = Predicted.Y;
            return true;
        }
        bool ok = TryLatest(Self, out RemoteSample s, out _);
        (x, y) = ok ? (s.X, s.Y) : (0, 0);
        return ok;
    }
}
