/*
 * Holds the current objective of a level for every kind at once: the fields that a handler changes
 * directly, and the view that other code reads from them. Set copies a command's arrays, resets
 * every counter and sizes the per-lantern arrays to the lantern count. Write and Read carry the
 * state through a save in one fixed field order. Read then holds the result to the ranges that
 * ObjectiveRules gives a command. Write leaves out GuardLive, HoldingNow, StalledNow, the pings
 * and WantedList; Read gives GuardLive a fresh all-false array and leaves the others as they were.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Calrivan.World.Ports;
using Obririx.Sim.Kernel;

namespace Calrivan.World.Modules;

/// <summary>
/// An objective: how a level is won, and around it the state of doing so - Clear, Boss, Light,
/// Hold or Hunt.
/// </summary>
internal sealed class ObjectiveState : IObjectiveView
{
    /// <summary>
    /// Marks a LastHeld that has never been set; StalledAt treats it as not stalled, however many
    /// ticks pass.
    /// </summary>
    public const long NeverHeld = long.MinValue;
    /// <summary>
    /// Zero stands for no creep slot pending.
    /// </summary>
    public const uint NoSlot = 0;

    public ObjectiveKind KindValue;
    public long Start;
    public int Par;
    /// <summary>
    /// -1 means not done; Done and DoneTick both read it this way.
    /// </summary>
    public long DoneAt = -1;
    public int ProgressValue;
    public uint[] Targets = System.Array.Empty<uint>();

    // Light
    public ObjectivePoint[] Lanterns = System.Array.Empty<ObjectivePoint>();
    /// <summary>
    /// Lit, Channeler, ChannelEnd, ChannelX, ChannelY and ChannelHp are parallel arrays indexed by
    /// lantern, and Set and Read always size them to Lanterns.Length together.
    /// </summary>
    public bool[] Lit = System.Array.Empty<bool>();
    public Obririx.Sim.Kernel.EntityId[] Channeler = System.Array.Empty<Obririx.Sim.Kernel.EntityId>();
    public long[] ChannelEnd = System.Array.Empty<long>();
    public int[] ChannelX = System.Array.Empty<int>();
    public int[] ChannelY = System.Array.Empty<int>();
    public int[] ChannelHp = System.Array.Empty<int>();
    public int ChannelTicks;

    // Hold
    public ObjectivePoint Point;
    public int Radius;
    public byte[] WaveParts = System.Array.Empty<byte>();
    public int StallTicks;
    public int GapTicks;
    public HoldPhase Phase;
    public int PartsUp;
    public long NextWaveAt;
    public long LastHeld = NeverHeld;
    public bool HoldingNow;

    // Creep
    public uint[] CreepSlots = System.Array.Empty<uint>();
    public int CreepAfter;
    public int CreepEvery;
    public int CreepCount;
    public long NextCreepAt;
    public uint CreepPending = NoSlot;

    public readonly List<ObjectiveSpawn> WantedList = new();
    /// <summary>
    /// Holds at most two pings; Pings exposes only the first PingCount of them, so PingCount must
    /// stay between 0 and 2.
    /// </summary>
    public readonly ObjectivePoint[] PingBuf = new ObjectivePoint[2];
    public int PingCount;
    /// <summary>
    /// Indexed by lantern like Lit; LanternAt reads it as the guard-alive flag.
    /// </summary>
    public bool[] GuardLive = System.Array.Empty<bool>();
    public bool StalledNow;

    // --- view ---
    public ObjectiveKind Kind => KindValue;

    /// <summary>
    /// Counts what Progress runs up to. For example, a Hold with three wave parts has a Total of 3,
    /// whatever its number of door targets.
    /// </summary>
    public int Total => KindValue switch
    {
        ObjectiveKind.Light => Lanterns.Length,
        ObjectiveKind.Hold => WaveParts.Length,
        _ => Targets.Length,
    };

    public int Progress => ProgressValue;
    public bool Done => DoneAt != -1;
    public long DoneTick => DoneAt;
    public long StartTick => Start;
    public int ParTicks => Par;
    /// <summary>
    /// Measured from Start, inclusive: with Start 100 and Par 600, a DoneAt of 700 is under par and
    /// 701 is not.
    /// </summary>
    public bool UnderPar => Done && DoneAt - Start <= Par;
    /// <summary>
    /// For example, Start 100, Par 600 and CreepAfter 300 give 1000.
    /// </summary>
    public long CreepFromTick => Start + Par + CreepAfter;
    public int CreepWaves => CreepCount;
    public ReadOnlySpan<ObjectivePoint> Pings => PingBuf.AsSpan(0, PingCount);
    public int LanternCount => Lanterns.Length;
    public ObjectivePoint Lantern(int k) => Lanterns[k];
    public ObjectivePoint HoldPoint => Point;
    public int HoldRadiusMm => Radius;
    public bool Holding => HoldingNow;
    /// <summary>
    /// A span over the list's backing array, good only until WantedList is next added to or
    /// cleared.
    /// </summary>
    public ReadOnlySpan<ObjectiveSpawn> Wanted => CollectionsMarshal.AsSpan(WantedList);

    /// <summary>
    /// Strictly after StallTicks: with LastHeld 1000 and StallTicks 200, tick 1200 is not stalled
    /// and 1201 is. Never true for a kind other than Hold.
    /// </summary>
    public bool StalledAt(long tick) => KindValue == ObjectiveKind.Hold && LastHeld != NeverHeld && tick - LastHeld > StallTicks;
    public bool Stalled => StalledNow;

    /// <summary>
    /// Checked in order, so a lit lantern reads Lit even with a channeler set, and a channel
    /// outranks a live guard.
    /// </summary>
    public LanternState LanternOf(int k, bool guardLive) =>
        Lit[k] ? LanternState.Lit
        : !Channeler[k].IsNone ? LanternState.Channel
        : guardLive ? LanternState.Guarded
        : LanternState.Ready;

    /// <summary>
    /// The unsigned cast turns a negative k into a huge value, so one comparison rejects both ends.
    /// </summary>
    public bool HasLantern(int k) => (uint)k < (uint)Lanterns.Length;
    /// <summary>
    /// Indexes GuardLive without a check; a k that HasLantern rejects throws.
    /// </summary>
    public LanternState LanternAt(int k) => LanternOf(k, GuardLive[k]);
    public (EntityId, long) LanternChannel(int k) => (Channeler[k], ChannelEnd[k]);

    // --- command ---

    public void Set(SetObjectiveCommand c, long tick)
    {
        KindValue = c.Kind;
        Start = tick;
        Par = c.ParTicks;
        DoneAt = -1;
        ProgressValue = 0;
        // Clones so that later writes to the command's arrays do not reach the objective.
        Targets = (uint[])c.Targets.Clone();
        Lanterns = (ObjectivePoint[])c.Lanterns.Clone();
        var n = Lanterns.Length;
        Lit = new bool[n];
        Channeler = new EntityId[n];
        ChannelEnd = new long[n];
        ChannelX = new int[n];
        ChannelY = new int[n];
        ChannelHp = new int[n];
        ChannelTicks = c.ChannelTicks;
        Point = c.Hold;
        Radius = c.HoldRadiusMm;
        WaveParts = (byte[])c.WaveParts.Clone();
        StallTicks = c.StallTicks;
        GapTicks = c.GapTicks;
        NextWaveAt = tick;
        Phase = HoldPhase.Waiting;
        PartsUp = 0;
        LastHeld = NeverHeld;
        HoldingNow = false;
        StalledNow = false;
        CreepSlots = (uint[])c.CreepSlots.Clone();
        CreepAfter = c.CreepAfterTicks;
        CreepEvery = c.CreepEveryTicks;
        CreepCount = 0;
        // Reads CreepFromTick, which depends on Start, Par and CreepAfter, so this line must come
        // after those three are assigned.
        NextCreepAt = CreepFromTick;
        CreepPending = NoSlot;
        GuardLive = new bool[n];
    }

    public void Write(SimWriter w)
    {
        w.WriteByte((byte)KindValue);
        // None writes only the kind byte, and Read returns at the same point.
        if (KindValue == ObjectiveKind.None) return;
        w.WriteInt64(Start);
        w.WriteInt32(Par);
        w.WriteInt64(DoneAt);
        w.WriteInt32(ProgressValue);
        ObjectiveWire.Uints(w, Targets);
        // Each lantern is written as one record: X, Y, lit, channeler, channel end, X, Y and HP.
        // Read takes them back in that exact order.
        w.WriteInt32(Lanterns.Length);
        for (var i = 0; i < Lanterns.Length; i++)
        {
            w.WriteInt32(Lanterns[i].X);
            w.WriteInt32(Lanterns[i].Y);
            w.WriteBool(Lit[i]);
            w.WriteEntity(Channeler[i]);
            w.WriteInt64(ChannelEnd[i]);
            w.WriteInt32(ChannelX[i]);
            w.WriteInt32(ChannelY[i]);
            w.WriteInt32(ChannelHp[i]);
        }
        w.WriteInt32(ChannelTicks);
        w.WriteInt32(Point.X);
        w.WriteInt32(Point.Y);
        w.WriteInt32(Radius);
        w.WriteInt32(WaveParts.Length);
        foreach (var p in WaveParts) w.WriteByte(p);
        w.WriteInt32(StallTicks);
        w.WriteInt32(GapTicks);
        w.WriteByte((byte)Phase);
        w.WriteInt32(PartsUp);
        w.WriteInt64(NextWaveAt);
        w.WriteInt64(LastHeld);
        ObjectiveWire.Uints(w, CreepSlots);
        w.WriteInt32(CreepAfter);
        w.WriteInt32(CreepEvery);
        w.WriteInt32(CreepCount);
        w.WriteInt64(NextCreepAt);
        w.WriteUInt32(CreepPending);
    }

    public void Read(ref SimReader r)
    {
        var kind = r.ReadByte();
        // The kind is checked before the cast, so a byte above Hunt never becomes a kind.
        SaveRule.Require(kind <= (int)ObjectiveKind.Hunt, "descent save: bad objective kind");
        KindValue = (ObjectiveKind)kind;
        if (KindValue == ObjectiveKind.None) return;
        var start = r.ReadInt64();
        var par = r.ReadInt32();
        var doneAt = r.ReadInt64();
        var progress = r.ReadInt32();
        Start = start;
        Par = par;
        DoneAt = doneAt;
        ProgressValue = progress;
        // These limits match the command caps: 8 targets here, 4 lanterns next. A larger count
        // throws from Count.
        Targets = ObjectiveWire.ReadUints(ref r, 8);
        var lanterns = ObjectiveWire.Count(ref r, 4);
        Lanterns = new ObjectivePoint[lanterns];
        Lit = new bool[lanterns];
        Channeler = new EntityId[lanterns];
        ChannelEnd = new long[lanterns];
        ChannelX = new int[lanterns];
        ChannelY = new int[lanterns];
        ChannelHp = new int[lanterns];
        // GuardLive is not in the save, so a loaded Light starts with every guard flag false.
        GuardLive = new bool[lanterns];
        for (var i = 0; i < lanterns; i++)
        {
            Lanterns[i] = new ObjectivePoint(r.ReadInt32(), r.ReadInt32());
            (Lit[i], Channeler[i], ChannelEnd[i], ChannelX[i], ChannelY[i], ChannelHp[i]) =
                (r.ReadBool(), r.ReadEntity(), r.ReadInt64(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
        }
        ChannelTicks = r.ReadInt32();
        var pointX = r.ReadInt32();
        var pointY = r.ReadInt32();
        var radius = r.ReadInt32();
        // Capped at 8, the same as a command's wave parts.
        WaveParts = new byte[ObjectiveWire.Count(ref r, 8)];
        for (var i = 0; i < WaveParts.Length; i++) WaveParts[i] = r.ReadByte();
        var stall = r.ReadInt32();
        var gap = r.ReadInt32();
        Point = new ObjectivePoint(pointX, pointY);
        Radius = radius;
        StallTicks = stall;
        GapTicks = gap;
        var phase = r.ReadByte();
        // Any byte above Fighting is refused before it is cast.
        SaveRule.Require(phase <= (int)HoldPhase.Fighting, "descent save: bad hold phase");
        Phase = (HoldPhase)phase;
        PartsUp = r.ReadInt32();
        NextWaveAt = r.ReadInt64();
        LastHeld = r.ReadInt64();
        // Capped at 16, the same as a command's creep slots.
        CreepSlots = ObjectiveWire.ReadUints(ref r, 16);
        CreepAfter = r.ReadInt32();
        CreepEvery = r.ReadInt32();
        CreepCount = r.ReadInt32();
        NextCreepAt = r.ReadInt64();
        CreepPending = r.ReadUInt32();

        // The kind checks run only after the whole record is read, because they use ChannelTicks,
        // Targets and WaveParts.
        if (KindValue == ObjectiveKind.Light) ReadLightRules();
        if (KindValue == ObjectiveKind.Hold) ReadHoldRules();
        // A Hunt names one quarry, or the view and the handler both address one the save never had.
        if (KindValue == ObjectiveKind.Hunt) SaveRule.Require(Targets.Length == 1, "descent save: a Hunt with no single quarry");
        // Total depends on the kind: a Light with two lanterns allows a progress of 0 to 2.
        SaveRule.Require(ProgressValue >= 0 && ProgressValue <= Total, "descent save: objective progress outside 0 to its total");
    }

    /// <summary>A Light's save is held to the ranges a command could give it, and to one guard per
    /// lantern.</summary>
    private void ReadLightRules()
    {
        SaveRule.Require(ObjectiveRules.LanternsInRange(Lanterns.Length), "descent save: a Light with no lanterns");
        SaveRule.Require(ObjectiveRules.GuardPerLantern(Targets.Length, Lanterns.Length),
            "descent save: a Light's lantern with no guard slot");
        var channel = ChannelTicks;
        // The same 1 to 30000 range that LightValid holds a command to.
        SaveRule.Require(channel is >= 1 and <= 30000, "descent save: a Light's channel time outside its range");
    }

    /// <summary>A Hold's save needs doors, waves, and waves that name its doors.</summary>
    private void ReadHoldRules()
    {
        SaveRule.Require(Targets.Length != 0, "descent save: a Hold with no doors");
        SaveRule.Require(WaveParts.Length != 0, "descent save: a Hold with no waves");
        // Doors are numbered from 1, so three doors allow the parts 1, 2 and 3.
        foreach (var p in WaveParts)
            SaveRule.Require(p >= 1 && p <= Targets.Length, "descent save: a Hold wave past its doors");
        // A Hold still running has not reached its last wave.
        SaveRule.Require(Done || ProgressValue < WaveParts.Length, "descent save: a Hold under way past its last wave");
    }
}
