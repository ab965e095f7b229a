/*
 * Turns compact icon path strings into polylines for drawing. Of maps each glyph kind to its
 * string and a filled flag, Tokens splits the string with a regular expression, and PathParser
 * walks the tokens with a pen position to build a list of subpaths. Curves are flattened into a
 * fixed number of straight pieces. Unexpected characters, missing numbers, numbers after a close
 * and unsupported commands all raise FormatException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Godot;

namespace Calrivan.Client.UiShell.Hud;

/// <summary>
/// The HUD's stroked and filled icons, each one authored on a 24-unit grid as SVG-style
/// path data and parsed into polylines when the button builds.
/// </summary>
public static class HudIconPaths
{
    public const float Grid = 24f;                      // every mark is authored on this many units
    /// <summary>
    /// Each C or S segment is drawn as this many straight pieces.
    /// </summary>
    private const int CurveSteps = 8;
    private const int CircleSteps = 24;

    // The calendar outline: a body with rounded corners, a rule across it and two spurs
    // for the binding.
    private const string CalendarPath =
        "M6 5h12c1.1 0 2 .9 2 2v11c0 1.1-.9 2-2 2H6c-1.1 0-2-.9-2-2V7c0-1.1.9-2 2-2zM4 10h16M9 3v4M15 3v4";

    /// <summary>Path data and whether it closes; an empty string draws nothing.</summary>
    public static (string Data, bool Filled) Of(HudGlyphKind kind) => TopBar(kind);

    /// <summary>
    /// Any kind not listed here throws, so a new enum member needs its own entry.
    /// </summary>
    private static (string, bool) TopBar(HudGlyphKind kind) => kind switch
    {
        HudGlyphKind.None => ("", false),
        HudGlyphKind.Coin => ("O12 12 8 M12 8v8M9.5 10h4c2 0 2 3 0 3h-3c-2 0-2 3 0 3h4", false),
        HudGlyphKind.Person => ("O12 7.5 3.5 M5 20c1-4 4-6 7-6s6 2 7 6", false),
        HudGlyphKind.Calendar => (CalendarPath, false),
        HudGlyphKind.ArrowUp => ("M12 19V6M6 11l6-6 6 6", false),
        HudGlyphKind.ArrowDown => ("M12 5v13M6 13l6 6 6-6", false),
        HudGlyphKind.ArrowFlat => ("M5 12h12M13 7l5 5-5 5", false),
        HudGlyphKind.Pause => ("M7 6h3.5v12H7zM13.5 6H17v12h-3.5z", true),
        HudGlyphKind.Play => ("M8 6l10 6-10 6z", true),
        HudGlyphKind.PlayFast => ("M4 6l8 6-8 6zM12 6l8 6-8 6z", true),
        HudGlyphKind.PlayFastest => ("M2 7l6 5-6 5zM9 7l6 5-6 5zM16 7l6 5-6 5z", true),
        HudGlyphKind.Menu => ("M5 7h14M5 12h14M5 17h14", false),
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Each call gets a fresh parser, so no pen or subpath state carries over from one icon to the
    /// next.
    /// </summary>
    public static IReadOnlyList<Vector2[]> Parse(string data) => new PathParser(Tokens(data)).Run();

    /// <summary>
    /// Each match is one token. The other group catches any single character the first three groups
    /// miss so that it can be reported, and the timeout bounds matching at 250 ms.
    /// </summary>
    private static readonly Regex Token = new(
        @"(?<command>[A-Za-z])|(?<number>[-+]?(?:\d+\.?\d*|\.\d+))|(?<separator>[\s,]+)|(?<other>.)",
        RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromMilliseconds(250));

    /// <summary>
    /// Separators are dropped and a number takes at most one dot, so "-1.1.9-2" yields -1.1, .9 and
    /// -2.
    /// </summary>
    private static List<string> Tokens(string data)
    {
        var tokens = new List<string>();
        foreach (Match match in Token.Matches(data))
        {
            if (match.Groups["separator"].Success)
                continue;
            if (match.Groups["other"].Success)
                throw new FormatException($"unexpected character '{match.Value}' at {match.Index} in path data");
            tokens.Add(match.Value);
        }

        return tokens;
    }

    /// <summary>
    /// The subset of SVG path data the HUD uses: absolute and relative M, L, H, V, C, S, Z,
    /// repeated parameter sets and an O command for a circle (centre, radius).
    /// </summary>
    private sealed class PathParser
    {
        private readonly List<string> _tokens;
        private readonly List<Vector2[]> _paths = new();
        private List<Vector2> _current = new();
        /// <summary>
        /// Index of the next unread token.
        /// </summary>
        private int _next;
        /// <summary>
        /// _start is where the current subpath began, for Z; _lastControl is the previous curve's
        /// second control point, for S.
        /// </summary>
        private Vector2 _pen, _start, _lastControl;
        private bool _hasCurve;

        public PathParser(List<string> tokens) => _tokens = tokens;

        public IReadOnlyList<Vector2[]> Run()
        {
            // Starting as M means data that opens with numbers is read as a move.
            char command = 'M';
            while (_next < _tokens.Count)
            {
                // A number where a command could stand repeats the last command with a new
                // parameter set.
                if (IsCommand(_tokens[_next]))
                    command = _tokens[_next++][0];
                else if (command is 'Z' or 'z')
                    throw new FormatException("numbers after a close command");

                // Apply consumes one parameter set and returns the command to use for the next
                // set.
                command = Apply(command);
            }
            Flush();
            return _paths;
        }

        private char Apply(char command)
        {
            bool relative = char.IsLower(command);
            // Relative commands offset their coordinates from the pen; absolute ones offset from
            // zero.
            var origin = relative ? _pen : Vector2.Zero;
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    Flush();
                    _pen = origin + Point();
                    _start = _pen;
                    _current.Add(_pen);
                    _hasCurve = false;
                    // Further pairs after M are lines (SVG 9.3.4).
                    return relative ? 'l' : 'L';
                case 'L':
                    LineTo(origin + Point());
                    break;
                case 'H':
                    LineTo(new Vector2(Number() + origin.X, _pen.Y));
                    break;
                case 'V':
                    LineTo(new Vector2(_pen.X, Number() + origin.Y));
                    break;
                case 'C':
                    CurveTo(origin + Point(), origin + Point(), origin + Point());
                    return command;
                case 'S':
                    // The first control point mirrors the last one through the pen. With the pen
                    // at (10,10) and the last control at (8,6), the result is (12,14). With no
                    // preceding curve, the pen itself is used.
                    var first = _hasCurve ? 2 * _pen - _lastControl : _pen;
                    CurveTo(first, origin + Point(), origin + Point());
                    return command;
                case 'Z':
                    _current.Add(_start);
                    _pen = _start;
                    Flush();
                    break;
                case 'O':                                      // circle: centre, radius
                    Circle(Point(), Number());
                    break;
                default:
                    throw new FormatException($"unsupported path command {command}");
            }
            // Only C and S return before this line, so any other command breaks the chain that a
            // following S would reflect from.
            _hasCurve = false;
            return command;
        }

        private void LineTo(Vector2 point)
        {
            _current.Add(point);
            _pen = point;
        }

        private void CurveTo(Vector2 first, Vector2 second, Vector2 end)
        {
            const int steps = CurveSteps;
            var start = _pen;
            // Samples t = 1/8 through 1. t = 0 is skipped because the start point is already the
            // subpath's last point.
            for (int i = 1; i <= steps; i++)
            {
                float t = i / (float)steps, u = 1f - t;
                _current.Add(u * u * u * start + 3 * u * u * t * first + 3 * u * t * t * second + t * t * t * end);
            }
            _pen = end;
            _lastControl = second;
            _hasCurve = true;
        }

        private void Circle(Vector2 centre, float radius)
        {
            // Closes off the open subpath first. The ring becomes a polyline of its own, and the
            // pen does not move.
            Flush();
            const int steps = CircleSteps;
            var round = new Vector2[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                float angle = Mathf.Tau * i / Grid;
                round[i] = centre + radius * new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            }
            _paths.Add(round);
        }

        private void Flush()
        {
            // A lone move with no drawing leaves one point, which is dropped.
            if (_current.Count > 1)
                _paths.Add(_current.ToArray());
            _current = new List<Vector2>();
        }

        private Vector2 Point() => new(Number(), Number());

        private float Number()
        {
            if (_next >= _tokens.Count)
                throw new FormatException("path data ends inside a command");
            string token = _tokens[_next++];
            if (IsCommand(token))
                throw new FormatException("expected a number, found " + token);
            // The invariant culture makes '.' the decimal separator regardless of system locale.
            return float.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers begin with a digit, a sign or a dot, so a leading letter marks a command.
        /// </summary>
        private static bool IsCommand(string token) => char.IsLetter(token[0]);
    }
}
