using Obririx.Sim.Kernel;
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal sealed class PartyTable : IPartyView
{
    public readonly EntityTable<uint> Rows = new("party");
    // Zero is no party, the same as a removed membership.
    public uint PartyOf(int index, uint generation) => Rows.GetOr(new EntityId((uint)index, generation), 0u);
    /// <summary>
    /// Zero removes the row instead of storing it, so every stored row names a party; Read enforces
    /// the same on load.
    /// </summary>
    public void Set(EntityId e, uint party) { if (party == 0u) Rows.Remove(e); else Rows.Set(e, ref party); }
    public const int SaveVersion = 1;
    public void Write(SimWriter w) => Rows.Write(w, static (SimWriter w, in uint party) => w.WriteUInt32(party));
    public void Read(ref SimReader r, int version) => Rows.Read(ref r, version, 1, 1, static (ref SimReader r, int _) =>
    {
        var party = r.ReadUInt32();
        // Zero means no party, so a saved row never holds it.
        if (party == 0u) throw new SimFormatException("party save: a row without a party");
        return party;
    });
}
