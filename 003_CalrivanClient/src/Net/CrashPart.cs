/*
 * Sets up one process-wide crash reporter when the simulation starts, and on each update, after
 * the client has run, lets it send through the game client. Install connects the reporter to the
 * mark log ring for recent lines, to unhandled .NET exceptions, and to Godot's logging through
 * CrashLogger. CrashLogger forwards engine errors but holds back repeats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Godot;
using Calrivan.Client.Net.Marks;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Net;

public sealed class CrashPart : INetSimPart
{
    public const string Folder = "user://crash";

    public static CrashReporter? Reporter { get; private set; }

    public NetSimPhase Phase => NetSimPhase.AfterClientUpdate;

    public void OnStarted(GameClient client, IControlSource controls) => Install();

    public void Update(long nowMs, in ControlFrame frame, GameClient client)
    {
        if (Reporter is not null && Reporter.Pump(client))
        {
            GD.Print("crash: sending the last run's crash report");
        }
    }

    /// <summary>
    /// The static Reporter makes repeat calls return early, so the handlers and the logger are
    /// attached only once. Reporter is assigned last, after both hooks are in place.
    /// </summary>
    public static CrashReporter Install()
    {
        if (Reporter is not null)
        {
            return Reporter;
        }
        var ring = MarkLogRing.Install();
        var reporter = new CrashReporter(ProjectSettings.GlobalizePath(Folder), Facts(), () => Tail(ring));
        reporter.TakePending();
        AppDomain.CurrentDomain.UnhandledException += reporter.OnUnhandledException;
        OS.AddLogger(new CrashLogger(reporter));
        Reporter = reporter;
        return reporter;
    }

    private static string Facts()
    {
        var inv = CultureInfo.InvariantCulture;
        // Builds three newline-separated key=value lines, formatted with the invariant culture so
        // the output does not depend on the player's locale.
        return string.Create(inv, $"client_build={BuildInfo.Commit} protocol={140}\n")
            + string.Create(inv, $"os={OS.GetName()} {OS.GetVersion()} locale={OS.GetLocale()}\n")
            + string.Create(inv, $"gpu={RenderingServer.GetVideoAdapterName()} renderer={RenderingServer.GetCurrentRenderingMethod()}");
    }

    private static IReadOnlyList<string> Tail(MarkLogRing ring)
    {
        var now = MarkLogRing.NowMs;
        var lines = new List<string>();
        foreach (var (atMs, text) in ring.Snapshot())
        {
            // Every entry is timed against the single now value read before the loop.
            lines.Add(MarkCapture.LogLine(now, atMs, text));
        }
        return lines;
    }
}

public partial class CrashLogger : Logger
{
    public const int RewriteMs = 10000;

    private readonly CrashReporter? _reporter;
    private bool _exceptionRecorded;
    private readonly object _gate = new();
    /// <summary>
    /// Starts far in the past so the first error passes the RewriteMs check. Using half of MinValue
    /// keeps now - _lastWriteMs from overflowing.
    /// </summary>
    private long _lastWriteMs = long.MinValue / 2;

    /// <summary>
    /// With no reporter, _LogError returns at once, so this instance records nothing.
    /// </summary>
    public CrashLogger()
    {
    }

    public CrashLogger(CrashReporter reporter)
    {
        _reporter = reporter;
    }

    public override void _LogError(string function, string file, int line, string code, string rationale, bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
    {
        if (errorType != (int)ErrorType.Error || _reporter is null)
        {
            return;
        }
        var message = string.IsNullOrEmpty(rationale) ? code : rationale;
        var isException = message.Contains("Exception", StringComparison.Ordinal);
        var now = MarkLogRing.NowMs;
        lock (_gate)
        {
            // Exceptions always pass. Any other error is dropped once an exception has been
            // recorded, or if it comes within RewriteMs of the last write. For example, after a
            // write at 0 ms, an error at 4000 ms is dropped and one at 12000 ms is recorded.
            if (!isException && (_exceptionRecorded || now - _lastWriteMs < RewriteMs))
            {
                return;
            }
            _lastWriteMs = now;
            _exceptionRecorded |= isException;
        }
        // Record runs outside the lock; only the throttle state is guarded.
        _reporter.Record(isException ? "exception" : "error", $"{message}\n  at {function} ({Path.GetFileName(file)}:{line})");
    }
}
