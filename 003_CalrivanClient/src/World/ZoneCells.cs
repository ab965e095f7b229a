/*
 * Reads a zone's data from JSON. CellData.Parse walks one cell file with a forward-only UTF-8
 * reader and picks out the cell coordinates, model names and item rows. ZoneIndex.Parse loads the
 * index as a whole document and collects the set of cells and the box that bounds them. Wrap then
 * uses those bounds and the cell size to fold any cell coordinate onto the indexed grid, so the
 * grid repeats in both directions.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Godot;
using Godot.Collections;

namespace Calrivan.Client.World;

/// <summary>Zone cell read: one cell's models and items.</summary>
public sealed class CellData
{
    public CellId Cell { get; init; }
    public string[] Models { get; init; } = System.Array.Empty<string>();
    public CellItem[] Items { get; init; } = System.Array.Empty<CellItem>();

    /// <summary>Parse one cell file.</summary>
    public static CellData Parse(byte[] utf8)
    {
        var reader = new Utf8JsonReader(utf8);
        CellId cell = default;
        var models = new List<string>();
        var items = new List<CellItem>();
        // One buffer is reused for every item row. Its six numbers are copied into a CellItem
        // before the next row overwrites them, and the first number is truncated to an int.
        var item = new float[6];
        while (reader.Read())
        {
            // Every value of interest sits at depth 1; nested arrays are read in bulk so their
            // contents never shadow the top level.
            if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1) continue;
            if (reader.ValueTextEquals("cell"u8))
            {
                // Two reads move past the property name, first to the opening bracket and then
                // onto x. The read after z lands on the closing bracket, so the outer loop resumes
                // after the array.
                reader.Read(); reader.Read();
                int x = reader.GetInt32();
                reader.Read();
                int z = reader.GetInt32();
                reader.Read();
                cell = new CellId(x, z);
            }
            else if (reader.ValueTextEquals("models"u8))
            {
                reader.Read();
                // The loop stops at the first token that is not a string, which is normally the
                // list's closing bracket.
                while (reader.Read() && reader.TokenType == JsonTokenType.String)
                    models.Add(reader.GetString() ?? "");
            }
            else if (reader.ValueTextEquals("items"u8))
            {
                reader.Read();
                // Each row must hold exactly six numbers, because the read after the sixth is
                // taken as the row's closing bracket. The loop ends at the closing bracket of the
                // outer list.
                while (reader.Read() && reader.TokenType == JsonTokenType.StartArray)
                {
                    for (int k = 0; k < 6; k++)
                    {
                        reader.Read();
                        item[k] = reader.GetSingle();
                    }
                    reader.Read();
                    items.Add(new CellItem((int)item[0], item[1], item[2], item[3], item[4], item[5]));
                }
            }
        }
        return new CellData { Cell = cell, Models = models.ToArray(), Items = items.ToArray() };
    }
}

/// <summary>Zone index read: which cells exist and the bounds of the grid they span.</summary>
public sealed class ZoneIndex
{
    public string Zone { get; init; } = "";
    public double CellSize { get; init; } = 64;
    public HashSet<CellId> Cells { get; } = new();
    public CellId Min { get; private set; }
    public CellId Max { get; private set; }
    public string[] Models { get; init; } = System.Array.Empty<string>();
    /// <summary>Models main.gd still places itself (sockets, flames, props parts).</summary>
    public string[] Anchored { get; init; } = System.Array.Empty<string>();

    public static ZoneIndex Parse(string json)
    {
        // GetProperty throws if zone, size_m, models, anchored or cells is missing.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var index = new ZoneIndex
        {
            Zone = root.GetProperty("zone").GetString() ?? "",
            CellSize = root.GetProperty("size_m").GetDouble(),
            Models = Strings(root.GetProperty("models")),
            Anchored = Strings(root.GetProperty("anchored")),
        };
        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        foreach (var cell in root.GetProperty("cells").EnumerateArray())
        {
            var id = new CellId(cell[0].GetInt32(), cell[1].GetInt32());
            index.Cells.Add(id);
            minX = Math.Min(minX, id.X); minZ = Math.Min(minZ, id.Z);
            maxX = Math.Max(maxX, id.X); maxZ = Math.Max(maxZ, id.Z);
        }
        // With no cells, Min and Max keep their default values instead of the sentinel extremes.
        if (index.Cells.Count > 0)
        {
            index.Min = new CellId(minX, minZ);
            index.Max = new CellId(maxX, maxZ);
        }
        return index;
    }

    /// <summary>Wraps <paramref name="c"/> onto the indexed grid: its home cell there, and the
    /// offset in metres from that home to <paramref name="c"/>.</summary>
    public (CellId Home, Vector3 Shift) Wrap(CellId c)
    {
        // For example, Min (-2,0), Max (1,3) and CellSize 64 give w = h = 4. Then c = (3,5) folds
        // to home (-1,1) with a shift of (256, 0, 256). A home can land on a coordinate that is
        // not in Cells.
        int w = Max.X - Min.X + 1, h = Max.Z - Min.Z + 1;
        CellId home = new(Min.X + Mod(c.X - Min.X, w), Min.Z + Mod(c.Z - Min.Z, h));
        return (home, new Vector3((float)((c.X - home.X) * CellSize), 0f, (float)((c.Z - home.Z) * CellSize)));
    }

    /// <summary>
    /// The result stays in 0..m-1 even for a negative a, since C# % keeps the dividend's sign:
    /// Mod(-1, 4) is 3.
    /// </summary>
    private static int Mod(int a, int m) => (a % m + m) % m;

    private static string[] Strings(JsonElement arr)
    {
        var out_ = new List<string>();
        foreach (var s in arr.EnumerateArray()) out_.Add(s.GetString() ?? "");
        return out_.ToArray();
    }
}
