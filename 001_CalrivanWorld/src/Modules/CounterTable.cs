using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>The per-character clock for the rejoinder window (Combat.md).</summary>
/// <remarks>
/// <para>
/// An answered swing opens a read you cannot take while mashing: dodge or perfect-
/// guard the beat the monster is already committed to LANDING and your witch
/// answers it live for a window after, whatever the monster is doing then. We RECORD
/// the landing clock, never a projected reopen: a monster can change tempo, and a
/// guessed reopen is a window you did not earn.
/// </para>
/// <para>
/// One clock per character, not per monster: the verbs are the character's own, and
/// the Sim (the authoritative reader of this slot) must agree with the Game that
/// SHOWS it, foe for foe.
/// </para>
/// <para>
/// Two slots a character, this fight's and the one before (the first tempo too
/// often wins to be one deep): an answer in ANOTHER fight is no answer here.
/// </para>
/// </remarks>
internal sealed unsafe class CounterTable
{
    public const long NoLandMs = -1;
    static readonly CounterRow Fresh = new() { LandMs = NoLandMs, PrevLandMs = NoLandMs };

    public readonly EntityTable<CounterRow> Rows = new("combat");

    public void Answer(EntityId player, EntityId monster, long landMs)
    {
        // A character with no row starts from Fresh, whose two landing clocks are NoLandMs rather
        // than zero.
        if (!Rows.TryGet(player, out CounterRow r)) r = Fresh;
        // Answering the same landing twice does nothing. Without this check, the repeat would
        // shift the current slot into the previous one and drop the older answer.
        if (r.Monster == monster && r.LandMs == landMs) return;
        r.PrevMonster = r.Monster;
        r.PrevLandMs = r.LandMs;
        r.Monster = monster;
        r.LandMs = landMs;
        Rows.Set(player, ref r);
    }

    /// <summary>
    /// A NoLandMs query is never answered, so an empty slot cannot match it.
    /// </summary>
    public bool Answered(EntityId player, EntityId monster, long landMs)
        => landMs != NoLandMs && Rows.TryGet(player, out CounterRow r)
           && (r.Monster == monster && r.LandMs == landMs
               || r.PrevMonster == monster && r.PrevLandMs == landMs);

    public bool AnyAnswered(EntityId monster, long landMs)
    {
        // True if any character's row holds this landing for this monster, in either slot.
        foreach (EntityId player in Rows) if (Answered(player, monster, landMs)) return true;
        return false;
    }

    public void Write(SimWriter w)
        => Rows.Write(w, static (SimWriter s, in CounterRow r) => { s.WriteEntity(r.Monster); s.WriteInt64(r.LandMs); s.WriteEntity(r.PrevMonster); s.WriteInt64(r.PrevLandMs); });

    public void Read(ref SimReader r)
        => Rows.Read(ref r, 39, 39, 39, (ref SimReader s, int _) => new CounterRow
        {
            Monster = s.ReadEntity(),
            LandMs = s.ReadInt64(),
            PrevMonster = s.ReadEntity(),
            PrevLandMs = s.ReadInt64(),
        });
}
