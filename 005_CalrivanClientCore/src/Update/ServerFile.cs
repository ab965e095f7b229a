namespace Calrivan.ClientCore.Update;

/// <summary>
/// Reads <c>server.cfg</c> and prepends its arguments to the ones given on
/// the command line.
///
/// The file is read as untrusted input. It may have at most 16 lines; a
/// longer file is ignored rather than half-used. Blank lines and <c>#</c>
/// comments are skipped. Every remaining line must be one argument that
/// begins with <c>-</c>.
/// </summary>
public static class ServerFile
{
    public const string FileName = "server.cfg";
    public const int MaxLines = 16;
    public const int MaxLineLength = 512;

    /// <summary>
    /// The arguments the file would add. Empty when the text is longer than
    /// MaxLines, or carries a line that is not a dash-prefixed argument of at
    /// most MaxLineLength characters - nothing is handed to a caller
    /// half-read.
    /// </summary>
    public static string[] Parse(string text)
    {
        var args = new List<string>();
        // Lines are split on '\n' only; a '\r' left by CRLF endings is removed by the Trim below.
        var lines = text.Split('\n');
        // Blank and comment lines count toward the limit, and a trailing newline adds one empty
        // element, so 16 lines ending in a newline give 17 and the whole file is refused.
        if (lines.Length > MaxLines) return Array.Empty<string>();
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#') continue;
            // The length limit applies to the trimmed text, so surrounding whitespace does not
            // count against it.
            if (trimmed.Length > MaxLineLength || trimmed[0] != '-')
                return Array.Empty<string>();
            args.Add(trimmed);
        }
        return args.ToArray();
    }

    /// <summary>
    /// File arguments in front of the given ones. A missing or unreadable
    /// file leaves the arguments untouched.
    /// </summary>
    public static string[] Prepend(string[] args, string path)
    {
        string text;
        try
        {
            // All three failures mean the same thing: the file cannot be
            // read, so nothing from it is used and the arguments go through
            // untouched.
            if (!File.Exists(path)) return args;
            text = File.ReadAllText(path);
        }
        catch (IOException) { return args; }
        catch (UnauthorizedAccessException) { return args; }

        var file = Parse(text);
        // File arguments come first and the command-line ones follow, so with ["-a"] from the file
        // and ["-b"] given, the result is ["-a", "-b"].
        var combined = new string[file.Length + args.Length];
        var i = 0;
        file.CopyTo(combined, i);
        i += file.Length;
        args.CopyTo(combined, i);
        i += args.Length;
        return combined;
    }
}
