using Obririx.Net.Action;
using Calrivan.Protocol;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- vendor ---------------------------------------------------------
    private readonly IntentChannel<VendorIntentPacket> _vendorIntent = new();
}
}
