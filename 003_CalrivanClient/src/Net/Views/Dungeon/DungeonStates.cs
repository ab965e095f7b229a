using System;
using System.Collections.Generic;
using Godot;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net.Views.Dungeon;

/// The dungeon clients's view of the sim's published state. Server when one is attached;
/// otherwise a fake the dev panel turns by hand, fenced to the dungeon client.
public static class DungeonStates
{
    const string FakePrefix = "--dungeon-fake=";

    public static IDungeonStateSource? Server { get; set; }

    /// The room flags' clock: the server clock when one serves their ticks.
    public static Func<long>? ServerTimeMs { get; set; }

    // Server-fed state the source cannot offer.
    public static Func<IReadOnlyList<LootChestPacket>>? Chests { get; set; }
    public static Func<ObjectivePacket?>? Objective { get; set; }
    public static Func<IReadOnlyList<LootGrantedPacket>>? Piles { get; set; }
    public static FakeDungeonState? Fake { get; private set; }
    /// <summary>
    /// Fake unless a server is attached and the fake is not forced on; null until FakeFor first
    /// runs.
    /// </summary>
    public static IDungeonStateSource? Current =>
        !UseFake && Server is { } s ? s : (IDungeonStateSource?)Fake;

    /// Ticks for the room flags.
    public static long TimeMs() =>
        !UseFake && Server != null && ServerTimeMs != null ? ServerTimeMs() : Fake?.NowMs ?? 0;

    /// The fake for this data: created, or made anew when the data changes.
    public static FakeDungeonState FakeFor(DungeonData data)
    {
        // New data replaces the fake, so the hand flips, the brand and a frozen clock are all
        // lost.
        if (Fake == null || Fake.Data != data)
        {
            // The fake keeps time by engine ticks since start, not by the server clock.
            Fake = new FakeDungeonState(data, () => (long)Time.GetTicksMsec());
            var scene = LaunchScene();
            if (scene != null)
                Fake.Apply(scene);
        }
        return Fake;
    }

    /// <summary>
    /// The first user arg with the prefix wins; what follows the prefix is the scene name.
    /// </summary>
    public static string? LaunchScene()
    {
        foreach (var arg in OS.GetCmdlineUserArgs())
            if (arg.StartsWith(FakePrefix, StringComparison.Ordinal))
                return arg[FakePrefix.Length..];
        return null;
    }

    /// Whether the fake is what the dungeon client draws. The env var and a scene arg
    /// (the preview launches pass one) turn it on at start.
    public static bool UseFake { get; set; } = OS.GetEnvironment("HG_DUNGEON_FAKE") == "1" || LaunchScene() != null;
}
