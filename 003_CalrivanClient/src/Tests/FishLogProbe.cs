/*
 * Test helper that reaches into a running client shell, takes its fish-log and records-board parts
 * from the shell's service context, and feeds them canned data through their test hooks. Attach
 * must succeed before the fixture methods run, because they use the cached parts without null
 * checks. The state readers instead return an empty string when nothing is attached.
 */
using Godot;

namespace Calrivan.Client.Tests;

/// <summary>Probe felið á fanga-skelina lógbókinni og metahillunni.</summary>
public partial class FishLogProbe : Node
{
    private Ui.FishLog.FishLogPart _log;
    private Ui.FishLog.RecordsBoardPart _board;

    /// <summary>
    /// Returns true only when the node is a ClientShell and both services resolve; on failure the
    /// fields keep whatever was fetched.
    /// </summary>
    public bool Attach(Node shell)
    {
        if (shell is not Shell.Runtime.ClientShell real) return false;
        _log = real.Context.Service<Ui.FishLog.FishLogPart>();
        _board = real.Context.Service<Ui.FishLog.RecordsBoardPart>();
        return _log != null && _board != null;
    }

    /// <summary>Fimm línur.</summary>
    public void UseFixture()
    {
        _log.TestLines = new[]
        {
            new Protocol.FishLogLine(Calrivan.World.Ports.ContentId.Hash("tardale:pond_perch"), 23, 29, 4, true),
            new Protocol.FishLogLine(Calrivan.World.Ports.ContentId.Hash("tardale:silver_roach"), 6, 27, 1, true),
            new Protocol.FishLogLine(Calrivan.World.Ports.ContentId.Hash("tardale:mill_bream"), 2, 48, 0, true),
            new Protocol.FishLogLine(Calrivan.World.Ports.ContentId.Hash("tardale:old_mossback"), 0, 0, 0, true),
            new Protocol.FishLogLine(Calrivan.World.Ports.ContentId.Hash("tardale:ember_grayling"), 1, 71, 1, true),
        };
    }

    /// <summary>Hillan þrjár línur.</summary>
    public void ShowBoard(int records)
    {
        // The array length comes straight from the argument and names come from a five-entry list,
        // so more than five records or a negative count throws. Scores fall by seven per rank, so
        // three records give 96, 89 and 82.
        var top = new Protocol.FishRecord[records];
        var names = new[] { "Astrid", "Bjorn", "Elin", "Hakon", "Sigrid" };
        for (int i = 0; i < records; i++) top[i] = new Protocol.FishRecord(names[i], 96 - i * 7);
        _board.Test = new Protocol.FishBoardPacket
        {
            Board = 1,
            Lines = new[]
            {
                new Protocol.FishBoardLine(Calrivan.World.Ports.ContentId.Hash("tardale:silver_roach"), new[]
                {
                    new Protocol.FishRecord("Elin", 31), new Protocol.FishRecord("Astrid", 28),
                }),
                new Protocol.FishBoardLine(Calrivan.World.Ports.ContentId.Hash("tardale:weir_pike"), top),
                new Protocol.FishBoardLine(Calrivan.World.Ports.ContentId.Hash("tardale:old_mossback"), new[]
                {
                    new Protocol.FishRecord("Hakon", 211),
                }),
            },
        };
    }

    /// <summary>
    /// Clearing the test packet leaves the board with no injected data.
    /// </summary>
    public void ServerClose() => _board.Test = null;

    public string LogState() => _log?.StateText() ?? "";
    public string BoardState() => _board?.StateText() ?? "";
}
