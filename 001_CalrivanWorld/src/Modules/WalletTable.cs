using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

/// <summary>
/// The entities' purses, the character section that carries each purse with its character, and a journal for the interface.
/// </summary>
internal sealed class WalletTable : IWalletView, IWalletSection, ICharacterSection
{
    public const int SaveVersion = 1;

    public readonly EntityTable<WalletRow> Rows = new("wallet");
    public readonly List<SimEvent> Journal = new();

    public long Coins(EntityId e) => Rows.GetOr(e, default).Balance;

    // --- The server's walk ---.

    public ushort SectionId => 7;
    public ushort Version => SaveVersion;
    public ushort OldestVersion => 1;

    public bool Export(EntityId e, SimWriter w)
    {
        // An entity without a purse writes nothing and reports false.
        if (!Rows.TryGet(e, out var purse)) return false;
        w.WriteInt64(purse.Balance);
        w.WriteInt64(purse.In);
        w.WriteInt64(purse.Out);
        return true;
    }

    public static WalletRow Import(ushort version, ReadOnlySpan<byte> bytes)
    {
        // A purse whose words do not read is empty, and one that holds more than the cap is the cap: the wallet is the server's to count.
        if (version != 1 || bytes.Length != 3 * sizeof(long)) return default;
        var r = new SimReader(bytes);
        var balance = r.ReadInt64();
        var inp = r.ReadInt64();
        var outp = r.ReadInt64();
        return new WalletRow
        {
            Balance = balance < 0 ? 0 : balance > 1_000_000_000 ? 1_000_000_000 : balance,
            In = inp < 0 ? 0 : inp,
            Out = outp < 0 ? 0 : outp,
        };
    }

    public void Write(SimWriter w) => Rows.Write(w, static (w, in row) =>
    {
        w.WriteInt64(row.Balance);
        w.WriteInt64(row.In);
        w.WriteInt64(row.Out);
    });

    public void Read(ref SimReader r, int version)
    {
        Rows.Read(ref r, version, 1, SaveVersion, static (ref SimReader r, int _) =>
        {
            var row = new WalletRow { Balance = r.ReadInt64(), In = r.ReadInt64(), Out = r.ReadInt64() };
            // Unlike Import, a world save with an out-of-range balance is refused, not clamped.
            if (row.Balance is < 0 or > 1_000_000_000) throw new SimFormatException("wallet save: a balance outside 0 to the cap");
            return row;
        });
        // Events journalled before the load would describe the replaced state, so they are
        // dropped.
        Journal.Clear();
    }
}
