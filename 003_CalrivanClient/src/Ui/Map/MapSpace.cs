using Godot;
namespace Calrivan.Client.Ui.Map;
/// The one translation between world millimetres and the render's
/// fractional cell units, per Y-is-south.md: server y up → Godot −z.
public readonly record struct MapSpace(int OriginXMm, int OriginYMm, Vector2 OriginCell, float CellMetres = 64f)
{
    /// The matrix-overlay readout: mm → fractional cell (cameras.md).
    public Vector2 CellOf(int xMm, int yMm)
        => OriginCell + new Vector2(xMm - OriginXMm, -(yMm - OriginYMm)) / (1000f * CellMetres);

    /// Scene-local metres → cell: the hover read-out runs backwards through the
    /// same frame the terrain is drawn in (cameras.md).
    public Vector2 CellOfMetres(float x, float z)
        => OriginCell + new Vector2(x, z) / CellMetres;

    /// cell → mm, rounded to the gauge grid (cameras.md).
    public Vector2I MmOf(Vector2 cell)
    {
        // This is the inverse of CellOf. One cell is 1000 × CellMetres mm, so at 64 m a 0.5-cell
        // offset is 32000 mm.
        var mm = (cell - OriginCell) * (1000f * CellMetres);
        // Y is subtracted to undo the flip where north in mm is minus y in cells.
        return new Vector2I(OriginXMm + Mathf.RoundToInt(mm.X), OriginYMm - Mathf.RoundToInt(mm.Y));
    }
}
