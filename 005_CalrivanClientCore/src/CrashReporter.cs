using Calrivan.Protocol;

namespace Calrivan.ClientCore;

/// <summary>
/// Crash reports: a crash is written to a pending file in one directory,
/// later claimed for delivery and sent to the server once the connection
/// is welcomed.
/// </summary>
public sealed class CrashReporter
{
  public const string PendingFile = "crash-pending.txt";
  public const string SentFile = "crash-sent.txt";
  public const string CauseException = "exception";
  public const string CauseError = "error";

  /// <summary>the detail's own head size: enough for one whole description,
  /// never the exception's full message (an assertion's can be a page).</summary>
  public const int MaxDetailChars = 200;

  private readonly string _dir;
  private readonly string _facts;
  private readonly Func<IReadOnlyList<string>> _tail;
  private readonly object _gate = new();
  private ReportBody? _pending;
  public static ReportBody Body(string text)
  {
    var all = new List<string>(
      text.Replace("\r", "", StringComparison.Ordinal).Split('\n'));
    // The file is laid out as info lines, a blank line, one detail block, a blank line, then the
    // tail. The first blank line ends the info.
    var sep = all.IndexOf("");
    if (sep < 0) sep = all.Count;
    var info = string.Join('\n', all.GetRange(0, sep));
    // facts + blank + detail head + blank
    all.RemoveRange(0, Math.Min(all.Count, sep + 1));
    // Record writes the detail with no blank lines, so the next blank line ends it.
    var end = all.IndexOf("");
    if (end < 0) end = all.Count;
    // Only the detail's first line goes into the description.
    var d = all.Count > 0 ? all[0] : "";
    if (d.Length > MaxDetailChars) d = d[..MaxDetailChars];
    while (all.Count > 0 && all[^1].Length == 0) all.RemoveAt(all.Count - 1);
    return new()
    {
      Kind = ReportKind.Exception,
      Description = "crash (" + ReportBody.InfoValue(info, "cause")
                      + "): " + d,
      Info = info,
      Log = ReportBody.GzipLines(all, 65_536, Math.Min(end, all.Count)),
    };
  }

  public CrashReporter(string dir, string facts,
      Func<IReadOnlyList<string>> tail)
  {
    _dir = dir;
    // Trimmed so the "\n\n" after the facts makes exactly one blank line. An extra one would leave
    // Body with an empty detail.
    _facts = facts.TrimEnd('\n');
    _tail = tail;
  }

  /// <summary>Crash reports delivered to the server so far.</summary>
  public int Sent { get; private set; }

  /// <summary>The <c>AppDomain.UnhandledException</c> seam.</summary>
  public void OnUnhandledException(object? sender,
      UnhandledExceptionEventArgs e) =>
    Record(CauseException,
      e.ExceptionObject?.ToString() ?? "unknown exception");

  /// <summary>
  /// Hold one crash: the cause, the facts, the detail (its non-blank lines)
  /// and the tail lines, written to the pending file for the connection to
  /// deliver. Returns false when the file could not be written.
  /// </summary>
  public bool Record(string cause, string detail)
  {
    try
    {
      var sb = new System.Text.StringBuilder();
      sb.Append("cause=").Append(cause).Append('\n')
        .Append(_facts).Append("\n\n");
      // Blank lines inside the detail would otherwise end the block early when Body reads it.
      sb.Append(OneBlock(detail)).Append("\n\n");
      foreach (var line in _tail()) sb.Append(line).Append('\n');
      lock (_gate)
      {
        Directory.CreateDirectory(_dir);
        // The report is written whole to a temp file and then moved over the pending one, so a
        // reader never sees half a report. A newer crash replaces an unclaimed one.
        var tmp = Path.Combine(_dir, PendingFile + ".tmp");
        File.WriteAllText(tmp, sb.ToString(),
          new System.Text.UTF8Encoding(false));
        File.Move(tmp, Path.Combine(_dir, PendingFile), true);
      }
      return true;
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                               || ex is ArgumentException)
    {
      // Only I/O, access and argument failures are reported as false; anything else propagates.
      return false;
    }
  }

  private static string OneBlock(string text)
  {
    var sb = new System.Text.StringBuilder(text.Length);
    foreach (var raw in text.Replace("\r", "", StringComparison.Ordinal)
                             .Split('\n'))
      if (!string.IsNullOrWhiteSpace(raw)) sb.Append(raw).Append('\n');
    return sb.ToString().TrimEnd('\n');
  }

  /// <summary>
  /// Claim the pending report for delivery: the file becomes <c>crash-sent.txt</c>
  /// (a rename in one directory — no half-written report), and the body is
  /// held in memory until <see cref="Pump"/> sends it; a later claim replaces
  /// a body not yet sent.
  /// </summary>
  public ReportBody? TakePending()
  {
    var holding = Path.Combine(_dir, PendingFile);
    string text;
    try
    {
      // The same lock as Record, so a claim cannot interleave with a pending file being moved into
      // place.
      lock (_gate)
      {
        if (!File.Exists(holding)) return null;
        text = File.ReadAllText(holding, System.Text.Encoding.UTF8);
        File.Move(holding, Path.Combine(_dir, SentFile), true);
      }
    }
    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
    {
      return null;
    }
    var body = Body(text);
    _pending = body;
    return body;
  }

  /// <summary>Send the held crash report once the client is welcomed and not
  /// already sending a report; a refused send keeps it held for the next
  /// call.</summary>
  public bool Pump(GameClient client)
  {
    if (_pending is null || !client.Welcomed || client.ReportSending)
      return false;
    // A null result means the send was refused; the body stays held for the next Pump.
    if (client.SendReport(_pending) is null) return false;
    _pending = null;
    Sent++;
    return true;
  }
}
