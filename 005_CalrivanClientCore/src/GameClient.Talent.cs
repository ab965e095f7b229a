using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- talents (cast-gated) --------------------------------------------
    private readonly IntentChannel<TalentIntentPacket> _talentIntent = new();
    /// <summary>Newest talent_cast `at` per caster.</summary>
    private readonly System.Collections.Generic.Dictionary<uint, uint> _talentCastAt = new();
}
}
