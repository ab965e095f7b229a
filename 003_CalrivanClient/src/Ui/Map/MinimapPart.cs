using System;
using Godot;
using Calrivan.Client.Game;
using Calrivan.Client.Hud;
using Calrivan.Client.Instance;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Ui.Map.Model;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.World;
using Calrivan.Protocol;

namespace Calrivan.Client.Ui.Map;

/// <summary>
/// The conditional minimap plus its visibility flow: the interfaceMinimap key toggles
/// it, and a toast says how to get it back. Ticks in its own CanvasLayer at 50.
/// </summary>
public sealed class MinimapPart : ILaunchPart
{
    /// <summary>
    /// Counted in seconds against the frame delta in Tick. Each press of the key restarts it.
    /// </summary>
    public const double ToastS = 1.6;

    ISettingsStore? _settings;
    WindowHotkeys? _keys;
    IKeyMappingRegistry? _registry;
    ILocalizer? _text;
    CanvasLayer? _canvas;
    Label? _toast;
    double _toastLeft;

    public string Id => "ui.minimap";
    public int Order => 942;

    public Minimap? Map { get; private set; }
    public MapData? Data { get; private set; }

    /// <summary>Hidden by key, the part's own toggle; "Minimap shown" clears it.</summary>
    public bool HiddenByKey { get; private set; }

    public void Attach(ClientContext context)
    {
        var zone = context.Service<ZoneFile>();
        // A hosted part may provide an IMapSource outright; otherwise a played session
        // draws the server's picture. Without either there is no minimap.
        var source = context.Service<IMapSource>() ?? (context.Played
            && context.Service<NetSimHost>() is { } host
                ? new NetMapSource(host, zone)
                : null);
        // Without a source nothing is bound, provided or subscribed. Tick and Detach both tolerate
        // the null fields this leaves.
        if (source is null) return;
        _settings = context.Settings;
        _keys = context.Service<WindowHotkeys>();
        _registry = context.Keys;
        _text = context.Service<ILocalizer>();
        // InstanceZones is looked up on each call, not now, so a service provided after Attach is
        // still found. The zone path is null when the launch gives no "zone" value.
        Data = new MapData(() => context.Service<InstanceZones>(), zone,
            context.Launch.Values.TryGetValue("zone", out var z) ? z : null);
        _canvas = new CanvasLayer { Name = "MinimapHud", Layer = 50 };
        Map = new Minimap(source, Data, T);
        // Entering a floor shows its name on the place card.
        if (context.Service<PlaceNameCard>() is { } card)
            Map.FloorEntered += card.ShowFloor;
        // Zoom only writes the setting. The new Cells reach the map through OnSettings.
        Map.ZoomRequested += step =>
            _settings?.Update(s => s.With(GameSettings.Minimap(s) with
                { Cells = MinimapRules.Zoom(GameSettings.Minimap(s).Cells, step) }));
        _canvas.AddChild(Map);
        _toast = new Label { Name = "MinimapToast", Visible = false, HorizontalAlignment = HorizontalAlignment.Center };
        _toast.AddThemeColorOverride("font_color", PlayerHud.Cream);
        _toast.AddThemeFontSizeOverride("font_size", 14);
        _toast.AddThemeStyleboxOverride("normal", PlayerHud.PlateBox(14, 7, 999));
        _toast.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _toast.GrowHorizontal = Control.GrowDirection.Both;
        _toast.OffsetTop = 16f;
        _canvas.AddChild(_toast);
        _canvas.AddChild(new MinimapTicker(Tick) { Name = "MinimapTicker" });
        context.ScreenRoot.AddChild(_canvas);
        _settings.SectionChanged += OnSettings;
        // This applies the settings once; OnSettings then handles each later change.
        Map.Apply(GameSettings.Minimap(_settings.Current));
        _keys?.Bind("interfaceMinimap", ToggleHidden);
        context.Provide(this);
        context.Provide(Data);
        // Sets visibility now instead of waiting for the first frame. A delta of 0 leaves the
        // toast timer unchanged.
        Tick(0);
    }

    public void Detach()
    {
        _keys?.Unbind("interfaceMinimap");
        if (_settings is not null) _settings.SectionChanged -= OnSettings;
        // The canvas may already be freed along with the screen root. QueueFree defers the removal
        // to the end of the frame.
        if (_canvas is not null && GodotObject.IsInstanceValid(_canvas)) _canvas.QueueFree();
        _canvas = null;
        Map = null;
        _toast = null;
    }

    /// <summary>Swaps the source the map draws from.</summary>
    public void UseSource(IMapSource source)
    {
        if (Map is not null) Map.Source = source;
    }

    /// <summary>The key: hide or show, with a toast saying which.</summary>
    public void ToggleHidden()
    {
        // Only the key flag flips. The map also needs a ready source and the Shown setting before
        // it appears.
        HiddenByKey = !HiddenByKey;
        if (_toast is not null)
        {
            var key = _registry?.KeyDisplayName("interfaceMinimap") ?? "N";
            _toast.Text = HiddenByKey
                ? T("Minimap hidden · {0} to show").Replace("{0}", key, StringComparison.Ordinal)
                : T("Minimap shown");
            _toast.Visible = true;
            // Without this the label keeps the width of a longer earlier text.
            _toast.ResetSize();
            _toastLeft = ToastS;
        }
        Tick(0);
    }

    void OnSettings(System.Type section)
    {
        if (section == typeof(MinimapSettings) && Map is not null && _settings is not null)
            Map.Apply(GameSettings.Minimap(_settings.Current));
    }

    void Tick(double delta)
    {
        if (Map is null || _settings is null) return;
        Map.Source.Poll();
        // All three conditions must hold. Any one of them hides the map without touching the
        // others.
        Map.Visible = Map.Source.Ready && GameSettings.Minimap(_settings.Current).Shown && !HiddenByKey;
        if (_toast is { Visible: true })
        {
            _toastLeft -= delta;
            if (_toastLeft <= 0) _toast.Visible = false;
        }
    }

    /// <summary>
    /// The untranslated text is shown when there is no localizer or Get returns null.
    /// </summary>
    string T(string s) => _text?.Get(s) ?? s;
}

/// <summary>A bare Node whose _Process is the callback: ticking needs no scene file.</summary>
public partial class MinimapTicker : Node
{
    readonly System.Action<double> _tick;

    /// <summary>
    /// The parameterless constructor lets Godot create the node itself; such a ticker does nothing.
    /// </summary>
    public MinimapTicker() : this(_ => { })
    {
    }

    public MinimapTicker(System.Action<double> tick) => _tick = tick;

    public override void _Process(double delta) => _tick(delta);
}
