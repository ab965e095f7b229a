using Calrivan.Client.Localization.Contracts;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Client.Tests.Windows;

/// <summary>A GameClient as NetSimHost builds it (a config and the two send callbacks), welcomed
/// and fed server packets; what it sends reliably is kept.</summary>
sealed class Sim
{
    public const uint Self = 7;
    public const int X = 1_024_000, Y = 1_024_000;
    public readonly List<byte[]> Reliable = [];
    public readonly GameClient Client;

    public Sim(uint coins = 0)
    {
        Client = new GameClient(new ClientConfig { Zone = ZoneData.Empty }, _ => { }, d => Reliable.Add(d.ToArray()));
        Feed(new WelcomePacket { EntityIndex = Self, EntityGeneration = 1, TickHz = 50, SnapshotHz = 20, Build = "" });
        EntityState[] rows = [new() { Id = Self, Kind = 1, Gen = 1, Qx = Quant.Q(X), Qy = Quant.Q(Y), Hp = 100 }];
        var tail = new byte[OwnState.Size];
        new OwnState { X = X, Y = Y, Stamina = 100, Coins = coins }.Write(tail);
        var packet = new byte[1200];
        var header = new SnapshotHeader { Tick = 100, Seq = 1, BaseSeq = SnapshotHeader.FullSend };
        var stats = new SnapshotBuilder().Build(default, rows, default, header, 1100, packet, new EntityState[8], out _, tail);
        Client.Receive(packet.AsSpan(0, stats.Bytes), 1000);
    }

    public void Feed<T>(T p) where T : struct, Calrivan.Protocol.IPacket<T>
    {
        var b = new byte[T.MaxBytes];
        Client.Receive(b.AsSpan(0, p.Write(b)), 1000);
    }

    /// <summary>A full bag: <paramref name="count"/> of <paramref name="item"/> in each given slot.</summary>
    public void Bag(string item, ushort count, params byte[] slots) => Feed(new ItemsPacket
    {
        Container = ItemContainer.Inventory, Full = true,
        Slots = slots.Select(s => new ItemSlotEntry { Slot = s, Def = ContentId.Hash(item), Count = count }).ToArray(),
    });

    /// <summary>The last reliable packet, read as <typeparamref name="T"/> once its type byte is seen to be T's.</summary>
    public T Last<T>() where T : struct, Calrivan.Protocol.IPacket<T>
    {
        Assert.Equal((byte)T.Type, Reliable[^1][0]);
        return Packet.Read<T>(Reliable[^1]);
    }
}

/// <summary>Text as its keys, with the arguments after them.</summary>
sealed class Keys : ILocalizer
{
    public string Locale => "en";
    public string Get(string text) => text;
    public string Get(string text, params object[] args) => args.Length == 0 ? text : text + ":" + string.Join(",", args);
    public string GetContext(string context, string text, params object[] args) => Get(text, args);
    public string Plural(string singular, string plural, long n, params object[] args) => Get(n == 1 ? singular : plural, args);
    public string PluralContext(string context, string singular, string plural, long n, params object[] args) => Plural(singular, plural, n, args);
    public bool Load(LanguageEntry entry) => false;
    public bool LoadCatalogue(string isoCode, string absolutePath) => false;
}
