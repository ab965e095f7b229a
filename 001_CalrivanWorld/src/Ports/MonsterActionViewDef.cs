/*
 * Parses one client-side action of a species definition from a JSON object. Only clip, recover,
 * loop, p3, sound and strike_sound are accepted, and loop defaults to false.
 */
using System;
using System.Text.Json;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public sealed record MonsterActionViewDef(
    string Key, bool Role, string? Clip, string? Recover, bool Loop, string? P3, string? Sound, string? StrikeSound)
{
    public static MonsterActionViewDef Parse(string id, string key, bool role, JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object)
            throw new FormatException($"species {id}: client action '{key}' must be an object");
        DefJson.Only(e, "clip", "recover", "loop", "p3", "sound", "strike_sound");
        var a = new MonsterActionViewDef(key, role, DefJson.OptStr(e, "clip"), DefJson.OptStr(e, "recover"),
            DefJson.Bool(e, "loop", false), DefJson.OptStr(e, "p3"), DefJson.OptStr(e, "sound"),
            DefJson.OptStr(e, "strike_sound"));
        // Only role actions may leave out a clip; any other action without one fails the load.
        if (!role && a.Clip is null) throw new FormatException($"species {id}: client action '{key}' needs a clip");
        return a;
    }
}
