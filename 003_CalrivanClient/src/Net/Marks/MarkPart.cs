using System;
using System.IO;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Marks;

/// <summary>
/// The mark key: freezes what the client believes with the log window around it, tells the
/// server, and writes the file under <see cref="MarkCapture.Folder"/>. The note key asks for a note
/// first (<see cref="NoteRequested"/>); the finished note writes the file and may send a report.
/// Feeds the playtest log into the ring every frame, so a mark carries it.
/// </summary>
public sealed class MarkPart : INetSimPart
{
    /// <summary>Marks closer together than this are refused.</summary>
    public const int MinGapMs = 2000;

    readonly PlaytestLog _playtest = new();
    IControlSource? _controls;
    GameClient? _client;
    long _lastMs = long.MinValue / 2;

    public MarkLogRing? Log { get; set; }

    public event Action<string>? Saved;
    public event Action? TooSoon;
    public event Action<string>? Failed;
    public event Action<MarkCapture>? NoteRequested;

    public NetSimPhase Phase => NetSimPhase.AfterClientUpdate;

    public void OnStarted(GameClient client, IControlSource controls)
    {
        _client = client;
        _controls = controls;
    }

    public void Update(long nowMs, in ControlFrame frame, GameClient client)
    {
        if (Log is not null) _playtest.Observe(client, nowMs, Log, Engine.GetFramesPerSecond());
        if (_controls is null) return;
        var note = _controls.MarkNotePressed();
        if (!note && !_controls.MarkPressed()) return;
        if (nowMs - _lastMs < MinGapMs)
        {
            TooSoon?.Invoke();
            return;
        }
        _lastMs = nowMs;
        var capture = MarkCapture.Take(client, nowMs, Log);
        if (note) NoteRequested?.Invoke(capture);
        else Finish(capture, "");
    }

    /// <summary>Sends the mark with its note and writes the file.</summary>
    public void Finish(MarkCapture capture, string note)
    {
        var sent = _client?.SendMark(note) is not null;
        try
        {
            Saved?.Invoke(capture.Write(ProjectSettings.GlobalizePath(MarkCapture.Folder), note, sent));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Failed?.Invoke(e.Message);
        }
    }

    /// <summary>Sends the report: the note, the machine's info, the screenshot and the log window. False while
    /// the last one is still sending, or without a welcomed session.</summary>
    public bool SendReport(MarkCapture capture, string note, string info, byte[] shot)
        => _client?.SendReport(new ReportBody
        {
            Kind = ReportKind.Bug,
            ClientTick = (uint)capture.Tick,
            Description = note,
            Info = info,
            Screenshot = shot,
            Log = capture.GzipLog(ReportBody.MaxLogBytes),
        }) is not null;
}
