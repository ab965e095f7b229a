using Calrivan.World.Ports;
using System.Runtime.CompilerServices;
using Obririx.Net.Action;

using Calrivan.Protocol;

namespace Calrivan.ClientCore {
// Own prediction and the monster scene the aim reads.
public sealed partial class GameClient
{
    /// <summary>
    /// Built with 256, the same count the input send schedule was given.
    /// </summary>
    private readonly Predictor<OwnPrediction, InputEntry, GameClient, OwnModel> _pred = new(256);
    private int[] _monstersXY = new int[64];

    // ---- pad target (pick the foe you meant) ---------------------------------
    private readonly PadTarget _padTarget = new();
    private PadCandidate[] _padCandidates = new PadCandidate[32];
    /// <summary>
    /// Not readonly, so these arrays can be replaced by larger ones.
    /// </summary>
    private int[] _blockers = new int[96];                          // blockers, whole pass
    private int[] _tickBlockers = new int[144];  // this tick's subset
}
}
