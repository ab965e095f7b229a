using System;
using Obririx.Net;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.ClientCore;

/// <summary>The fishing catch window's client state: the server-authored bar between cast and
/// result, the local press prediction, and the catch, log and board receipts.</summary>
public sealed partial class GameClient
{
    /// <summary>The line in the water — set on the cast packet's arrival, cleared with the bar.</summary>
    public FishCastPacket? FishCast { get; private set; }

    /// <summary>The authority's echo of the last fishing window.</summary>
    public FishResultPacket? LastFishResult { get; private set; }

    /// <summary>How many fishing results this client has received.</summary>
    public long FishResults { get; private set; }

    /// <summary>This client's immediate verdict for the last marker press. Null outside a window.</summary>
    public (FishOutcome Outcome, ReelGrade Grade)? PredictedFish { get; private set; }

    /// <summary>The last catch toast this client received — null until one lands.</summary>
    public FishCaughtPacket? LastCaught { get; private set; }

    /// <summary>How many catch toasts this client has received.</summary>
    public long CaughtCount { get; private set; }

    /// <summary>The window's bar at render time. Idle when no window is open.</summary>
    public FishLook FishAt(long nowMs) =>
        FishCast is { } ? _fishLine.At(MeterClock(nowMs)) : default;

    /// <summary>A marker press on this client's meter clock, predicted locally; the server remains
    /// sole authority. Returns the immediate verdict, or null when the press is ignored (not
    /// welcomed, no window, or the predictor refuses the press).</summary>
    public (FishOutcome Outcome, ReelGrade Grade)? RequestFishPress(long nowMs)
    {
        // With no welcome or no open window, nothing is queued and PredictedFish is left
        // unchanged.
        if (!Welcomed || !FishCast.HasValue) return null;
        long clock = MeterClock(nowMs);
        if (!_fishLine.CanPress(clock)) return null;
        // Action 8 rides the next input tick, stamped with the meter clock. Any later action
        // request made before that tick overwrites it.
        _pendActionId = 8;
        _pendActionArg = 0;
        _pendActionView = clock;
        FishOutcome outcome = _fishLine.Press(clock, out ReelGrade grade);
        PredictedFish = (outcome, grade);
        return PredictedFish;
    }

    private void OnFishCast(ReadOnlySpan<byte> data)
    {
        SkillsReceived++;
        FishCastPacket c = Packet.Read<FishCastPacket>(data);
        FishCast = c;
        // A new cast drops the previous window's result and prediction so they cannot show against
        // the new line.
        LastFishResult = null;
        PredictedFish = null;
        _fishLine.Cast(c.Setup);
    }

    private void OnFishResult(ReadOnlySpan<byte> data)
    {
        SkillsReceived++;
        FishResultPacket r = Packet.Read<FishResultPacket>(data);
        LastFishResult = r;
        FishResults++;
        // The result is stored and counted even with no window open, but only an open window is
        // confirmed.
        if (FishCast is not { }) return;
        _fishLine.Confirm(r);               // the derived window switches to the authority's
        // Any other outcome keeps the window open for further presses.
        if (r.Outcome is FishOutcome.Stop)
            FishCast = null;                // refusal ends the window
    }

    private void OnFishCaught(ReadOnlySpan<byte> data)
    {
        LastCaught = Packet.Read<FishCaughtPacket>(data);
        CaughtCount++;
    }

    private void ResetFishing()
    {
        FishCast = null;
        LastFishResult = null;
        PredictedFish = null;
        _fishLine.End();
    }

    // --- The pond's own records ----------------------------------------------

    /// <summary>How many fishing-log packets have arrived; <see cref="FishLog"/> holds the
    /// latest table.</summary>
    public long FishLogs { get; private set; }

    /// <summary>How many fishing-board packets have arrived.</summary>
    public long FishBoards { get; private set; }

    /// <summary>The opened board — null until one with a board arrives, or after it is closed.</summary>
    public FishBoardPacket? FishBoard { get; private set; }

    /// <summary>Close the opened board window.</summary>
    public void CloseFishBoard() => FishBoard = null;

    /// <summary>Look up one pond's personal-best row — null when unrecorded.</summary>
    public FishLogLine? FishLogOf(uint fish)
    {
        foreach (FishLogLine line in FishLog)
            if (line.Fish == fish) return line;
        return null;
    }

    private void OnFishLog(ReadOnlySpan<byte> data)
    {
        FishLog = Packet.Read<FishLogPacket>(data).Lines;   // the authoritative table arrives
        FishLogs++;
    }

    private void OnFishBoard(ReadOnlySpan<byte> data)
    {
        FishBoardPacket board = Packet.Read<FishBoardPacket>(data);
        // A Board of 0 means no board, which closes the window just as CloseFishBoard does.
        FishBoard = board.Board != 0 ? board : null;
        FishBoards++;
    }
}
