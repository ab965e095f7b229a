using System;
using System.IO;
using System.Text.Json;

namespace Calrivan.Client.WorldRendering.Terrain;

/// The bundled terrain as a bilinear height function h(x, z), shipped as one heightfield.json.
public sealed class ZoneHeightField
{
    private readonly float[] _heights;

    public ZoneHeightField(float originX, float originZ, float step, int cols, int rows, float[] heights)
    {
        // At least 2x2 samples are required because Sample always reads the next column and the
        // next row of its cell.
        if (cols < 2 || rows < 2 || step <= 0f || heights.Length != cols * rows)
            throw new ArgumentException("height field needs at least 2x2 samples, a positive step and cols*rows values");
        OriginX = originX;
        OriginZ = originZ;
        Step = step;
        Cols = cols;
        Rows = rows;
        _heights = heights;
    }

    /// World X,Z of sample (0,0).
    public float OriginX { get; }
    public float OriginZ { get; }
    public float Step { get; }
    public int Cols { get; }
    public int Rows { get; }

    /// heightfield.json: origin_m [x,z], step_m, cols/rows, heights_mm in row-major order (sample index
    /// z*cols+x) — millimetres as integers, no floats on disk. Throws on a malformed
    /// bundle rather than rendering silently wrong ground.
    public static ZoneHeightField Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var origin = root.GetProperty("origin_m");
        var cols = root.GetProperty("cols").GetInt32();
        var rows = root.GetProperty("rows").GetInt32();
        var heights = new float[cols * rows];
        var index = 0;
        foreach (var value in root.GetProperty("heights_mm").EnumerateArray())
        {
            if (index >= heights.Length)
                throw new FormatException("heights_mm has more than cols*rows values");
            // Millimetres become metres, so 1250 is stored as 1.25.
            heights[index++] = value.GetInt32() * 0.001f;
        }
        if (index != heights.Length)
            throw new FormatException("heights_mm has fewer than cols*rows values");
        return new ZoneHeightField(origin[0].GetSingle(), origin[1].GetSingle(),
            root.GetProperty("step_m").GetSingle(), cols, rows, heights);
    }

    /// The bundled heightfield.json, or null when not shipped.
    public static ZoneHeightField? Load(string path) => File.Exists(path) ? Parse(File.ReadAllText(path)) : null;

    /// Height at a world X,Z — bilinear between the four surrounding samples, clamped at the bundle's
    /// edges.
    public float Sample(float x, float z)
    {
        // Points outside the bundle are clamped onto its edge, so they take the edge heights
        // instead of extrapolating.
        var fx = Math.Clamp((x - OriginX) / Step, 0f, Cols - 1f);
        var fz = Math.Clamp((z - OriginZ) / Step, 0f, Rows - 1f);
        // A point on the far edge (fx = Cols-1) falls in the last cell with tx = 1. For example,
        // Cols 4 and fx 3 give cellX 2 and tx 1, which keeps at+1 inside the row.
        var cellX = Math.Min((int)fx, Cols - 2);
        var cellZ = Math.Min((int)fz, Rows - 2);
        var tx = fx - cellX;
        var tz = fz - cellZ;
        var at = cellZ * Cols + cellX;
        var low = _heights[at] + (_heights[at + 1] - _heights[at]) * tx;
        // Adding Cols steps to the next row (cellZ+1) in the row-major array.
        var high = _heights[at + Cols] + (_heights[at + Cols + 1] - _heights[at + Cols]) * tx;
        return low + (high - low) * tz;
    }
}
