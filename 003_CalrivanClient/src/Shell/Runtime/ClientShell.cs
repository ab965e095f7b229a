using System;
using System.Collections.Generic;
using Godot;
using GodotNode = Godot.Node;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Settings.KeyInput;
using Calrivan.Client.Settings.Store;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Host;
using Calrivan.Client.Shell.Input;

namespace Calrivan.Client.Shell.Runtime;

/// <summary>
/// The one game executable's entry. Played, the main window settles on the screen's usable
/// rectangle and is maximized; a tool mode hands off through <see cref="ShellBoot"/> before any
/// game boot. User data resolves before anything reads a file.
///
/// The boot order is settings, then world, then every launch part in <c>Order</c>. The parts
/// un-start in reverse when the shell leaves the SceneTree.
/// </summary>
public partial class ClientShell : GodotNode
{
    public const string DefaultWorldScene = "res://main.tscn";

    private LaunchPartRunner? _parts;

    /// <summary>The world scene to load; when it does not load, an empty node stands in with an
    /// error log, so the shell's input lifecycle and its parts still compose.</summary>
    [Export]
    public string WorldScene { get; set; } = DefaultWorldScene;

    /// <summary>The routed-input node, added before the world.</summary>
    public InputRouter? InputRouter { get; private set; }

    public Node3D? World { get; private set; }

    public LaunchArguments? Launch { get; private set; }

    public UserDataLayout? Layout { get; private set; }

    public SettingsStore? Settings { get; private set; }

    /// <summary>The engine half of the settings live-apply seam.</summary>
    public GodotSettingsEngine? SettingsEngine { get; private set; }

    public IKeyMappingRegistry? Keys { get; private set; }

    /// <summary>Who may capture the pointer.</summary>
    public GameLocks Locks { get; } = new();

    /// <summary>What the launch parts read: the per-process context the shell draws together —
    /// world, screen, camera, the played flag, the settings, the dotted-key catalog, the locks,
    /// and the launch arguments.</summary>
    public ClientContext? Context { get; private set; }

    /// <summary>The launch parts this process attached, in Order.</summary>
    public IReadOnlyList<ILaunchPart> Parts =>
        _parts?.Attached ?? Array.Empty<ILaunchPart>();

    /// <summary>The parts that failed to attach or detach, as shell records beside their
    /// push_error lines; empty on a couch that booted clean.</summary>
    public IReadOnlyList<BootError> Errors =>
        _parts?.Errors ?? Array.Empty<BootError>();

    /// <summary>The parts this process attached, as their ids in Order.</summary>
    public string[] AttachedPartIds()
    {
        // Before _Ready runs, or after a tool hand-off, Parts is empty, so this returns a
        // zero-length array.
        var ids = new string[Parts.Count];
        for (var i = 0; i < ids.Length; i++) ids[i] = Parts[i].Id;
        return ids;
    }

    /// <summary>The attach failures as their Message lines, the spelling a project-run test
    /// reads.</summary>
    public string[] ErrorMessages()
    {
        var messages = new string[Errors.Count];
        for (var i = 0; i < messages.Length; i++) messages[i] = Errors[i].Message;
        return messages;
    }

    /// <summary>Whether a process with these user args is played: the default couch-client boot.
    /// `--capture` and `--bookmark=` runs are captures, never played.</summary>
    public static bool IsPlayed(IReadOnlyList<string> userArgs)
    {
        // An empty argument list counts as played. "--capture" must match exactly, while
        // "--bookmark=" matches as an ordinal prefix, so "--bookmark=x" is a capture.
        foreach (var arg in userArgs)
            if (arg == "--capture" || arg.StartsWith("--bookmark=", StringComparison.Ordinal))
                return false;
        return true;
    }

    public override void _Ready()
    {
        // A tool mode replaces this process before any game boot — no main window, no tree, no
        // user-data writes. A stand-alone client registers no hook and never hands off.
        var boot = ShellBoot.Current;
        // After a hand-off, _parts stays null, so Parts and Errors read empty and _ExitTree
        // detaches nothing.
        if (boot.HandOff(GetTree()))
            return;
        // The process tail: settles the collector as the tree tears down.
        AddChild(new ShutdownSettle { Name = nameof(ShutdownSettle) });

        // The arguments are read before the window step because the played decision depends on
        // them.
        var userArgs = OS.GetCmdlineUserArgs();
        // An exported build's args reach this node SceneTree-filtered; put the user's back before
        // the parser reads them, then decide the played state.
        if (OS.HasFeature("template"))
            userArgs = boot.ExportedArguments(userArgs);

        // Only a played build on a real display alters the window; --windowed keeps the project
        // window as it is.
        if (IsPlayed(userArgs) && DisplayServer.GetName() != "headless"
                && Array.IndexOf(userArgs, "--windowed") < 0)
        {
            // The usable rectangle comes from the screen main window 0 is on, so on several
            // screens the window stays on the one it opened on.
            var usable = DisplayServer.ScreenGetUsableRect(DisplayServer.WindowGetCurrentScreen(0));
            DisplayServer.WindowSetPosition(usable.Position);
            DisplayServer.WindowSetSize(usable.Size);
            DisplayServer.WindowSetMode(DisplayServer.WindowMode.Maximized);
        }

        Launch = new LaunchArgumentParser().Parse(userArgs);
        // The user-data root depends on the parsed launch arguments, so parsing comes first.
        // settings.json is then read under Layout.Root.
        Layout = UserDataDirectories.Layout(UserDataDirectories.ResolveRoot(Launch,
            UserDataDirectories.GodotDefaultRoot));
        // A layout that fails verification is only logged; boot carries on with the same Layout.
        if (UserDataDirectories.Verify(Layout) is { } layoutError)
            GD.PushError($"user data: {layoutError.Kind}: {layoutError.Message} ({layoutError.Path})");

        var locales = TranslationServer.GetLoadedLocales();
        SettingsEngine = new GodotSettingsEngine(new SettingsApplier());
        // LoadedLocales is never empty: with no loaded translations it falls back to a single
        // "en".
        Settings = new SettingsStore(System.IO.Path.Combine(Layout.Root, "settings.json"),
            new SettingsEnvironment(
                PlatformLanguage: null!,
                OsLanguage: OS.GetLocaleLanguage(),
                AvailableLocales: locales.Length == 0 ? new[] { "en" } : locales,
                DetectPreset: boot.DetectPreset),
            new LocaleDetector(),
            SettingsEngine);

        // The routed-input node goes in before the world, and the key catalog binds to its state.
        InputRouter = new InputRouter { Name = nameof(InputRouter) };
        Keys = KeyMappingRegistry.WithCatalog(Settings, InputRouter.State);
        AddChild(InputRouter);
        // LoadWorld never returns null. A scene that fails to load yields an empty Node3D named
        // World.
        World = LoadWorld();
        AddChild(World);

        // The world joins the tree before GetViewport is called. The camera may be null when the
        // world has no current Camera3D.
        Context = new ClientContext(
            World, this, World.GetViewport()?.GetCamera3D(),
            IsPlayed(userArgs), Settings, Keys, Locks, Launch);
        // The world does not own input, so parts find the router through the provide/find seam.
        Context.Provide(InputRouter);

        // Every part the catalog registered attaches in Order during _Ready and un-starts
        // reversed; a factory that fails is logged and skipped. A headless screen process still
        // attaches every part.
        _parts = LaunchPartRunner.AttachAll(
            Context, LaunchPartCatalog.Create(
                (folder, failure) => GD.PushError(
                    $"launch parts of {folder}: factory failed: {failure}")),
            LaunchPartRunner.PushError);
    }

    public override void _ExitTree()
    {
        // _parts is null when the process handed off, so nothing is detached.
        _parts?.DetachAll();
    }

    private Node3D LoadWorld()
    {
        // A missing resource, a resource that is not a PackedScene, and a scene whose root is not
        // a Node3D all fall through to the empty world.
        if (ResourceLoader.Load(WorldScene) is PackedScene packed
            && packed.Instantiate() is Node3D world)
            return world;

        GD.PushError($"client shell: world scene {WorldScene} did not load; using an empty world");
        return new Node3D { Name = nameof(World) };
    }
}
