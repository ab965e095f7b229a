using System;
using Obririx.Net;

namespace Calrivan.Protocol;

/// <summary>Server → the player: their own standing, all skills at once — one entry per
/// registered skill. Level is the curve's index for the xp. Sent on change; a client cache
/// always holds the last one.
///
/// Layout: U8 count, then count × (U32 skill hash, U32 xp, U8 level).</summary>
public readonly record struct SkillXpEntry(uint Skill, uint Xp, byte Level);
public struct SkillXpPacket : IPacket<SkillXpPacket>
{
    public static PacketType Type => PacketType.SkillXp;
    public SkillXpEntry[] Skills;

    public const int MaxSkills = 32;
    /// <summary>
    /// Type and count take 2 bytes, and each entry takes 4 + 4 + 1 = 9, so 2 + 32 × 9 = 290.
    /// </summary>
    public const int MaxSize = 2 + MaxSkills * 9;
    public static int MaxBytes => MaxSize;

    public readonly int Write(Span<byte> dest)
    {
        // A null array writes a count of zero.
        var skills = Skills ?? [];
        // Checked before the U8 cast so the count cannot wrap. 256 skills would otherwise encode
        // as 0.
        if (skills.Length > MaxSkills) throw new ArgumentOutOfRangeException(nameof(Skills), "more skills than the wire bound");
        var w = new WireWriter(dest);
        w.U8((byte)PacketType.SkillXp);
        w.U8((byte)skills.Length);
        foreach (var (skill, xp, level) in skills) { w.U32(skill); w.U32(xp); w.U8(level); }
        return w.Position;
    }

    public static SkillXpPacket Read(ref WireReader r)
    {
        int n = r.U8();
        if (n > MaxSkills) throw new FormatException("bad skill count");
        var skills = new SkillXpEntry[n];
        for (int i = 0; i < n; i++)
        {
            skills[i] = new SkillXpEntry(r.U32(), r.U32(), r.U8());
            // Hash 0 and levels outside 1..30 are refused, so a decoded entry always names a skill
            // and a level at least 1.
            if (skills[i].Skill == 0 || skills[i].Level is < 1 or > 30) throw new FormatException("skill xp entry");
        }
        r.End("skill xp");
        return new SkillXpPacket { Skills = skills };
    }
}
