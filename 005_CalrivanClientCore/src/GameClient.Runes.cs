using System.Collections.Generic;
using Obririx.Net;
using Obririx.Net.Action;
using Calrivan.World.Ports;
using Calrivan.Protocol;
namespace Calrivan.ClientCore {
// Runes: the Focus meter, chained combos, and the UI's casting rings.
public sealed partial class GameClient
{
	/// <summary>
	/// Rejects for this lane arrive through RuneReject in RouteRejects.
	/// </summary>
	private readonly IntentChannel<RuneIntentPacket> _runeIntent = new();
    /// <summary>Rune cast events the UI draws the caster's ring from (drain locally).</summary>
    public List<RuneCastPacket> RuneEvents { get; } = new();
}
}
