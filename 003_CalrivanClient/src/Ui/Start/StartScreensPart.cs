/*
 * Builds and runs the title screen when the game is played, a net session host and menu strings
 * exist, and StartRules allows the title. Attach holds the session, pushes the game-input and
 * camera locks and a no-op escape handler, and hooks a per-frame focus keeper. An optional build
 * check runs on a background task and hands its result back to the main thread through
 * CallDeferred. Play, Detach and CloseTitle undo that setup. Download stages a newer build in the
 * background and defers the swap back to the main thread.
 */
using System.Threading.Tasks;
using Godot;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Update;
using Calrivan.Client.UiShell.Menus;
using Calrivan.ClientCore.Update;
using Calrivan.Protocol;
using System;

namespace Calrivan.Client.Ui.Start;

/// The title screen as a launch part: play, settings (through the pause
/// menu's settings window), quit, and the build check with its download.
public sealed class StartScreensPart : ILaunchPart
{
    public string Id => "ui.start";
    public int Order => 935;

    public TitleScreen? Title { get; private set; }

    private ClientContext? _context;
    /// <summary>
    /// One delegate instance is kept so that Remove in CloseTitle receives the same reference that
    /// Attach pushed onto the escape hierarchy.
    /// </summary>
    private readonly Action _swallowCancel = static () => { };
    private NetSessionPart? _session;
    private MenuLayer? _layer;
    private IEscapeHierarchy? _escape;
    private SettingsWindow? _settingsWindow;
    /// <summary>
    /// Records that the two locks were pushed, so CloseTitle pops them only once even when both
    /// Play and Detach call it.
    /// </summary>
    private bool _locked;
    /// <summary>
    /// Set only when the check reports a build that blocks play; until then Download returns
    /// without doing anything.
    /// </summary>
    private string? _newBuild;
    private string _url = DefaultDownloadUrl;

    /// The release server, unless the launch values name another.
    private const string DefaultDownloadUrl = "https://builds.hearthgrove.example";

    public void Attach(ClientContext context)
    {
        // Any early return leaves _context and Title null, so a later Detach skips the lock pops
        // and frees nothing.
        if (!context.Played) return;
        _session = context.Service<NetSessionPart>();
        var strings = context.Service<MenuStrings>();
        if (_session?.Host is null || strings is null) return;
        if (!StartRules.ShowsTitle(context.LaunchValues, OS.GetCmdlineArgs())) return;

        _context = context;
        _layer = context.Service<MenuLayer>();
        _escape = context.Service<IEscapeHierarchy>();
        _session.Hold(); // The title is up before any session work.

        var title = new TitleScreen(strings, context.Settings,
            context.LaunchValues.TryGetValue("logo-font", out var font) ? font : "cinzel");
        title.SetBuild(BuildInfo.Commit);
        title.PlayPressed += Play;
        title.SettingsPressed += OpenSettings;
        title.QuitPressed += Quit;
        title.DownloadPressed += Download;
        Title = title;
        context.ScreenRoot.AddChild(title);
        // Escape is swallowed while the title is up.
        context.Locks.GameInput.Push();
        context.Locks.CameraControl.Push();
        _locked = true;
        _escape?.Push(_swallowCancel);
        if (_layer is not null) _layer.Frame += KeepFocus;

        // When no check runs, ShowUpToDate gets null rather than true or false, since there is no
        // check result to report.
        if (StartRules.Checks(context.LaunchValues, OS.HasFeature("template"), BuildInfo.Commit,
            Distribution.Current))
        {
            _url = StartRules.Url(context.LaunchValues);
            title.ShowChecking();
            var current = BuildInfo.Commit;
            // Locals are captured so the background task does not read fields that CloseTitle or
            // Detach may change meanwhile.
            var url = _url;
            _ = Task.Run(async () =>
            {
                using var http = new System.Net.Http.HttpClient();
                var result = await StartCheck.RunAsync(http, url, current).ConfigureAwait(false);
                // The result is queued to run on the main thread, because Godot nodes are touched
                // in Checked.
                Callable.From(() => Checked(result)).CallDeferred();
            });
        }
        else
        {
            title.ShowUpToDate(null);
        }
    }

    public void Detach()
    {
        CloseTitle();
        _context = null;
        _session = null;
    }

    private void Checked(StartCheckResult result)
    {
        GD.Print($"update: start check: {result.State} ({result.Detail})");
        // The title may already have been freed by Play or Detach before the check finishes.
        if (Title is null || !GodotObject.IsInstanceValid(Title)) return;
        if (result.BlocksPlay && result.Build is { } build)
        {
            _newBuild = build;
            CloseSettings();
            Title.ShowUpdate(build);
            return;
        }
        // Only an UpToDate state passes true; every other non-blocking state passes false.
        Title.ShowUpToDate(result.State == StartCheckState.UpToDate);
    }

    /// Each frame while the title is up: keeps focus on the title buttons
    /// unless a modal is open.
    private void KeepFocus() => Title?.KeepFocus(_layer?.ModalOpen == true);

    private void Play()
    {
        // Play is ignored while an update is required or the play button is disabled.
        if (Title is null || Title.UpdateRequired || Title.PlayButton.Disabled) return;
        CloseTitle();
        _session?.Release(); // The join flow runs until the world is there.
    }

    private void OpenSettings()
    {
        if (_context?.Service<PauseMenu>() is not { } pause || _layer is null || Title is null) return;
        var window = pause.CreateSettingsWindow();
        _settingsWindow = window;
        window.Finished += Close;
        Title.ShowMenu(false);
        // EmitFinished is registered as the layer's close action, so closing through the layer
        // also runs Close and saves the settings.
        _layer.Push(window, window.EmitFinished);
        window.FocusFirst();

        void Close()
        {
            _context?.Settings.Save();
            if (_layer is not null && GodotObject.IsInstanceValid(_layer)) _layer.Close(window);
            // The field is cleared only if it still refers to this window, so a stale Close cannot
            // drop a newer window.
            if (ReferenceEquals(_settingsWindow, window)) _settingsWindow = null;
            if (Title is not null && GodotObject.IsInstanceValid(Title))
            {
                Title.ShowMenu(true);
                // Focus is deferred so the settings button has become visible again before
                // GrabFocus is tried.
                Callable.From(FocusSettings).CallDeferred();
            }
        }

        void FocusSettings()
        {
            if (Title?.SettingsButton.IsVisibleInTree() is true) Title.SettingsButton.GrabFocus();
        }
    }

    private void CloseSettings() => _settingsWindow?.EmitFinished();

    private void Quit()
    {
        if (Title is null || !Title.IsInsideTree()) return;
        var tree = Title.GetTree();
        // Quitting is deferred so that it happens after the current button signal has been
        // handled.
        Callable.From(() => tree.Quit()).CallDeferred();
    }

    private void Download()
    {
        var title = Title;
        if (title is null || _newBuild is not { } build) return;
        var offer = new UpdateOffer(build, _url);
        title.Post(_context?.Service<MenuStrings>()?.Get("Download and restart") ?? "Download and restart");
        var platform = UpdatePlatform.Current;
        var installRoot = UpdateInstaller.InstallRootOf(OS.GetExecutablePath(), platform);
        // Without an exported build or a known install root, the offer is reported and nothing is
        // downloaded.
        if (!OS.HasFeature("template") || installRoot is null)
        {
            title.Post($"build {build} is published; this is not an exported build, so it does not update itself", true);
            return;
        }
        if (UpdateInstaller.CannotUpdate(installRoot) is { } pathProblem)
        {
            title.Post(pathProblem, true);
            return;
        }
        UpdateApply.CleanStaging();
        // The scene tree is read here on the main thread, before the background task starts, for
        // the later swap.
        var tree = title.GetTree();
        _ = Task.Run(async () =>
        {
            try
            {
                using var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(30) };
                var staged = await new UpdateDownloader(http, ReleaseKey.Embedded).StageAsync(offer, platform,
                    UpdateApply.StagingRoot, line => title.Post(line)).ConfigureAwait(false);
                title.Post($"build {staged.File.Root} ready: restarting");
                // The swap is queued to the main thread because it is given the scene tree.
                Callable.From(() => UpdateApply.StartSwap(staged, installRoot, tree)).CallDeferred();
            }
            catch (UpdateRefusedException refused)
            {
                title.Post(refused.Message, true);
            }
            catch (Exception e)
            {
                title.Post($"update failed: {e.GetType().Name}: {e.Message}", true);
            }
        });
    }

    private void CloseTitle()
    {
        // The frame handler is removed only while the layer node is still valid.
        if (_layer is not null && GodotObject.IsInstanceValid(_layer)) _layer.Frame -= KeepFocus;
        CloseSettings();
        _escape?.Remove(_swallowCancel);
        if (_locked && _context is not null)
        {
            // The locks are popped in the reverse order of their pushes in Attach.
            _context.Locks.CameraControl.Pop();
            _context.Locks.GameInput.Pop();
            _locked = false;
        }
        LaunchNodes.Free(Title);
        // Clearing Title makes Play, Checked and Download treat the title as closed.
        Title = null;
    }
}
