/*
 * Drives the work-bench prompt and its three windows (recipe book, work window, renderer form)
 * from whichever craft source is currently set. Attach wires services and builds a HUD holder that
 * is handed Tick and StateText. In played games with an in-process sim host it also sets a
 * network-backed source. Without a localizer or a concrete window controller it returns early and
 * the part stays inert. Tick follows the source's step counter to auto-open the work window, opens
 * the book or the work window on a fresh interact press near a station, and keeps game input
 * locked while the work window is open. Each Open method records its window and clears that
 * property only when the same window closes; CloseAll and Detach tear everything down and release
 * the lock.
 */
using System;
using Godot;
using Calrivan.Client.Instance;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.Ui.Craft.Model;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft;

/// <summary>
/// Work-bench interaction and craft HUD.
/// </summary>
public sealed class BenchPart : ILaunchPart
{
    /// <summary>
    /// Once Attach wires them, these look the service up through the context on every call, so Tick
    /// sees whichever instance is current; before that they yield null.
    /// </summary>
    System.Func<UiInputMode?> _uiMode = static () => null;
    System.Func<InteractPart?> _interact = static () => null;
    System.Func<RevivePart?> _revive = static () => null;
    ILocalizer? _text;
    IKeyMappingRegistry? _keys;
    IGameLocks? _locks;
    WindowController? _windows;
    IActiveInput? _input;
    ISettingsStore? _settings;
    CanvasLayer? _canvas;
    Label? _prompt;
    /// <summary>
    /// _held is the interact key state from the previous Tick, used for edge detection; _locked
    /// records whether this part has pushed a GameInput lock, so pushes and pops stay balanced.
    /// </summary>
    bool _held;
    bool _locked;
    /// <summary>
    /// Last step counter seen from the source; a different value means a new work step arrived.
    /// </summary>
    long _stepsSeen;

    /// <inheritdoc />
    public string Id => "ui.bench";

    /// <inheritdoc />
    public int Order => 948;

    /// <summary>Source currently wired by host scenes.</summary>
    public ICraftSource? Source { get; private set; }

    /// <summary>Recipe-book window while open.</summary>
    public RecipeBook? Book { get; private set; }

    /// <summary>Work window while open.</summary>
    public WorkWindow? Work { get; private set; }

    /// <summary>Whether the recipe book is open.</summary>
    public bool BookOpen => Book?.Frame.IsOpen == true;

    /// <summary>Whether the work window is open.</summary>
    public bool WorkOpen => Work?.Frame.IsOpen == true;

    /// <summary>Renderer-form window while open.</summary>
    public RendererWindow? Renderer { get; private set; }

    /// <summary>Whether the renderer form is open.</summary>
    public bool RendererOpen => Renderer?.Frame.IsOpen == true;

    /// <inheritdoc />
    public void Attach(ClientContext context)
    {
        // Without UI services there is no meaningful bench part for this
        // process (dedicated server and asset fixtures); stay inert.
        _text = context.Service<ILocalizer>();
        // SpawnContent needs the concrete WindowController, so any other IWindowController
        // implementation counts as missing.
        _windows = context.Service<IWindowController>() as WindowController;
        if (_text is null || _windows is null)
        {
            return;
        }

        _keys = context.Keys;
        _locks = context.Locks;
        _input = context.Service<IActiveInput>();
        _settings = context.Settings;
        _uiMode = () => context.Service<UiInputMode>();
        _interact = () => context.Service<InteractPart>();
        _revive = () => context.Service<RevivePart>();

        // The prompt lives under the holder on its own canvas layer 50, which is attached to the
        // screen root.
        _canvas = new CanvasLayer { Name = "BenchHud", Layer = 50 };
        InstanceHudHolder holder = new(Tick)
        {
            Name = "BenchHudHolder",
            State = StateText,
        };
        holder.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _prompt = InstanceHudHolder.Prompt("BenchPrompt", 0.0f);
        holder.AddChild(_prompt);
        _canvas.AddChild(holder);
        context.ScreenRoot.AddChild(_canvas);

        // Played games get the real path the moment the sim hosts in-process.
        if (context.Played && context.Service<NetSimHost>() is { } sim)
        {
            // Each delegate reads the sim afresh, so the source follows the current client, clock
            // and zone rather than values captured at attach time.
            UseSource(new NetCraftSource(
                () => sim.Client,
                () => sim.NowMs,
                () => sim.Config.Zone));
        }

        // The Recipes entry closes the pause menu before opening the book; OpenBook ignores the
        // request when no source is set.
        if (context.Service<PauseMenu>() is { } menu)
        {
            menu.AddEntry("Recipes", _text.Get("ui.recipes.menu"), () =>
            {
                menu.Close();
                OpenBook();
            });
        }

        if (context.Service<Dialogue.DialoguePart>() is { } dialogue)
        {
            // Dialogue render requests open the renderer form for the given npc.
            dialogue.RenderRequested += OpenRenderer;
        }

        context.Service<InteractionArbiter>()?.KeepWhile(() => _prompt is { Visible: true });
        // Registers this part with the context so other parts can look it up.
        context.Provide(this);
    }

    /// <inheritdoc />
    public void Detach()
    {
        // Windows and the input lock are released before the canvas goes; the validity check skips
        // a canvas that was already freed.
        CloseAll();
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas))
        {
            _canvas.QueueFree();
        }

        _canvas = null;
        Source = null;
    }

    /// <summary>Point the part at a source and drop any open windows whose data vanished.</summary>
    public void UseSource(ICraftSource source)
    {
        // Windows built on the previous source are closed first; seeding _stepsSeen with the
        // current counter keeps Tick from treating older steps as new and auto-opening the work
        // window.
        CloseAll();
        Source = source;
        _stepsSeen = source.Steps;
    }

    /// <summary>Open the recipe-book window for the current source.</summary>
    public void OpenBook()
    {
        // A call while the book is already open is ignored rather than spawning a duplicate.
        if (_windows is null || _text is null || Source is null || BookOpen)
        {
            return;
        }

        RecipeBook book = new(Source, _text, _input);
        Book = book;
        // Book is cleared only if it still points at this window, so a late close of an older book
        // cannot erase a newer one.
        _windows.SpawnContent(book).Closing += () =>
        {
            if (ReferenceEquals(Book, book))
            {
                Book = null;
            }
        };
    }

    /// <summary>Open the work window for the current source.</summary>
    public void OpenWork()
    {
        if (_windows is null || _text is null || Source is null || WorkOpen)
        {
            return;
        }

        // Opening the work window first closes an open recipe book.
        if (Book?.Frame is { IsOpen: true } bookFrame)
        {
            bookFrame.Close();
        }

        WorkWindow work = new(Source, _text, _windows, _input, settings: _settings);
        Work = work;
        _windows.SpawnContent(work).Closing += () =>
        {
            if (ReferenceEquals(Work, work))
            {
                Work = null;
            }
        };
    }

    /// <summary>Open the renderer-form window for a linked held form.</summary>
    public void OpenRenderer(uint npc)
    {
        if (_windows is null || _text is null || Source is null)
        {
            return;
        }

        // Unlike the book and work windows, an open renderer is closed and replaced, so the newest
        // npc request wins.
        if (Renderer?.Frame is { IsOpen: true } rendererFrame)
        {
            rendererFrame.Close();
        }

        RendererWindow window = new(Source, npc, _text, _input);
        Renderer = window;
        _windows.SpawnContent(window).Closing += () =>
        {
            if (ReferenceEquals(Renderer, window))
            {
                Renderer = null;
            }
        };
    }

    /// <summary>
    /// The properties are cleared even when a frame was already closed, and Hold(false) releases a
    /// lock this part still holds.
    /// </summary>
    void CloseAll()
    {
        if (Renderer?.Frame is { IsOpen: true } rendererFrame)
        {
            rendererFrame.Close();
        }

        Renderer = null;
        if (Work?.Frame is { IsOpen: true } workFrame)
        {
            workFrame.Close();
        }

        if (Book?.Frame is { IsOpen: true } bookFrame)
        {
            bookFrame.Close();
        }

        Work = null;
        Book = null;
        Hold(false);
    }

    /// <summary>
    /// Running and Batch both count as an open work session; a null step does not.
    /// </summary>
    static bool Open(WorkStepPacket? step) => step is { Outcome: WorkOutcome.Running or WorkOutcome.Batch };

    /// <summary>
    /// Drive prompts/window focus from the source. Called by the instance holder's
    /// process tick; public so drivers can pump frames without a scene.
    /// </summary>
    public void Tick()
    {
        // Nothing runs until Attach has built the prompt and a source is set.
        if (Source is not { } source || _prompt is null || _text is null)
        {
            return;
        }

        // An unready source closes only the renderer form; the book and work windows stay open and
        // the tick continues.
        if (!source.Ready)
        {
            if (Renderer?.Frame is { IsOpen: true } renderer)
            {
                renderer.Close();
            }
        }

        if (source.Steps != _stepsSeen)
        {
            _stepsSeen = source.Steps;
            // A new step that is Running or Batch opens the work window automatically when it is
            // not already up.
            if (Open(source.Step) && !WorkOpen)
            {
                OpenWork();
            }
        }

        // Locks game input while the work window is open and unlocks once it closes; Hold does
        // nothing when the state is unchanged.
        Hold(WorkOpen);
        // The prompt needs unlocked game input and no UI focus; near also needs a ready source, a
        // station in range, no node in range, no running meter and no other interaction target.
        bool free = _locks?.GameInput?.IsLocked != true
            && _uiMode() is not { UiHasFocus: true };
        bool near = free && source.Ready && source.StationNear != 0 && source.NodeNear == 0
            && source.Meter is not { Running: true } && NothingElseInReach();
        bool held = _keys?.IsHeld("generalInteract") ?? false;
        // Only the press edge counts: held now but not on the previous tick, so holding the key
        // triggers once.
        if (held && !_held && near)
        {
            // An open work session resumes in the work window; otherwise the recipe book opens.
            if (Open(source.Step))
            {
                OpenWork();
            }
            else
            {
                OpenBook();
            }
        }

        _held = held;
        // The prompt hides while either window is open; its text combines the interact binding
        // with the localized station name.
        _prompt.Visible = near && !BookOpen && !WorkOpen;
        if (_prompt.Visible)
        {
            _prompt.Text = _text.Get(
                "ui.bench.prompt",
                InstanceHudHolder.InteractLabel(_keys),
                _text.Get(CraftCatalog.StationKey(StationId(source.StationNear))));
        }
    }

    /// <summary>
    /// Because _locked tracks its own push, at most one lock is pushed and only that one is popped;
    /// without a lock service nothing happens.
    /// </summary>
    void Hold(bool on)
    {
        if (on == _locked || _locks is null)
        {
            return;
        }

        _locked = on;
        if (on)
        {
            _locks.GameInput.Push();
        }
        else
        {
            _locks.GameInput.Pop();
        }
    }

    /// <summary>
    /// Scans the shipped recipes for the first one at this station hash; an unknown hash yields an
    /// empty id.
    /// </summary>
    static string StationId(uint hash)
    {
        foreach (RecipeDef recipe in CraftCatalog.Shipped.Recipes)
        {
            if (recipe.StationHash == hash)
            {
                return recipe.Station;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A missing InteractPart or RevivePart counts as nothing in reach; a revive Target of
    /// uint.MaxValue counts as no target.
    /// </summary>
    bool NothingElseInReach()
    {
        InteractPart? interact = _interact();
        if (interact is null)
        {
            return true;
        }

        if (interact.Target.Id != 0 || interact.TalkNpc is not null || interact.BoardNear is not null)
        {
            return false;
        }

        RevivePart? revive = _revive();
        return revive is null || revive.Target == uint.MaxValue;
    }

    /// <summary>Deep state for black-box drivers.</summary>
    public string StateText()
    {
        // Spaces become underscores so the prompt stays one whitespace-free token; sections for
        // closed windows print a dash.
        string prompt = _prompt is { Visible: true } ? _prompt.Text.Replace(' ', '_') : "-";
        return $"prompt={prompt} book={(BookOpen ? 1 : 0)} work={(WorkOpen ? 1 : 0)} "
            + $"held={(_locked ? 1 : 0)} | {(BookOpen ? Book!.StateText() : "-")} | "
            + $"{(WorkOpen ? Work!.StateText() : "-")} | "
            + $"{(RendererOpen ? Renderer!.StateText() : "-")}";
    }
}
