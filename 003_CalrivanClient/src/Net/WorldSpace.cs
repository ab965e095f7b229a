using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Calrivan.Client.World;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

/// <summary>
/// Maps server positions in millimetres to scene metres, relative to the current zone's origin.
/// </summary>
public static class WorldSpace
{
    /// <summary>
    /// Used until UseZone runs. Example: server (1025500, 1023000) maps to scene (1.5, 0, 1.0).
    /// </summary>
    public static int OriginXMm { get; private set; } = 1024000;
    public static int OriginYMm { get; private set; } = 1024000;

    public static void UseZone(ZoneData zone)
    {
        // The origin is static, so every later ToScene call, from any caller, follows the last
        // zone set here.
        OriginXMm = zone.OriginX;
        OriginYMm = zone.OriginY;
    }

    /// <summary>The server's +Y becomes the scene's -Z.</summary>
    public static Vector3 ToScene(int xMm, int yMm) => new(
        (xMm - OriginXMm) / 1000f,
        0f,
        -(yMm - OriginYMm) / 1000f);

    /// <summary>
    /// Finds and loads the zone file, or warns and returns null: callers then predict
    /// without colliders.
    /// </summary>
    public static ZoneFile? LoadZone(string explicitPath)
    {
        string? path = ZoneFile.Find(explicitPath, CozyKit.DataRoots());
        if (path == null)
        {
            GD.PushWarning("net: no zone file (data/zones/pilot.json); predicting without colliders");
            return null;
        }
        // Only the listed exception types turn into a null result. Any other reaches the caller.
        try
        {
            ZoneFile file = ZoneFile.Load(path);
            GD.Print($"net: zone {path} ({file.Zone.Colliders.Length} colliders)");
            return file;
        }
        catch (Exception e) when (
            e is System.IO.IOException or FormatException or System.InvalidOperationException
                 or System.Text.Json.JsonException or System.ArgumentException
                 or OverflowException or System.Collections.Generic.KeyNotFoundException
        )
        {
            GD.PushError($"net: zone file {path} unreadable: {e.Message}");
            return null;
        }
    }
}
