using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.Protocol;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- trade ---------------------------------------------------------
    private readonly IntentChannel<TradeIntentPacket> _tradeIntent = new();
}
}
