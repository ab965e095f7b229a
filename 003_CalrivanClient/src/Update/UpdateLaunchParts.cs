using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.ClientCore.Update;
using Calrivan.Protocol;

namespace Calrivan.Client.Update;

/// <summary>Takes up the update the host offers: an exported build downloads and stages it, every other build says why
/// it does not update itself.</summary>
internal static class UpdateLaunchParts
{
    [ModuleInitializer]
    internal static void Register()
        => LaunchPartCatalog.Register("update", static () => new UpdatePart());
}

public sealed class UpdatePart : ILaunchPart
{
    private NetSessionPart? _session;
    private Node _root = null!;
    private UpdateStatus? _status;
    private bool _started;

    public string Id { get; } = "update.client";
    public int Order => 940;

    public void Attach(ClientContext context)
    {
        // Nothing is hooked when this is false, so Detach finds no session and unhooks nothing.
        if (!context.Played)
        {
            return;
        }
        _session = context.Service<NetSessionPart>();
        if (_session?.Host is null)
        {
            return;
        }
        _root = context.ScreenRoot;
        _session.Host.StateChanged += OnState;
        // Without this, every replaced build leaves one behind and the folder grows by a build per update.
        if (Distribution.SelfUpdates(Distribution.Current))
        {
            UpdateApply.CleanStaging();
        }
    }

    public void Detach()
    {
        if (_session?.Host is { } host)
        {
            host.StateChanged -= OnState;
        }
        if (_status is not null && GodotObject.IsInstanceValid(_status))
        {
            _status.QueueFree();
        }
        _status = null;
        _session = null;
    }

    private void OnState(NetSessionState state)
    {
        // Only the first disconnect that carries an offer starts an update; _started stays set for
        // this part's lifetime.
        if (_started || state != NetSessionState.Disconnected
            || _session?.Host?.Update is not { } offer)
        {
            return;
        }
        _started = true;
        _status = new UpdateStatus { Name = "UpdateStatus" };
        _root.AddChild(_status);
        // The offer is shown before any refusal, and Fail replaces this text with the reason.
        _status.Post(offer.Describe());
        if (!Distribution.SelfUpdates(Distribution.Current))
        {
            _status.Fail(offer.Describe() + "; Steam updates this game: let Steam finish the update, then start it again");
            return;
        }
        var platform = UpdatePlatform.Current;
        var installRoot = UpdateInstaller.InstallRootOf(OS.GetExecutablePath(), platform);
        if (!OS.HasFeature("template") || installRoot is null)
        {
            _status.Fail(offer.Describe() + "; this is not an exported build, so it does not update itself");
            return;
        }
        var refusal = UpdateInstaller.CannotUpdate(installRoot);
        if (refusal is not null)
        {
            _status.Fail(refusal);
            return;
        }
        // The task captures this local rather than the field, which Detach sets to null.
        var status = _status;
        _ = Task.Run(async () =>
        {
            try
            {
                // One download of a whole build may take far longer than HttpClient's 100-second
                // default timeout.
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                // status.Post is the progress callback and runs on the worker thread, which is why
                // UpdateStatus locks.
                var staged = await new UpdateDownloader(http, ReleaseKey.Embedded).StageAsync(
                    offer, platform, UpdateApply.StagingRoot, status.Post, default).ConfigureAwait(false);
                status.Staged(staged, installRoot);
            }
            catch (UpdateRefusedException e)
            {
                // A refusal's message is shown as it stands. Any other exception is prefixed with
                // its type name.
                status.Fail(e.Message);
            }
            catch (Exception e)
            {
                status.Fail("update failed: " + e.GetType().Name + ": " + e.Message);
            }
        });
    }
}

public partial class UpdateStatus : CanvasLayer
{
    /// <summary>
    /// Post, Fail and Staged are called from the worker thread. Only _Process, on the main thread,
    /// touches nodes.
    /// </summary>
    private readonly object _gate = new();
    private string? _text;
    private bool _failed;
    private (StagedBuild Build, string InstallRoot)? _ready;
    private Label? _label;

    public override void _Ready()
    {
        Layer = 120;
        _label = new Label();
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.Position = new Vector2(0, 8);
        _label.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        AddChild(_label);
    }

    public void Post(string text)
    {
        lock (_gate)
        {
            _text = text;
        }
    }

    public void Fail(string text)
    {
        GD.PushError("update: " + text);
        lock (_gate)
        {
            _text = text;
            // Once set, _failed is never cleared, so text posted later is still tinted as an
            // error.
            _failed = true;
        }
    }

    public void Staged(StagedBuild build, string installRoot)
    {
        lock (_gate)
        {
            _ready = (build, installRoot);
            _text = "build " + build.File.Root + " ready: restarting";
        }
    }

    public override void _Process(double delta)
    {
        string? text;
        bool failed;
        (StagedBuild Build, string InstallRoot)? ready;
        lock (_gate)
        {
            (text, failed, ready) = (_text, _failed, _ready);
            _ready = null; // take it once, so a later frame cannot start the swap twice
        }
        // Until the first Post, the label stays empty.
        if (_label is not null && text is not null)
        {
            _label.Text = text;
            _label.Modulate = failed ? new Color(1f, 0.55f, 0.45f) : Colors.White;
        }
        if (ready is { } r)
        {
            // The swap quits the tree, so it runs here on the main thread rather than in the
            // download task.
            UpdateApply.StartSwap(r.Build, r.InstallRoot, GetTree());
        }
    }
}

/// <summary>Both entry points of the build swap. The running build does <see cref="StartSwap"/>; the staged build it
/// starts does <see cref="TryRun"/>.</summary>
public static class UpdateApply
{
    public static string StagingRoot => System.IO.Path.Combine(OS.GetUserDataDir(), "updates");

    // The running build's install root, or else the folder its executable sits in.
    public static string BuildFolder
        => UpdateInstaller.InstallRootOf(OS.GetExecutablePath(), UpdatePlatform.Current)
        ?? System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? ".";

    /// <summary>Starts the staged build's executable in its own process and leaves this one to exit: installing is code in
    /// <see cref="UpdateInstaller"/>, which every platform runs.</summary>
    public static void StartSwap(StagedBuild build, string installRoot, SceneTree tree)
    {
        // "--headless" comes before "--", so the engine reads it. Whatever follows "--" reaches
        // the child's GetCmdlineUserArgs for ParseApply.
        var args = new System.Collections.Generic.List<string> { "--headless", "--" };
        args.AddRange(UpdateInstaller.ApplyArguments(installRoot, OS.GetProcessId(), OS.GetCmdlineUserArgs()));
        // This must come before CreateProcess, which starts this file.
        UpdateInstaller.MarkExecutable(build.ExePath);
        // Not OS.Execute: it waits for the child, and the child waits for this build to quit.
        if (OS.CreateProcess(build.ExePath, args.ToArray()) < 0)
        {
            GD.PushError("update: could not start " + build.ExePath);
            // This build keeps running when the child cannot start.
            return;
        }
        GD.Print("update: swapping to " + build.Root);
        tree.Quit();
    }

    /// <summary>True when this process was started to swap the build, and has done it: the caller lets that run be the
    /// whole program rather than a window.</summary>
    public static bool TryRun(SceneTree tree)
    {
        var request = UpdateInstaller.ParseApply(OS.GetCmdlineUserArgs());
        if (request is null)
        {
            return false;
        }
        var platform = UpdatePlatform.Current;
        var installRoot = UpdateInstaller.InstallRootOf(OS.GetExecutablePath(), platform);
        if (installRoot is null)
        {
            GD.PushError("update: " + OS.GetExecutablePath() + " is not an exported build's executable");
        }
        else
        {
            UpdateInstaller.Apply(request, installRoot, platform, GD.Print,
                (exe, extra) => OS.CreateProcess(exe, ToArray(extra)) >= 0);
        }
        // This quits even when installRoot is null, and still returns true, so an apply run never
        // opens a window.
        tree.Quit();
        return true;
    }

    /// <summary>Removes the staging folder, unless the running build lies inside it: then this run is the swap itself
    /// and still needs it.</summary>
    public static void CleanStaging()
    {
        var root = StagingRoot;
        if (!System.IO.Directory.Exists(root)
            || System.IO.Path.GetFullPath(OS.GetExecutablePath())
                .StartsWith(System.IO.Path.GetFullPath(root), StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            System.IO.Directory.Delete(root, true);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            GD.Print($"update: left {root} ({e.Message})");
        }
    }

    /// <summary>
    /// OS.CreateProcess takes a string array.
    /// </summary>
    private static string[] ToArray(System.Collections.Generic.IReadOnlyList<string> list)
    {
        var result = new string[list.Count];
        for (int i = 0; i < result.Length; i++)
        {
            result[i] = list[i];
        }
        return result;
    }
}
