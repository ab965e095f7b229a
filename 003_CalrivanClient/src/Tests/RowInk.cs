using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.UiShell.Layout;

namespace Calrivan.Client.Tests;

/// <summary>
/// Every line of text in a rebuilt window's list rows must carry a font colour that is
/// readable against its row. A row writer that forgets its colour reads as grey text on
/// the grey panel: present, and invisible. The colours differ by design, so the test is
/// not "same colour" but "never silent".
/// </summary>
public static class RowInk
{
    /// <summary>
    /// Per-channel tolerance on 0..1 colour values, about 5 of 255 steps.
    /// </summary>
    private const float Tolerance = 0.02f;

    /// <summary>"ok" or what is missing, walking the Manager.Built window rows under root.</summary>
    public static string Check(Node? root)
    {
        if (root is null) return "no window";
        var bad = new List<string>();
        var rows = 0;
        foreach (var row in Rows(root))
        {
            rows++;
            // The row's own font_color, which its labels must match unless they set their own.
            var ween = row.GetThemeColor("font_color");
            foreach (var label in Labels(row))
            {
                var colour = label.GetThemeColor("font_color");
                // Empty labels and labels with their own font_color override are skipped; only
                // inherited colours that differ from the row's are reported.
                if (label.Text.Length > 0
                    && !label.HasThemeColorOverride("font_color")
                    && !Same(colour, ween))
                    bad.Add($"{row.Name}/{label.Name} {colour.ToHtml(false)} on {ween.ToHtml(false)}");
            }
        }
        // With no rows found, "no rows" wins over any other result.
        return rows == 0 ? "no rows" : bad.Count == 0 ? "ok" : string.Join(", ", bad);
    }

    /// <summary>
    /// Alpha is not compared.
    /// </summary>
    private static bool Same(Color a, Color b)
        => Mathf.Abs(a.R - b.R) <= Tolerance
        && Mathf.Abs(a.G - b.G) <= Tolerance
        && Mathf.Abs(a.B - b.B) <= Tolerance;

    private static IEnumerable<ItemRow> Rows(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            if (child is ItemRow row) yield return row;
            foreach (var inner in Rows(child)) yield return inner;
        }
    }

    private static IEnumerable<Label> Labels(Node node)
    {
        foreach (var child in node.GetChildren())
        {
            // A hidden label is skipped, and so are its children, since they are hidden in the
            // tree too.
            if (child is Label label && label.IsVisibleInTree()) yield return label;
            foreach (var inner in Labels(child)) yield return inner;
        }
    }
}
