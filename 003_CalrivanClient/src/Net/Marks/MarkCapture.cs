using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Protocol;

namespace Calrivan.Client.Net.Marks;

/// <summary>
/// One mark key press, frozen: what the client believed at that instant plus the log
/// window, written to a file the tester can send. Plain data and plain text encodings.
/// </summary>
public sealed class MarkCapture
{
    /// <summary>Folder under the Godot user data directory.</summary>
    public const string Folder = "user://marks";

    /// <summary>UTC wall clock at the mark.</summary>
    public required DateTime Utc { get; init; }

    /// <summary>Client estimate of the server's tick at the mark (0 when the clock has
    /// not synchronized yet).</summary>
    public required long Tick { get; init; }

    /// <summary>The belief block: the time, the ids, the numbers and the counters,
    /// each line "key=value".</summary>
    public required string Header { get; init; }

    /// <summary>The last minutes of log lines with client milliseconds (elapsed ticks,
    /// not an estimate of the server's tick).</summary>
    public required List<(long Ms, string Text)> Log { get; init; }

    /// <summary>Client millisecond at which the window ends (the time of the press).</summary>
    public required long LogNowMs { get; init; }

    /// <summary>Name of the file this mark is written to: date, time and tick, so a list
    /// of files reads in order.</summary>
    public string FileName => $"{Utc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{Tick.ToString(CultureInfo.InvariantCulture)}.txt";

    /// <summary>The whole question in <paramref name="client"/>, frozen now.</summary>
    /// <param name="client">Session to read.</param>
    /// <param name="nowMs">Client clock at the mark.</param>
    /// <param name="log">Log ring to copy; null tolerated (log window stays empty).</param>
    /// <returns>The frozen capture.</returns>
    public static MarkCapture Take(GameClient client, long nowMs, MarkLogRing? log)
    {
        // Before the clock is ready the tick is 0. Otherwise the estimate is divided by 20, so an
        // estimate of 123456 gives tick 6172.
        long tick = client.ClockReady ? client.ServerTimeEstimate(nowMs) / 20 : 0;
        ClientStats s = client.Stats;
        var header = new StringBuilder();
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Read once, so the header's utc line, Utc and the file name all carry the same instant.
        DateTime utc = DateTime.UtcNow;
        header.Append("Hearthgrove playtest mark\n");
        header.Append("utc=").Append(utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", inv)).Append('\n');
        header.Append("tick=").Append(tick.ToString(inv)).Append(" (client estimate of the server tick at the key press)\n");
        // "-" until the client is welcomed, so the line is always present whatever the session
        // state.
        header.Append("own_entity=").Append(client.Welcomed ? client.Self.ToString(inv) : "-").Append('\n');
        // The provider overload formats every number with invariant culture, so the header reads
        // the same on any machine locale.
        header.Append(inv, $"rtt_ms={client.RttMs}\n");
        header.Append(inv, $"reconciles={s.Reconciles} mispredictions={s.Mispredictions} " +
                      $"action_mispredictions={s.ActionMispredictions} server_corrections={s.ServerCorrections}\n");
        header.Append(inv, $"large_corrections={s.LargeCorrections} max_correction_mm={s.MaxCorrectionMm} " +
                      $"contact_corrections={s.ContactCorrections} snaps={s.Snaps} respawn_resets={s.RespawnResets}\n");
        header.Append(inv, $"snapshots={s.Snapshots} decode_errors={s.DecodeErrors} " +
                      $"interp_starved={s.InterpStarved}/{s.InterpLookups}\n");
        // LogNowMs is read after Snapshot trimmed at the ring's own clock, so every line's offset
        // from it is zero or positive.
        return new MarkCapture
        {
            Utc = utc,
            Tick = tick,
            Header = header.ToString(),
            Log = log?.Snapshot() ?? [],
            LogNowMs = MarkLogRing.NowMs,
        };
    }

    /// <summary>The whole file as text: header, server answer, then the log lines in
    /// chronological order, each "[-12.345 s] text" (time relative to the press).</summary>
    /// <param name="note">Note the tester typed.</param>
    /// <param name="sent">True when the server agreed to take the mark.</param>
    /// <returns>File contents.</returns>
    public string Text(string note, bool sent)
    {
        var o = new StringBuilder(Header);
        // The note goes in as typed, after the frozen header and before the log.
        o.Append("note=").Append(note).Append('\n');
        o.Append("server_mark=").Append(sent ? "sent" : "not sent (no session or too soon after the last mark)").Append('\n');
        // KeepMs is 300000, so this heading reads "last 300 s" whatever the window actually held.
        o.Append("--- client log, last ").Append((MarkLogRing.KeepMs / 1000).ToString(CultureInfo.InvariantCulture)).Append(" s ---\n");
        foreach (string line in LogLines())
        {
            o.Append(line).Append('\n');
        }

        return o.ToString();
    }

    /// <summary>The log window as gzip bytes for the report body's log section: one
    /// line per record in the file's own format, the newest ones kept when the
    /// compressed window is still over <paramref name="maxBytes"/>.</summary>
    /// <param name="maxBytes">Compressed-size cap.</param>
    public byte[] GzipLog(int maxBytes) => ReportBody.GzipLines(LogLines(), maxBytes);

    /// <summary>The log window in the file's own format, chronological.</summary>
    /// <returns>One "[-12.345 s] text" line per record.</returns>
    public List<string> LogLines()
    {
        // Each line's offset is LogNowMs minus its time: a window ending at 10000 ms with a line
        // at 7655 ms gives "[-2.345 s] text".
        var lines = new List<string>(Log.Count);
        foreach ((long ms, string text) in Log)
        {
            lines.Add(LogLine(LogNowMs, ms, text));
        }

        return lines;
    }

    /// <summary>One log record in the file's own format: the time relative to
    /// <paramref name="nowMs"/>, three decimals of a second, then the text.</summary>
    /// <param name="nowMs">Client millisecond the window ends at.</param>
    /// <param name="lineMs">Client millisecond the record was logged at.</param>
    /// <param name="text">Log text.</param>
    /// <returns>The line, without its ending newline.</returns>
    public static string LogLine(long nowMs, long lineMs, string text) =>
        $"[-{((nowMs - lineMs) / 1000.0).ToString("0.000", CultureInfo.InvariantCulture)} s] {text}";

    /// <summary>Write the file into <paramref name="folder"/> (created if needed).</summary>
    /// <param name="folder">Directory to write into.</param>
    /// <param name="note">Note the tester typed.</param>
    /// <param name="sent">True when the server agreed to take the mark.</param>
    /// <returns>Path of the written file.</returns>
    public string Write(string folder, string note, bool sent)
    {
        // Does nothing when the folder already exists.
        System.IO.Directory.CreateDirectory(folder);
        string path = System.IO.Path.Combine(folder, FileName);
        // UTF-8 without a byte order mark, so the file starts directly with the header text.
        System.IO.File.WriteAllText(path, Text(note, sent), new UTF8Encoding(false));
        return path;
    }
}
