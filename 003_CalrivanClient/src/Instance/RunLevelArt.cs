using System;
using System.Collections.Generic;
using System.Globalization;
using Calrivan.Protocol;
using Calrivan.World.DungeonGen;

namespace Calrivan.Client.Instance;

/// <summary>One piece of a level's render plan, in millimetres.</summary>
public readonly record struct RunLevelArtPiece(
    string Arena, string Art, int XMm, int ZMm, string[] Joined);

/// <summary>
/// The dungeon's render plan. The client recomputes "which wings actually meet" the same
/// way everyone else does: <see cref="DescentLevel.Meeting"/>, over <see cref="ArenaShape"/>.
/// </summary>
public static class RunLevelArt
{
    /// <summary>Where each piece sits and which sides join its neighbour.</summary>
    public static RunLevelArtPiece[] Pieces(DescentLevel level, DescentArenas arenas)
    {
        IReadOnlyList<LevelPiece> pl = level.Pieces;
        ArenaShape[] shape = new ArenaShape[pl.Count];
        // Each shape is built once and reused for both pairs the piece belongs to.
        for (int i = 0; i < pl.Count; i++) shape[i] = arenas[pl[i].Arena].Shape();

        List<string>[] joined = new List<string>[pl.Count];
        for (int i = 0; i < pl.Count; i++) joined[i] = new List<string>(2);
        // Only consecutive pieces are tested, so a piece gains at most two joined sides, one per
        // neighbour.
        for (int i = 0; i + 1 < pl.Count; i++)
        {
            var meet = DescentLevel.Meeting(pl[i], shape[i], pl[i + 1], shape[i + 1]);
            // A null result means the pair does not meet, and neither piece records a side.
            if (meet is not { } sides) continue;
            // Item1 is the earlier piece's side and Item2 the later piece's.
            joined[i].Add(sides.Item1);
            joined[i + 1].Add(sides.Item2);
        }

        var result = new RunLevelArtPiece[pl.Count];
        for (int i = 0; i < pl.Count; i++)
        {
            result[i] = new RunLevelArtPiece(
                pl[i].Arena, arenas[pl[i].Arena].Art,
                pl[i].XMm, pl[i].ZMm, joined[i].ToArray());
        }
        return result;
    }

    /// <summary>Wire text for a packet, with names the catalog knows.</summary>
    public static string Text(in RunLevelPacket packet, DescentArenas arenas)
    {
        var pieces = new List<(string, int, int)>((int)packet.Count);
        for (int i = 0; i < packet.Count; i++)
        {
            RunLevelPiece p = packet.Pieces[i];
            // An arena the catalog does not know is written as eight lowercase hex digits, so
            // 0x1a2b becomes "00001a2b".
            var name = arenas.ByHash(p.Arena)?.Id
                       ?? p.Arena.ToString("x8", CultureInfo.InvariantCulture);
            pieces.Add((name, p.XMm, p.ZMm));
        }
        return Text(pieces);
    }

    /// <summary>
    /// The text for this level: <c>Arena@x,z</c>, pieces ';' separated in order,
    /// arena ids readable.
    /// </summary>
    public static string Text(IReadOnlyList<(string Arena, int XMm, int ZMm)> pieces)
    {
        var builder = new System.Text.StringBuilder();
        foreach (var (arena, x, z) in pieces)
        {
            // A separator goes before every piece but the first. No pieces give an empty string.
            if (builder.Length > 0) builder.Append(';');
            // Invariant culture keeps the numbers in the same form whatever the player's locale.
            builder.Append(CultureInfo.InvariantCulture, $"{arena}@{x},{z}");
        }
        return builder.ToString();
    }

    /// <summary>A coordinate in millimetres, the unit the server works in.</summary>
    public static int Mm(double metres) => (int)Math.Round(metres * 1000.0, MidpointRounding.AwayFromZero);
}
