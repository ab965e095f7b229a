/*
 * Holds run-shop state: a client-minted intent channel, whose rejects RouteRejects routes to it,
 * and a list of modifier fx packets.
 */
using Obririx.Net;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using Obririx.Net.Action;

namespace Calrivan.ClientCore {
public sealed partial class GameClient
{
    // ---- roguelike run: modifiers, altar, fx beat ----------------------
    private readonly IntentChannel<RunShopPacket> _runShopIntent = new();
    private readonly System.Collections.Generic.List<ModifierFxPacket> _modifierFx = new();
}
}
