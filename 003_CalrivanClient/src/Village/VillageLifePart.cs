using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Shell;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.World;
using Calrivan.World.Village;

namespace Calrivan.Client.Village;

/// <summary>
/// The village's residents: each a body built over the shared actor assets, filled
/// by village_life.json's props block. Only on a played launch in the vale; the
/// world models the file lists under "replaces" are hidden. No data file → always absent.
/// </summary>
public sealed class VillageLifePart : ILaunchPart
{
    public const string DataPath = "res://village_life.json";

    public string Id => "village.life";
    public int Order => 280;
    public VillageLifeView View { get; private set; }

    public void Attach(ClientContext context)
    {
        if (!context.Played || CozyScene.Of(context.World) is not { } cozyVale
            || !cozyVale.HasInstanceArt || !cozyVale.InVale || !FileAccess.FileExists(DataPath))
            return;

        // A yard launch draws its own households.
        if (context.LaunchValues.TryGetValue("zone", out var zone) && zone == "yard") return;

        var json = FileAccess.GetFileAsString(DataPath);
        var kit = ActorKit.Load();
        // Without the shared actor assets no bodies can be built, so the village stays out.
        if (!kit.Available) return;
        VillageData data;
        // Keys compare ordinally; a repeated prop name keeps its last value.
        Dictionary<string, JsonElement> props = new(StringComparer.Ordinal);
        List<string> replaces = [];
        // Any of these parse failures logs and returns before View is set, so nothing is hidden or
        // added.
        try
        {
            data = VillageData.Parse(json,
                Layout("res://layout.json"), Layout("res://layout_pilot.json"));
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            foreach (var prop in root.GetProperty("props").EnumerateObject())
                props[prop.Name] = prop.Value.Clone();
            // "replaces" is optional; without it no instance is hidden. A non-string entry throws
            // InvalidOperationException, caught below.
            if (root.TryGetProperty("replaces", out var rs))
                foreach (var r in rs.EnumerateArray()) replaces.Add(r.GetString());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
                                        or KeyNotFoundException or FormatException)
        {
            GD.PushError($"village_life.json: {ex.Message}");
            return;
        }
        View = new VillageLifeView(context.Service<NetSimHost>(), data, kit, props);
        // Each body stands on the vale's ground surface when it has one.
        if (cozyVale.GroundHeight() is { } surface) View.GroundHeight = surface;

        // Hide the world's instances whose model the data file lists under "replaces".
        foreach (Node child in context.World.GetChildren())
            if (child is Node3D spot && spot.HasMeta("model")
                && replaces.Contains(spot.GetMeta("model").AsString()))
                spot.Visible = false;

        context.World.AddChild(View);
        context.Provide(View);
    }

    public void Detach() => LaunchNodes.Free(View);

    /// <summary>
    /// A missing layout file parses as an empty object instead of failing.
    /// </summary>
    private static string Layout(string path) =>
        FileAccess.FileExists(path) ? FileAccess.GetFileAsString(path) : "{}";
}
