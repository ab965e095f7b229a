/*
 * Loads shipped place data into three lookups keyed by place hash, then each frame drains the
 * client's newly crossed place hashes; for each known one it shows the localized name on a child
 * card unless the banner kind is None, and raises Arrived with the place id. The launch part
 * builds the card only for played sessions with both services present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.ClientCore;
using Calrivan.Client.Net.Views;
using Calrivan.World;
namespace Calrivan.Client.Hud;
public partial class PlaceNameCard : Node
{
    readonly Dictionary<uint, string> _names = new();
    readonly Dictionary<uint, string> _ids = new();
    readonly Dictionary<uint, PlaceBanner> _banners = new();
    readonly INetSimHost _host;
    readonly Func<string, string> _text;
    public PlaceNameCard(INetSimHost host, Func<string, string> text)
    {
        Name = "PlaceNameCard";
        _host = host; _text = text;
        // On an I/O or format error only a warning is logged, and entries added before the failure
        // remain, so later crossings of unloaded places are ignored.
        try
        {
            foreach (var p in HgContent.Places(HgContent.Shipped))
            {
                _names[p.Hash] = p.Name;
                _ids[p.Hash] = p.Id;
                _banners[p.Hash] = PlaceBanners.For(p.Kind);
            }
        }
        catch (Exception e) when (e is System.IO.IOException or FormatException or Obririx.Sim.Kernel.SimFormatException)
        { GD.PushWarning("place names: " + e.Message); }
        AddChild(Card = new BossNameCard { Name = "PlaceCard" });
    }
    public BossNameCard Card { get; }
    public string LastShown { get; private set; } = "";
    public string Probe() => $"shown={Card.Count} last={LastShown}";
    /// <summary>Announces a floor as plain text with the default card.</summary>
    public void ShowFloor(int floor, string nameKey)
        => Card.Show(LastShown = string.Format(CultureInfo.InvariantCulture, _text("Floor {0}: {1}"), floor, _text(nameKey)));
    /// <summary>Announces each named place this client has newly crossed.</summary>
    public override void _Process(double delta)
    {
        Card.Step((float)delta);
        var client = _host.Client;
        if (client == null) return;
        // The loop keeps taking hashes until zero is returned, so all pending crossings are
        // handled in one frame.
        for (uint hash = client.TakeNewPlace(); hash != 0; hash = client.TakeNewPlace())
        {
            // Unknown hashes raise no Arrived; known hashes exist in all three dictionaries
            // because they are filled together.
            if (!_names.TryGetValue(hash, out var key)) continue;
            // Large banners pass true to the card; other non-None kinds pass false.
            if (_banners[hash] is not PlaceBanner.None)
                Card.Show(LastShown = _text(key), _banners[hash] == PlaceBanner.Large);
            // Raised even when the banner is None.
            Arrived?.Invoke(_ids[hash]);
        }
    }

    public event Action<string>? Arrived;
}
public sealed class PlaceNameCardPart : ILaunchPart
{
    public string Id => "hud.place_card";
    public int Order => 900;
    public PlaceNameCard? Card { get; private set; }
    public void Attach(ClientContext context)
    {
        // When this returns early, Card stays null and Detach passes null to LaunchNodes.Free.
        if (!context.Played) return;
        var host = context.Service<INetSimHost>();
        var text = context.Service<ILocalizer>();
        if (host is null || text is null) return;
        Card = new(host, text.Get);
        context.ScreenRoot.AddChild(Card);
        context.Provide(Card);
    }
    public void Detach() => LaunchNodes.Free(Card);
}
