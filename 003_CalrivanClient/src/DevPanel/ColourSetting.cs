using System;
using System.Linq;

namespace Calrivan.Client.DevPanel;

/// <summary>A colour, stored as its <c>#rrggbb</c> text.</summary>
/// <remarks>
/// Stored as text because the session file is JSON.
/// </remarks>
public sealed record ColourSetting(string Id, string Label, string Group, string Default) : DevSetting(Id, Label, Group)
{
    /// <summary>Whether <paramref name="value"/> is a colour this panel can use.</summary>
    public static bool IsColour(string value) =>
        value.Length == 7 && value[0] == '#' && value.Skip(1).All(Uri.IsHexDigit);
}
