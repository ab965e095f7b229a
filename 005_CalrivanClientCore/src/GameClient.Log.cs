using Obririx.Net;
using Calrivan.World.Ports;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- combat log ------------------------------------------------------------

    private readonly GameLogEntry[] _logScratch = new GameLogEntry[2];

}
}
