/*
 * Encodes a run of input entries with consecutive seqs into one compact packet, and decodes it
 * while rejecting any layout Write cannot produce. After the ack, the first seq and a count byte,
 * each entry starts with a flags byte. Bit 0 says velocity follows, bits 1 to 6 copy Actions, and
 * bit 7 says an extension byte follows. Timestamps travel as signed variable-length offsets from
 * one base view, which is written only when some entry is stamped. Sprint and guard travel as
 * toggles against the previous entry, both starting false in every packet, so Read must walk the
 * entries in order.
 */
using Obririx.Net;

namespace Calrivan.Protocol;

/// Client → server, every client tick. Carries the newest un-acknowledged
/// frames — consecutive seqs ending at newest — so a dropped datagram's
/// history rides with the next one.
public static class InputPacket
{
    public const ushort NoAck = ushort.MaxValue;
    public const int MaxEntries = 12;
    /// <summary>
    /// Set in the count byte when no base view follows; counts up to MaxEntries stay below this
    /// bit. Example: three unstamped entries give 0x83.
    /// </summary>
    public const byte NoBaseView = 0x80;
    /// <summary>
    /// These are the Actions bits whose payload carries a view time: 2 dodge, 4 guard, 8 swing
    /// press and 64 release.
    /// </summary>
    const byte StampedFlags = 2 | 4 | 8 | 64;
    public const int MaxSize = 718;

    /// <summary>
    /// Builds the extension bits: 1 action, 2 its aim, 4 release flash, 8 attack aim, 16 target and
    /// 128 sprint toggle. Each optional part is set only alongside the flag ReadExtended demands
    /// for it, and only when its value is non-zero.
    /// </summary>
    static byte ExtBits(in InputEntry e, byte flags, bool toggle)
    {
        bool action = e.ActionId != 0;
        bool press = (flags & 8) != 0;
        bool release = (flags & 64) != 0;
        return (byte)((action ? 1 : 0)
            | (action && (e.ActionAimX | e.ActionAimY) != 0 ? 2 : 0)
            | (release && e.ReleaseFlashMs != 0 ? 4 : 0)
            | (press && (e.AttackAimX | e.AttackAimY) != 0 ? 8 : 0)
            | ((press || release) && e.TargetGen != 0 ? 16 : 0)
            | (toggle ? 128 : 0));
    }

    static void WriteExtended(ref WireWriter w, in InputEntry e, byte ext, long baseView)
    {
        w.U8(ext);
        if ((ext & 1) != 0)
        {
            w.U8(e.ActionId);
            w.U8(e.ActionArg);
            w.VarS((int)(e.ActionViewMs - baseView));
        }
        if ((ext & 2) != 0)
        {
            w.I16(e.ActionAimX);
            w.I16(e.ActionAimY);
        }
        if ((ext & 4) != 0) w.VarS((int)(e.ReleaseFlashMs - baseView));
        if ((ext & 8) != 0)
        {
            w.I16(e.AttackAimX);
            w.I16(e.AttackAimY);
        }
        if ((ext & 16) != 0)
        {
            w.VarU(e.TargetIndex);
            w.U8(e.TargetGen);
        }
    }

    /// <summary>
    /// The layout Read takes, after the type byte: the entries must run on from the first one's
    /// seq. The first entry's view is the base; it is left out when nothing is stamped.
    /// </summary>
    public static int Write(Span<byte> dest, ushort snapshotAck, ReadOnlySpan<InputEntry> entries)
    {
        bool stamped = false;
        // An entry is stamped when it carries any view-time flag or an action. A single stamped
        // entry puts the base view in the header for all entries.
        foreach (var e in entries) stamped |= (e.Actions & StampedFlags) != 0 || e.ActionId != 0;
        long baseView = stamped ? entries[0].ViewMs : 0;
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.Input);
        w.U16(snapshotAck);
        w.U16(entries[0].Seq);
        w.U8((byte)(entries.Length | (stamped ? 0 : NoBaseView)));
        if (stamped) w.U32((uint)baseView);
        bool sprint = false, guard = false;
        for (int i = 0; i < entries.Length; i++)
        {
            ref readonly var e = ref entries[i];
            // Bits 0 and 7 of Actions are dropped here, because this byte reuses them for the
            // velocity and extension markers.
            byte flags = (byte)(e.Actions & 126);
            // Velocity is sent on the first entry and then only when it changes.
            bool velocity = i == 0 || e.Vx != entries[i - 1].Vx || e.Vy != entries[i - 1].Vy;
            // Sprint and guard are compared with the previous entry's state, which starts false,
            // so only a change sets a toggle bit.
            byte ext = (byte)(ExtBits(in e, flags, e.Sprint != sprint) | (e.GuardHeld != guard ? InputEntry.ExtGuardToggle : 0));
            sprint = e.Sprint;
            guard = e.GuardHeld;
            w.U8((byte)(flags | (velocity ? 1 : 0) | (ext != 0 ? 128 : 0)));
            if (velocity)
            {
                w.I16(e.Vx);
                w.I16(e.Vy);
            }
            if ((flags & 2) != 0)
            {
                w.U8((byte)e.DodgeDx);
                w.U8((byte)e.DodgeDy);
                w.VarS((int)(e.DodgeViewMs - baseView));
            }
            if ((flags & 4) != 0) w.VarS((int)(e.GuardViewMs - baseView));
            if ((flags & 8) != 0) w.VarS((int)(e.AttackViewMs - baseView));
            if ((flags & 32) != 0) w.U8(e.DrawHeading);
            if ((flags & 64) != 0)
            {
                w.I16(e.AimX);
                w.I16(e.AimY);
                w.VarS((int)(e.ReleaseViewMs - baseView));
            }
            if (ext != 0) WriteExtended(ref w, in e, ext, baseView);
        }
        return w.Position;
    }

    public static int Read(ref WireReader r, out ushort ack, Span<InputEntry> dest)
    {
        ack = r.U16();
        ushort firstSeq = r.U16();
        int header = r.U8();
        int count = header & ~NoBaseView;
        // Rejects counts outside 1 to MaxEntries, and counts larger than the caller's buffer.
        if (count < 1 || count > MaxEntries || count > dest.Length)
            throw new FormatException("bad input entry count");
        bool stamped = (header & NoBaseView) == 0;
        long baseView = stamped ? r.U32() : 0u;

        short vx = 0, vy = 0;
        bool sprint = false, guard = false;
        for (int i = 0; i < count; i++)
        {
            byte flags = r.U8();
            // The first entry must carry velocity, because later entries inherit vx and vy from
            // the entry before them.
            if (i == 0 && (flags & 1) == 0) throw new FormatException("first input entry without velocity");
            if (!stamped && (flags & StampedFlags) != 0) throw new FormatException("input view time without a base view");
            // Seqs run on from firstSeq and wrap after 65535. Every entry gets the base view as
            // its ViewMs.
            var e = new InputEntry { Seq = (ushort)(firstSeq + i), ViewMs = baseView, Actions = (byte)(flags & 126) };
            if ((flags & 1) != 0)
            {
                vx = r.I16();
                vy = r.I16();
            }
            e.Vx = vx;
            e.Vy = vy;
            if ((flags & 2) != 0)
            {
                e.DodgeDx = (sbyte)r.U8();
                e.DodgeDy = (sbyte)r.U8();
                e.DodgeViewMs = baseView + r.VarS();
            }
            if ((flags & 4) != 0) e.GuardViewMs = baseView + r.VarS();
            if ((flags & 8) != 0) e.AttackViewMs = baseView + r.VarS();
            if ((flags & 32) != 0) e.DrawHeading = r.U8();
            if ((flags & 64) != 0)
            {
                e.AimX = r.I16();
                e.AimY = r.I16();
                e.ReleaseViewMs = baseView + r.VarS();
            }
            // ReadExtended returns only the toggle bits, 128 for sprint and 32 for guard. Flipping
            // the running state rebuilds each entry's held values.
            byte toggles = (flags & 128) != 0 ? ReadExtended(ref r, ref e, flags, stamped, baseView) : (byte)0;
            if ((toggles & 128) != 0) sprint = !sprint;
            if ((toggles & 32) != 0) guard = !guard;
            e.Sprint = sprint;
            e.GuardHeld = guard;
            dest[i] = e;
        }
        return count;
    }

    static byte ReadExtended(ref WireReader r, ref InputEntry e, byte flags, bool stamped, long view)
    {
        byte ext = r.U8();
        // Only bits inside 0xBF are known, so bit 64 is refused.
        if ((ext & ~0xBF) != 0) throw new FormatException("unknown input extension bits");
        // Write sets the marker in the flags byte only when ext is non-zero, so an empty extension
        // cannot come from it.
        if (ext == 0) throw new FormatException("empty input extension");
        if ((ext & 1) != 0)
        {
            // An action's view time is an offset, so it needs the base view.
            if (!stamped) throw new FormatException("input action without a base view");
            e.ActionId = r.U8();
            if (e.ActionId == 0) throw new FormatException("input action id 0");
            e.ActionArg = r.U8();
            e.ActionViewMs = view + r.VarS();
        }
        // Each optional part is accepted only together with the part it belongs to, mirroring the
        // conditions in ExtBits.
        if ((ext & 2) != 0)
        {
            if ((ext & 1) == 0) throw new FormatException("input aim without an action");
            e.ActionAimX = r.I16();
            e.ActionAimY = r.I16();
        }
        if ((ext & 4) != 0)
        {
            if ((flags & 64) == 0) throw new FormatException("input flash stamp without a release");
            e.ReleaseFlashMs = view + r.VarS();
        }
        if ((ext & 8) != 0)
        {
            if ((flags & 8) == 0) throw new FormatException("input attack aim without a swing press");
            e.AttackAimX = r.I16();
            e.AttackAimY = r.I16();
        }
        if ((ext & 16) != 0)
        {
            if ((flags & (8 | 64)) == 0) throw new FormatException("input target without a swing press or a release");
            e.TargetIndex = r.VarU();
            e.TargetGen = r.U8();
            // Generation 0 is refused, because Write never sends a target whose generation is 0.
            if (e.TargetGen == 0) throw new FormatException("input target generation 0");
        }
        return (byte)(ext & (128 | 32));
    }
}
