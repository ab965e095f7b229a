using System.Diagnostics;
using Godot;

namespace Calrivan.Client.World;

/// <summary>
/// A station (dungeon) built the editor's way: a packed scene authored in the Godot
/// editor, read off-thread and instanced under a parent. `Prepare` issues the threaded
/// read; `Enter` instances it and suspends the streamed world; `Leave` frees the
/// station and resumes the world.
/// </summary>
public partial class DungeonScenes : Node
{
    public string Path { get; private set; } = "";
    /// <summary>The instanced dungeon, or null between stations.</summary>
    public Node Scene { get; private set; }

    /// <summary>Milliseconds from <see cref="Prepare"/> to <see cref="Enter"/>.</summary>
    public double PrepareMs { get; private set; }
    /// <summary>Milliseconds the instantiate cost on the main thread.</summary>
    public double EnterMs { get; private set; }

    private readonly Stopwatch _since = new();

    /// <summary>Begin reading <paramref name="scenePath"/> off-thread.</summary>
    public Error Prepare(string scenePath)
    {
        Path = scenePath;
        _since.Restart();
        return ResourceLoader.LoadThreadedRequest(scenePath, "PackedScene", true, ResourceLoader.CacheMode.Reuse);
    }

    /// <summary>0..1 of the read, for the loading screen's bar. 0 while no progress is
    /// reported for this path; 1 once it is loaded.</summary>
    public float Progress()
    {
        Godot.Collections.Array made = new();
        ResourceLoader.ThreadLoadStatus status = ResourceLoader.LoadThreadedGetStatus(Path, made);
        return status == ResourceLoader.ThreadLoadStatus.Loaded ? 1f
            : made.Count > 0 ? (float)(float)made[0] : 0f;
    }

    /// <summary>True once the threaded read of <see cref="Path"/> has finished.</summary>
    public bool IsLoaded => Path != "" &&
        ResourceLoader.LoadThreadedGetStatus(Path) == ResourceLoader.ThreadLoadStatus.Loaded;

    /// <summary>
    /// Instances the loaded scene under <paramref name="parent"/> and suspends the
    /// streamed world. A scene that did not load is reported and yields null.
    /// </summary>
    public Node Enter(Node parent, CellStreamer world)
    {
        Stopwatch s = Stopwatch.StartNew();
        // Taken when Enter is called, so this also counts any time the finished read sat waiting,
        // not only the read itself.
        PrepareMs = _since.Elapsed.TotalMilliseconds;

        // LoadThreadedGet waits for a read still in progress, so calling Enter before IsLoaded
        // stalls the main thread until it finishes.
        if (ResourceLoader.LoadThreadedGet(Path) is not PackedScene packed)
        {
            GD.PushError($"world: dungeon scene {Path} did not load");
            return null;
        }
        // The world is suspended only after the scene is confirmed, so a failed load leaves it
        // streaming.
        world?.Suspend(true);
        Scene = packed.Instantiate();
        parent.AddChild(Scene);
        EnterMs = s.Elapsed.TotalMilliseconds;
        return Scene;
    }

    public void Leave(CellStreamer world)
    {
        // QueueFree frees at the end of the frame; Scene is cleared now so nothing reaches the
        // dying node through it.
        Scene?.QueueFree();
        Scene = null;
        world?.Suspend(false);
    }
}
