using Obririx.Net;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- test hooks -------------------------------------------------------------
    private readonly byte[] _testHookOut = new byte[10];
}
}
