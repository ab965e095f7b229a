using Godot;

namespace Calrivan.Client.Net.Marks;

/// <summary>
/// Keeps the last few minutes of what the game printed, so a mark can carry the log
/// around the moment of the press. Installed as a Godot logger once per process: a mark
/// is most often pressed exactly when something went wrong, and the trouble's own lines
/// must still be in the window.
/// </summary>
public partial class MarkLogRing : Logger
{
    /// <summary>How far back, in milliseconds, the log a mark carries reaches.</summary>
    public const int KeepMs = 300_000;

    /// <summary>Hard cap on held lines whatever their time; a line burst must not
    /// become a memory problem.</summary>
    public const int MaxLines = 20_000;

    /// <summary>
    /// Starts at type initialization; every line time and every mark's LogNowMs come from this one
    /// monotonic clock.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
    private static MarkLogRing? _installed;

    private readonly System.Collections.Generic.Queue<(long ms, string text)> _lines = new();
    /// <summary>
    /// Add and Snapshot both take this lock, so a line arriving during a copy cannot corrupt the
    /// queue.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>Register the ring as a Godot logger (once per process) and return it.</summary>
    /// <returns>The installed ring.</returns>
    public static MarkLogRing Install()
    {
        if (_installed is not null)
        {
            return _installed;
        }

        _installed = new MarkLogRing();
        OS.AddLogger(_installed);
        return _installed;
    }

    /// <summary>Monotonic client millisecond clock; line times and mark times share it.</summary>
    public static long NowMs => Clock.ElapsedMilliseconds;

    /// <inheritdoc/>
    public override void _LogMessage(string message, bool error) =>
        Add((error ? "ERR  " : "") + message.TrimEnd('\n', '\r'));

    /// <inheritdoc/>
    public override void _LogError(string function, string file, int line, string code, string rationale,
        bool editorNotify, int errorType, Godot.Collections.Array<ScriptBacktrace> scriptBacktraces)
    {
        // The rationale is preferred over the failing code text when there is one.
        string text = string.IsNullOrEmpty(rationale) ? code : rationale;
        // Godot itself uses Logger.ERROR_TYPE_WARNING (1); everything else is an error.
        Add($"{(errorType == (int)ErrorType.Warning ? "WARN" : "ERR ")} {text} ({function} {System.IO.Path.GetFileName(file)}:{line})");
    }

    /// <summary>Add one line, stamped with the client clock.</summary>
    /// <param name="text">Line without a timestamp prefix.</param>
    public void Add(string text)
    {
        long now = NowMs;
        lock (_gate)
        {
            _lines.Enqueue((now, text));
            // Trimming on each add keeps the queue bounded even during a burst.
            Trim(now);
        }
    }

    /// <summary>The lines of the last <see cref="KeepMs"/>, oldest first; what lands
    /// in a mark's log file. Copied out under the lock.</summary>
    /// <returns>(client millisecond, text) pairs, chronological.</returns>
    public System.Collections.Generic.List<(long Ms, string Text)> Snapshot()
    {
        lock (_gate)
        {
            // Trimmed again here, so a quiet spell still drops lines older than the window.
            Trim(NowMs);
            return [.. _lines];
        }
    }

    private void Trim(long now)
    {
        // A line exactly KeepMs old stays, because the test is strictly greater. Past MaxLines the
        // oldest lines go first, whatever their age.
        while (_lines.Count > MaxLines || (_lines.Count > 0 && now - _lines.Peek().ms > KeepMs))
        {
            _lines.Dequeue();
        }
    }
}
