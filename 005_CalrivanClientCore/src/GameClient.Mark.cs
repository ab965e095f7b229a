using Calrivan.World.Ports;
using System.Buffers.Binary;
using Obririx.Net;
using Calrivan.World;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- target mark -----------------------------------------------------------
    private readonly byte[] _markOut = new byte[122];
}
}
