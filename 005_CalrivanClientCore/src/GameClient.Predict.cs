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

    /// <summary>The bodies of snapshot <paramref name="seq"/> the own body and aim meet, as the
    /// server's mover sees them: every standing monster (a contact point and a pad candidate) and
    /// every npc, as blocker triples at their contact radius (npcs 400 mm).</summary>
    private void TakeMonsters(ushort seq)
    {
        _monstersN = _padCandidatesN = _blockersN = 0;
        if (!_snap.TryGet(seq, out ReadOnlySpan<EntityState> rows)) return;
        foreach (ref readonly var e in rows)
        {
            bool monster = e.Kind == (byte)BodyKind.Monster && e.Hp > 0;
            if (!monster && e.Kind != (byte)BodyKind.Npc) continue;
            int x = Quant.Mm(e.Qx), y = Quant.Mm(e.Qy);
            int radius = monster ? BodyRadiusOf(e.Id) : 400;
            if (_blockersN + 3 > _blockers.Length) Array.Resize(ref _blockers, _blockers.Length * 2);
            _blockers[_blockersN++] = x;
            _blockers[_blockersN++] = y;
            _blockers[_blockersN++] = BodyBlock.Contact(radius);
            if (!monster) continue;
            if (_monstersN + 2 > _monstersXY.Length) Array.Resize(ref _monstersXY, _monstersXY.Length * 2);
            _monstersXY[_monstersN++] = x;
            _monstersXY[_monstersN++] = y;
            if (_padCandidatesN == _padCandidates.Length) Array.Resize(ref _padCandidates, _padCandidates.Length * 2);
            _padCandidates[_padCandidatesN++] = new PadCandidate(e.Id, e.Gen, x, y, radius);
        }
    }
}
}
