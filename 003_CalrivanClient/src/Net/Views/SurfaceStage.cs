using System;
using System.Collections.Generic;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views;

/// <summary>
///     The terrain a scripted encounter paints onto a dungeon the server
///     sent, the arithmetic only. Pure, so the geometry is testable without
///     the scene it is later drawn into.
/// </summary>
public static class SurfaceStage
{
    /// <summary>
    ///     Strip half-width across the lane.
    /// </summary>
    private const int LaneHalfMm = 500;

    /// <summary>
    ///     The furthest the lane reaches from its slot.
    /// </summary>
    private const int LaneMaxMm = 8000;

    /// <summary>
    ///     The lit part's stretch at the lane's far end.
    /// </summary>
    private const int LitMm = 2000;

    /// <summary>
    ///     Every strip the encounter lays: tar around each tar-barrel point, and for
    ///     each orc slot a lane toward its room's brazier point, stopped 1.5 m
    ///     short of it and capped at <see cref="LaneMaxMm" />, its near part
    ///     lit and its last <see cref="LitMm" /> idle. Sorted by id.
    /// </summary>
    public static List<SurfaceStripWire> For(DungeonData d)
    {
        // Keyed by strip id, so stamps landing in one strip merge, and a later stamp overwrites an
        // earlier one tile by tile, lanes over barrel tar.
        var strips = new Dictionary<uint, SurfaceStripWire>();
        foreach (var point in d.Points)
            if (point.Kind == DungeonPointKind.TarBarrel)
                Stamp(strips, SurfaceType.Tar, point.X, point.Y, point.X, point.Y, 2500);

        var orc = ContentId.Hash("tar_sow");
        foreach (var slot in d.Slots)
        {
            if (slot.Roster != orc)
                continue;
            foreach (var point in d.Points)
            {
                if (point.Kind != DungeonPointKind.Brazier || point.Room != slot.Room)
                    continue;
                // Squared millimetre distances can pass the int range, hence long.
                var dx = (long)point.X - slot.X;
                var dy = (long)point.Y - slot.Y;
                var span = (long)Math.Sqrt((double)(dx * dx + dy * dy));
                // Only the first brazier point in the slot's room is used; when it lies within 2 m,
                // the slot gets no lane.
                if (span <= LitMm)
                    break;
                // Span 6000 gives end 4500 and the split at 2500: lit over the first 2.5 m, idle
                // over the last 2 m. Span 20000 caps end at 8000 and the split at 6000.
                var end = Math.Min(span - 1500, LaneMaxMm);
                // Multiplying before dividing keeps millimetre precision.
                var endX = slot.X + (int)(dx * end / span);
                var endY = slot.Y + (int)(dy * end / span);
                var split = Math.Max(end - LitMm, 0L);
                var splitX = slot.X + (int)(dx * split / span);
                var splitY = slot.Y + (int)(dy * split / span);
                Stamp(strips, SurfaceType.Fire, slot.X, slot.Y, splitX, splitY, LaneHalfMm);
                // Laid after the lit part, so tiles both touch around the split end up idle.
                Stamp(strips, SurfaceType.Tar, splitX, splitY, endX, endY, LaneHalfMm);
                break;
            }
        }

        var pack = new List<SurfaceStripWire>(strips.Values);
        // Dictionary order is not defined; sorting by id gives a stable order.
        pack.Sort(static (a, b) => a.Id.CompareTo(b.Id));
        return pack;
    }

    /// <summary>
    ///     The per-body look directives beside the strips, for the first orc
    ///     slot only: a tar body half-way down its lane and a burning one 1 m
    ///     short of the lane's end, a rot body at its room's tar-barrel point and a
    ///     wet one 3.5 m behind that.
    /// </summary>
    public static List<(int x, int y, BodyLook look)> Bodies(DungeonData d)
    {
        var bodies = new List<(int x, int y, BodyLook look)>();
        var orc = ContentId.Hash("tar_sow");
        foreach (var slot in d.Slots)
        {
            if (slot.Roster != orc)
                continue;
            foreach (var point in d.Points)
            {
                if (point.Kind != DungeonPointKind.Brazier || point.Room != slot.Room)
                    continue;
                var dx = (long)point.X - slot.X;
                var dy = (long)point.Y - slot.Y;
                var span = (long)Math.Sqrt((double)(dx * dx + dy * dy));
                if (span <= LitMm)
                    break;
                var end = Math.Min(span - 1500, LaneMaxMm);
                // Span 6000 gives end 4500, so the tar body sits at 2250 mm and the burning one at
                // 3500 mm from the slot.
                bodies.Add((slot.X + (int)(dx * end / 2 / span), slot.Y + (int)(dy * end / 2 / span),
                    BodyLook.Tar));
                var burning = Math.Max(end - 1000, 0L);
                bodies.Add((slot.X + (int)(dx * burning / span),
                    slot.Y + (int)(dy * burning / span), BodyLook.Burning));
                break;
            }

            foreach (var point in d.Points)
            {
                if (point.Kind != DungeonPointKind.TarBarrel || point.Room != slot.Room)
                    continue;
                bodies.Add((point.X, point.Y, BodyLook.Rot));
                // 2.5 m, the barrel tar radius, plus 1 m, toward negative x.
                bodies.Add((point.X - 2500 - 1000, point.Y, BodyLook.Wet));
                break;
            }

            // Only the first orc slot is dressed, whether or not it found points.
            break;
        }

        return bodies;
    }

    /// <summary>
    ///     Writes <paramref name="type" /> into every tile whose centre lies
    ///     within <paramref name="r" /> of the segment from (x0, y0) to
    ///     (x1, y1).
    /// </summary>
    private static void Stamp(Dictionary<uint, SurfaceStripWire> strips, SurfaceType type, int x0, int y0,
        int x1, int y1, int r)
    {
        // The tile box that bounds the capsule; tiles outside it are never tested.
        var minX = Surfaces.TileOf(Math.Min(x0, x1) - r);
        var maxX = Surfaces.TileOf(Math.Max(x0, x1) + r);
        var minY = Surfaces.TileOf(Math.Min(y0, y1) - r);
        var maxY = Surfaces.TileOf(Math.Max(y0, y1) + r);
        var index = 0;
        for (var ty = minY; ty <= maxY; ty++)
        for (var tx = minX; tx <= maxX; tx++)
        {
            // Tile centre.
            var cx = tx * 1000 + 500;
            var cy = ty * 1000 + 500;
            if (!Lunge.InCapsule(cx, cy, x0, y0, x1, y1, r))
                continue;
            var id = SurfaceStripWire.IdAt(cx, cy, out index);
            // A new id starts from the default strip. The strip is edited as a copy, so it must be
            // written back.
            strips.TryGetValue(id, out var strip);
            strip.Id = id;
            strip.SetCode(index, (byte)type);
            strips[id] = strip;
        }
    }

    /// <summary>
    ///     The per-body dressings the encounter names.
    /// </summary>
    public enum BodyLook
    {
        /// <summary>
        ///     A tar-soaked body.
        /// </summary>
        Tar,

        /// <summary>
        ///     A burning body.
        /// </summary>
        Burning,

        /// <summary>
        ///     The rot look.
        /// </summary>
        Rot,

        /// <summary>
        ///     A wet body.
        /// </summary>
        Wet
    }
}
