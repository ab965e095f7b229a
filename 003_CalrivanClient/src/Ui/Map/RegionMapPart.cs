using Godot;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Protocol;
using Calrivan.Client.Instance;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Menus;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.Ui.Entry;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Client.Ui.Party;
using Calrivan.Client.Net;
using Calrivan.Client.World;
using System.Collections.Generic;
using System.Linq;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// Registers itself with <c>LaunchPartCatalog.Register("ui.map", …)</c> from a
/// <c>[ModuleInitializer]</c>, joining the part list without editing
/// <c>ClientApp</c>.
/// </summary>
internal static class RegionMapLaunchParts
{
    /// <summary>
    /// Runs once when the module loads, so registration needs no call from elsewhere.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
        => LaunchPartCatalog.Register("ui.map", static () => new RegionMapPart());
}

/// <summary>
/// The region map, over the same Cell geometry the zone editor draws. Toggles on the
/// map hotkey, closes on Escape, and owns a CanvasLayer of its own.
/// </summary>
public sealed class RegionMapPart : ILaunchPart
{
    public string Id => "ui.map";
    /// <summary>The layer the map's canvas draws on.</summary>
    public const int CanvasLayerIndex = 59;

    private CanvasLayer? _canvas;
    private WindowHotkeys? _keys;
    private IEscapeHierarchy? _escape;
    private UiTheme? _theme;
    private Node? _anchor;
    public int Order => 945;
    public RegionMapScreen? Screen { get; private set; }
    public RegionLayout? Layout { get; private set; }
    public MapSpace Space { get; private set; }

    public bool IsOpen => Screen is { Visible: true };

    public void Attach(ClientContext context)
    {
        ILocalizer? localizer = context.Service<ILocalizer>();
        _keys = context.Service<WindowHotkeys>();
        _escape = context.Service<IEscapeHierarchy>();
        // Outside the Vale there is no map: `Screen` stays null and nothing is bound.
        if (CozyScene.Of(context.World) is { InVale: false }) return;
        Layout = RegionLayout.Load("res://maps/tardale.json");
        // _keys and _escape are already set by this point, so Detach and Close still work after an
        // early return.
        if (localizer is null || _keys is null || Layout is null) return;
        // Anchor the sheet on the pilot zone's origin where the file names one, else on
        // the sheet's own centre.
        Space = new MapSpace(WorldSpace.OriginXMm, WorldSpace.OriginYMm,
            Layout.ZoneOrigins.TryGetValue("pilot", out Vector2 at)
                ? at : Layout.SizeCells / 2f,
            Layout.CellMetres);

        _canvas = new CanvasLayer
        {
            Name = "RegionMapLayer",
            Layer = CanvasLayerIndex,
        };
        var root = new Control
        {
            Name = "RegionMapRoot",
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _canvas.AddChild(root);
        _theme = new UiTheme(root, context.Settings);

        Screen = new RegionMapScreen(Layout, localizer) { Visible = false };
        root.AddChild(Screen);
        context.ScreenRoot.AddChild(_canvas);

        // Feed the map its state; the screen reads it at draw time.
        WireState(context, Screen);
        Screen.CloseRequested += Close;
        _anchor = context.ScreenRoot;
        // These lambdas read Screen when they run, so after Detach they do nothing.
        PrebuildQueue.Enqueue(_anchor, () => Screen?.Warm());
        PrebuildQueue.Enqueue(_anchor, () => Screen?.Prebake());

        _keys.Bind("interfaceMap", Toggle);
        context.Provide(this);

        // A pause-menu entry as well: the map is a client service with no server verb
        // behind its toggle.
        context.Service<PauseMenu>()?.AddEntry("Map",
            localizer.Get("ui.map.title"), () =>
            {
                context.Service<PauseMenu>()?.Close();
                Open();
            });
    }

    /// <summary>The map's state feeds, wired once: the shared <see cref="MapData"/> for the
    /// zone's features, and a map source for the live readout. The sources are read at
    /// draw, so reconnecting is just new data.</summary>
    private void WireState(ClientContext context, RegionMapScreen screen)
    {
        // `MapData` may already be provided, so reuse the provided one rather than
        // shadowing it with a second feed.
        ZoneFile? zones = context.Service<ZoneFile>();
        // The InstanceZones lookup sits in a lambda and is deferred until MapData asks for it.
        // With no "zone" launch value, null is passed.
        MapData data = context.Service<MapData>() ?? new(() => context.Service<InstanceZones>(), zones,
            context.Launch.Values.TryGetValue("zone", out string? z) ? z : null);
        // The sheet's origin follows the zone's features where they carry one.
        MapFeatures? features = data.For(0u);
        // Only the origin is replaced. The anchor cell and CellMetres from Attach are kept, and
        // without features the origin is unchanged too.
        Space = Space with {
            OriginXMm = features?.OriginXMm ?? Space.OriginXMm,
            OriginYMm = features?.OriginYMm ?? Space.OriginYMm,
        };
        // With features, the authored zone map draws over the generated sheet; without
        // them the sheet generates on its own.
        if (features is not null) screen.Canvas.Zone = RegionZone.From(features, Space);
        // `map-reveal=all` on the launch line reveals the whole sheet.
        screen.Canvas.RevealAll = context.Launch.Values.TryGetValue("map-reveal", out string? reveal) && reveal == "all";
        // The local simulation's source, or, for a client that has played over a
        // connection, one read off the wire. With neither, the map has no readout.
        IMapSource? source = context.Service<IMapSource>()
            ?? (context.Played && context.Service<NetSimHost>() is { } host ? new NetMapSource(host, zones) : null);
        // Party members are read on every call; with no party the list is empty.
        if (source is not null) screen.ReadState = () =>
            MapState.Read(source, Space,
                context.Service<PartyPart>()?.Model?.Source.Members ?? System.Array.Empty<PartyMemberView>(),
                DoorOf, MouthOf);
    }

    /// <summary>Where a zone's door sits on the sheet: the authored zone map's own door,
    /// else the first entry-door marker, else nowhere.</summary>
    public Vector2? DoorOf(uint zoneId)
    {
        if (Screen?.Canvas.Zone?.DoorOf(zoneId) is { } pixels)
            return pixels;
        // Without an authored door, the first marker is returned whatever zoneId was asked for.
        if (EntryDoorView.All.Count <= 0) return null;
        var door = EntryDoorView.All[0];
        return Space.CellOf(door.X, door.Y);
    }

    /// <summary>Where a marked cave's mouth sits on the authored zone map, if there is
    /// one.</summary>
    public Vector2? MouthOf(string caveKey)
        => Screen?.Canvas.Zone?.MouthOf(caveKey);

    public void Detach()
    {
        _keys?.Unbind("interfaceMap");
        _escape?.Remove(Close);
        _theme?.Dispose();
        // The layer may already have been freed along with its parent. Freeing it also frees the
        // screen, hence the nulling below.
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
        Screen = null;
    }

    public void Toggle()
    {
        if (IsOpen) Close(); else Open();
    }

    public void Open()
    {
        // Opening twice pushes Close onto the escape hierarchy only once.
        if (Screen is null || IsOpen) return;
        Screen.Visible = true;
        Screen.Opened();
        _escape?.Push(Close);
    }
    public void Close()
    {
        // Removed first, so a stale escape registration goes even when the map is
        // already shut.
        _escape?.Remove(Close);
        if (Screen is null || !Screen.Visible) return;
        Screen.Visible = false;
        // Releases focus so keys do not stay with a control that is now hidden.
        Screen.GetViewport()?.GuiReleaseFocus();
        // Prebake is queued again on every close, and its lambda still does nothing once Screen is
        // null.
        if (_anchor is not null) PrebuildQueue.Enqueue(_anchor, () => Screen?.Prebake(), 1.0);
    }
}
