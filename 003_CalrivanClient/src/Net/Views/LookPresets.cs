using System;
using System.Collections.Generic;
using System.Text.Json;
using Godot;
using Calrivan.Client.World;

namespace Calrivan.Client.Net.Views;

/// <summary>
/// One NPC's whole look — the same zero-code fit the own-body picker does,
/// as editor data: a model, its clothes, what it carries, and its postures.
/// The looks are cozy-kit's. Slot "" hides the base mesh under it; wear
/// takes a kit mesh on the model's own skeleton; props are loaded meshes
/// bolted to a bone at the hand; freckles shows or hides the freckle parts.
/// </summary>
public sealed record LookPreset(
    string Id,
    string Build,
    bool Freckles,
    IReadOnlyDictionary<string, string> Slots,
    IReadOnlyList<string> Wear,
    IReadOnlyDictionary<string, string> Props,
    string Idle,
    string Talk,
    string Work)
{
    /// <summary>
    /// The model name comes from the build, e.g. "average" gives "human_average".
    /// </summary>
    public string Model => "human_" + Build;
}

/// <summary>The config, read once; every NPC looks itself up.</summary>
public sealed class LookPresets
{
    public const string Path = "res://models/npc_looks.json";

    public IReadOnlyDictionary<string, LookPreset> Looks { get; private init; }
        = new Dictionary<string, LookPreset>();

    public bool TryGet(string id, out LookPreset look)
    {
        if (Looks.TryGetValue(id, out var found))
        {
            look = found;
            return true;
        }
        look = null;
        return false;
    }

    public static LookPresets Read(string path = Path)
    {
        string resolved = CozyKit.ModelFile(path);
        // A missing file gives an empty set, so TryGet fails for every id.
        if (!Godot.FileAccess.FileExists(resolved))
        {
            return new();
        }
        // Every key read below is required. GetProperty throws on a missing key and GetBoolean on
        // a non-boolean "freckles", which aborts the whole read.
        using var doc = JsonDocument.Parse(
            Godot.FileAccess.GetFileAsString(resolved));
        var looks = new Dictionary<string, LookPreset>(StringComparer.Ordinal);
        foreach (var look in doc.RootElement.GetProperty("looks")
                     .EnumerateObject())
        {
            var j = look.Value;
            var slots = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var s in j.GetProperty("slots").EnumerateObject())
            {
                // JSON null values become empty strings.
                slots[s.Name] = s.Value.GetString() ?? "";
            }
            var wear = new List<string>();
            foreach (var w in j.GetProperty("wear").EnumerateArray())
            {
                wear.Add(w.GetString() ?? "");
            }
            var props = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var p in j.GetProperty("props").EnumerateObject())
            {
                props[p.Name] = p.Value.GetString() ?? "";
            }
            // A repeated look name overwrites the earlier one.
            looks[look.Name] = new LookPreset(
                look.Name,
                j.GetProperty("build").GetString() ?? "average",
                j.GetProperty("freckles").GetBoolean(),
                slots,
                wear,
                props,
                j.GetProperty("idle").GetString() ?? "",
                j.GetProperty("talk").GetString() ?? "",
                j.GetProperty("work").GetString() ?? "");
        }
        return new() { Looks = looks };
    }

    /// <summary>
    /// Dress an actor as a look. An actor backed by the wrong build empties
    /// silently and every part reads as failed — callers keep the base, as
    /// the own-body picker does.
    /// </summary>
    public static bool Dress(
        CharacterActor actor, ActorKit kit, LookPreset look)
    {
        // If Setup fails, nothing else is applied.
        if (!actor.Setup(kit, look.Model, look.Slots, Colors.White, 0f))
        {
            return false;
        }
        actor.ShowParts("freckles", look.Freckles);
        bool ok = true;
        foreach (string slot in look.Wear)
        {
            // &= keeps equipping the rest after a failure, and the result is false if any one
            // failed.
            ok &= actor.Equip(kit, look.Build, slot);
        }
        foreach (var (bone, mesh) in look.Props)
        {
            var node = actor.LoadItem(kit, mesh);
            // A prop that fails to load marks failure, but the other props are still attached.
            if (node != null)
            {
                actor.Attach(node, bone, Transform3D.Identity);
            }
            else
            {
                ok = false;
            }
        }
        return ok;
    }
}
