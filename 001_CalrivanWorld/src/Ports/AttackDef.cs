using System.Text.Json;
using Obririx.Sim.Kernel;
using System;

namespace Calrivan.World.Ports;

/// The collision world's view of one monster's attack.
///
/// It says what the attack IS - its mm and tick numbers and the shape of its
/// strike. It says nothing about the monster's own code and nothing about any
/// save. The clock that runs it, or skips it, lives in the brain, which is the
/// layer that knows which monster this is and what state it is in.
public sealed record AttackDef(
    string Id,              // the placement's attack id, same one the .dem names
    string Clip,            // the animation clip its freeze and body pose come from
    int TelegraphTicks,     // the wind-up; the commit flash rides its last ticks
    int RecoverTicks,       // the whiff after the strike fires
    StrikeShape Shape,
    int NearMm,             // the reach: nearest edge of the strike ...
    int FarMm,              // ... out to its furthest point
    int RadiusMm,           // the swing width, or a pool's radius
    int DamagePercent,
    bool Dryrot
) : IDef
{
    /// The .dem's attack names: which clip, how long the wind-up lasts, how
    /// long the whiff after. The shape and the numbers above are the hulk's
    /// hit volume, so they carry through; the naming does not.
    public const string TypeName = "attack";

    public bool Thrown { get; init; }             // the strike leaves the body on its returning face
    public int Repeats { get; init; } = 1;        // they throw again, clip and all
    public bool Unguardable { get; init; }        // no pool of its own, not even a hold-back
    public bool Big { get; init; }                // one answers with a counter, not a guard-and-punish

    /// <summary>
    /// This is computed once from Id when the record is built. A copy made with `with` keeps it
    /// rather than recomputing it.
    /// </summary>
    public uint Hash { get; } = ContentId.Hash(Id);

    /// What the brain measures against, and what the attack is made of for as
    /// long as it lasts. `attack` is the only placement that owns these; a
    /// def without the words keeps the brain's pack defaults.
    public int? TriggerMm { get; init; }          // the spacing it measures against
    public int? CooldownTicks { get; init; }      // ticks left out of it, whether or not it fired
    public int? ActiveTicks { get; init; }        // how long the strike is swung for

    // One move: the move's own fold. A new move word is in the def's key
    // list, in the canonical bytes that key the echo, and in the symbol
    // check; it is added once, in the one file that knows the move.
    public MonsterAttack ToMove(AttackId code)
    {
        MonsterAttack a = ToAttack(code);
        a.TriggerMm = TriggerMm ?? 0;
        a.CooldownTicks = CooldownTicks ?? 0;
        return a;
    }

    /// <summary>
    /// These words are nullable so that an absent word stays null and the brain falls back to its
    /// pack defaults. That is unlike a 0 a placement wrote.
    /// </summary>
    private AttackDef WithBrainNumbers(JsonElement e) => (this with
    {
        TriggerMm = e.TryGetProperty("trigger_mm", out _)
            ? DefJson.Int(e, "trigger_mm") : (int?)null,
        CooldownTicks = e.TryGetProperty("cooldown_ticks", out _)
            ? DefJson.Int(e, "cooldown_ticks") : (int?)null,
        ActiveTicks = e.TryGetProperty("active_ticks", out _)
            ? DefJson.Int(e, "active_ticks") : (int?)null,
        Unguardable = AttackDefJson.Bool(e, Id, "unguardable"),
        Big = AttackDefJson.Bool(e, Id, "big"),
    }).WithToken(e);

    // The Def payload's tags, in order, in its own words: triggers, cooldown,
    // active ticks. Unguardable and big have no tag: they ride the flags byte.
    private void WriteBrainNumbers(SimWriter w)
    {
        // Each tag is written only when the def carried the word, so an explicit 0 writes a tag
        // and a zero while an absent word writes nothing.
        if (TriggerMm is { } mm) { w.WriteByte(177); w.WriteInt32(mm); }
        if (CooldownTicks is { } cd) { w.WriteByte(178); w.WriteInt32(cd); }
        if (ActiveTicks is { } act) { w.WriteByte(179); w.WriteInt32(act); }
        WriteToken(w);
    }

    // The brain's refusals, over whatever a placement offered to set them.
    private void ValidateBrainNumbers()
    {
        if (TriggerMm is { } mm && (mm < 0 || mm > 50000))
            throw new FormatException($"attack {Id}: trigger_mm must be 0 to 50000");
        if (CooldownTicks is { } cd && (cd < 0 || cd > 30000))
            throw new FormatException($"attack {Id}: cooldown_ticks must be 0 to 30000");
        if (ActiveTicks is { } act && (act < 1 || act > MaxActiveTicks))
            throw new FormatException($"attack {Id}: active_ticks must be 1 to {MaxActiveTicks}");
        // A big attack must do damage and wind up at least 40 ticks. Its only answer is a counter,
        // so it must be readable in time.
        if (Big && (DamagePercent == 0 || TelegraphTicks < BigMinTelegraphTicks))
            throw new FormatException($"attack {Id}: a big attack does damage and winds up at least {BigMinTelegraphTicks} ticks");
        ValidateToken();
    }

    /// A big attack winds up this long or longer (2/3 s). Answering it takes
    /// a counter, so the window it leaves is the trip home, not the wind-up.
    public const int BigMinTelegraphTicks = 40;

    /// The longest a placement may set active_ticks to.
    public const int MaxActiveTicks = 25;

    /// How long a damaging attack is live: three ticks is the readable floor,
    /// five the ceiling the hurt window can hold open.
    public const int MinActiveTicks = 3;
    public const int MaxStrikeTicks = 5;

    /// A damaging attack winds up into an action that RAMPS, so its strike
    /// has to outlast the wind-up's own last ticks (the commit flash) and
    /// reach the action's peak: the minimum END pose and the minimum RETURN
    /// that a ramped end pose needs.
    public const int MinEndPoseTicks = 9;
    public const int MinReturnTicks = 10;

    /// What the swing TURNS with, in degrees per second: a sweep reaches
    /// TrackDegS x step in one step. 0 is the still facing it had before it
    /// wound up. At most 720: a facing that spun faster than the sim steps
    /// would lock more than a step's turn a tick.
    public const int MaxTrackDegS = 720;

    /// A track rate at least this high (deg/s) is an AIMED spear.
    public const int MinAimedTrackDegS = 300;

    /// The move this attack becomes; `repeat` offsets the attack code for a
    /// chained throw.
    public MonsterAttack ToAttack(AttackId code, int repeat = 0)
    {
        // The repeat is added to the code's byte: code 12 with repeat 2 becomes 14.
        var a = new MonsterAttack((AttackId)((byte)code + repeat),
            TelegraphTicks, RecoverTicks, Shape, NearMm, FarMm, RadiusMm,
            DamagePercent, Dryrot);
        a.Def = Id;
        a.Thrown = Thrown;
        a.Repeats = Repeats;
        a.Surface = Surface;
        a.TriggerMm = TriggerMm ?? 0;
        a.CooldownTicks = CooldownTicks ?? 0;
        // An unset active_ticks runs as one tick, while unset trigger and cooldown run as 0.
        a.ActiveTicks = ActiveTicks ?? 1;
        a.Unguardable = Unguardable;
        a.Big = Big;
        a.Token = TokenClassOf;
        a.TokenCost = TokenCostOf;
        // The phase words go on last, over the move built above.
        return Phased(in a);
    }

    /// Lowers the def onto its Def Table payload line.
    ///
    /// This is the canonical Def payload's attack line.
    public void WriteCanonical(SimWriter w)
    {
        w.WriteString(Id);
        w.WriteString(Clip);
        w.WriteInt32(TelegraphTicks);
        w.WriteInt32(RecoverTicks);
        w.WriteByte((byte)Shape);
        w.WriteInt32(NearMm);
        w.WriteInt32(FarMm);
        w.WriteInt32(RadiusMm);
        w.WriteInt32(DamagePercent);
        // Flag bits are dryrot 1, thrown 2, unguardable 4, big 8, so a thrown big attack writes
        // 10. The byte's bits and the tagged tail are the canonical bytes, so moving a bit or a
        // tag changes the bytes.
        w.WriteByte((byte)((Dryrot ? 1 : 0) | (Thrown ? 2 : 0)
            | (Unguardable ? 4 : 0) | (Big ? 8 : 0)));
        w.WriteInt32(Repeats);
        WriteParts(w);
    }

    /// Reads one "attack" placement out of a .dem document.
    ///
    /// The names are `id`, `clip`, `telegraph_ticks`, `recover_ticks`, `shape`,
    /// `near_mm`, `far_mm`, `radius_mm`, `damage_percent`, `dryrot`, `thrown`
    /// and `repeats`. `clip` is a skin's word for one of its own animations.
    /// `dryrot` and `thrown` are this def's own words: a thrown attack leaves
    /// the body on its returning face. `repeats` CHAINS the def's strike, so
    /// the same clip is thrown again.
    public static AttackDef Parse(JsonElement e)
    {
        // Keys outside the attack's list are refused before anything is read.
        DefJson.Only(e, AttackDefJson.Keys);
        var id = DefJson.Str(e, "id");
        var def = new AttackDef(id, DefJson.Str(e, "clip"), DefJson.Int(e, "telegraph_ticks"),
                                DefJson.Int(e, "recover_ticks"),
                                AttackDefJson.ParseShape(id, DefJson.Str(e, "shape")),
                                DefJson.Int(e, "near_mm"), DefJson.Int(e, "far_mm"),
                                DefJson.Int(e, "radius_mm"), DefJson.Int(e, "damage_percent"),
                                AttackDefJson.Bool(e, id, "dryrot"))
        {
            Thrown = AttackDefJson.Bool(e, id, "thrown"),
            Repeats = DefJson.Int(e, "repeats", 1),
            Surface = AttackDefJson.ParseSurface(e, id),
        };
        // Validation runs only after every word is folded in, because the big, token and phase
        // rules read fields that different steps set.
        def = def.WithBrainNumbers(e).WithPhases(e);
        def.Validate();
        return def;
    }

    /// The rules a placement must hold for the collision world to own it. `dryrot`
    /// carries no range: it zeroes damaged armor whatever reach the strike has.
    public void Validate()
    {
        // The id shape is checked before the other rules, which name it in their messages.
        if (!ContentId.IsValid(Id))
            throw new FormatException($"attack id '{Id}' is not <pack>:<name>");
        if (Repeats is < 1 or > 8)
            throw new FormatException($"attack {Id}: repeats must be 1 to 8");
        if (Clip.Length == 0)
            throw new FormatException($"attack {Id}: clip is empty");
        if (TelegraphTicks is < 1 or > 1000)
            throw new FormatException($"attack {Id}: telegraph_ticks must be 1 to 1000");
        if (RecoverTicks is < 0 or > 1000)
            throw new FormatException($"attack {Id}: recover_ticks must be 0 to 1000");
        // The reach must be ordered: near 500, far 3000 and radius 800 pass, while near 3000 with
        // far 500 is refused.
        if (!(NearMm >= 0 && FarMm >= NearMm && FarMm <= 50000 && RadiusMm >= 0 && RadiusMm <= 20000))
            throw new FormatException($"attack {Id}: near_mm, far_mm and radius_mm must be 0 <= near <= far <= 50000 and radius 0 to 20000");
        if (DamagePercent is < 0 or > 1000)
            throw new FormatException($"attack {Id}: damage_percent must be 0 to 1000");
        ValidateParts();
    }

    /// What the .dem says about an attack's own phases, on top of the
    /// canonical words (below the brain numbers): the end pose, and how the
    /// strike turns and travels.
    public int EndPoseTicks { get; init; }
    public int TrackDegS { get; init; }                  // 0: the facing the body had
    public bool SweepCw { get; init; }
    public int TravelMm { get; init; }                   // 0: still. A lane strike that roams forward.

    private AttackDef WithPhases(JsonElement e)
    {
        var a = this with
        {
            EndPoseTicks = DefJson.Int(e, "end_pose_ticks", 0),
            TrackDegS = DefJson.Int(e, "track_deg_s", 0),
        };
        // Any sweep word other than ccw or cw is refused rather than read as ccw.
        a = a with
        {
            SweepCw = DefJson.OptStr(e, "sweep") switch
            {
                null or "ccw" => false,
                "cw" => true,
                string s => throw new FormatException($"attack {Id}: sweep must be ccw or cw, not '{s}'"),
            },
        };
        return a with { TravelMm = DefJson.Int(e, "travel_mm", 0) };
    }

    // One move: the def's phase words fold into the move they authored.
    private MonsterAttack Phased(in MonsterAttack a)
    {
        MonsterAttack m = a;
        m.EndPoseTicks = EndPoseTicks;
        m.TrackDegS = TrackDegS;
        m.SweepCw = SweepCw;
        m.TravelMm = TravelMm;
        return m;
    }

    private void WriteParts(SimWriter w)
    {
        // The tail order is fixed: the surface, then the brain numbers with the token pair at
        // their end, then the phases.
        WriteSurface(w); WriteBrainNumbers(w); WritePhases(w);
    }

    private void ValidateParts()
    {
        ValidateBrainNumbers(); ValidateSurface(); ValidatePhases();
    }

    // The def's words ride behind the brain numbers, tagged past them.
    private void WritePhases(SimWriter w)
    {
        // Phase words are written only when non-zero, so a zero and an absent word give the same
        // bytes. Sweep is a bare tag with no value after it.
        if (EndPoseTicks != 0) { w.WriteByte(193); w.WriteInt32(EndPoseTicks); }
        if (TrackDegS != 0) { w.WriteByte(194); w.WriteInt32(TrackDegS); }
        if (SweepCw) w.WriteByte(195);
        if (TravelMm != 0) { w.WriteByte(196); w.WriteInt32(TravelMm); }
    }

    // The numbers the sim runs on.
    private void ValidatePhases()
    {
        if (TrackDegS is < 0 or > MaxTrackDegS)
            throw new FormatException($"attack {Id}: track_deg_s must be 0 to {MaxTrackDegS}");
        if (TravelMm is < 0 or > 20000)
            throw new FormatException($"attack {Id}: travel_mm must be 0 to 20000");
        if (EndPoseTicks is < 0 or > 100)
            throw new FormatException($"attack {Id}: end_pose_ticks must be 0 to 100");
        // Travel is only for a lane, and it never roams past its own far edge.
        if (TravelMm > 0
            && (Shape != StrikeShape.Lane || TravelMm > FarMm))
            throw new FormatException($"attack {Id}: travel_mm goes on a lane, at most its far_mm");
        // Sweep direction only means something on a cone. An absent sweep word means ccw.
        if (SweepCw && Shape is not (StrikeShape.Cone or StrikeShape.WideCone))
            throw new FormatException($"attack {Id}: sweep goes on a cone");
        // Pools and attacks that do no damage skip the phase floors entirely.
        if (DamagePercent > 0 && Shape != StrikeShape.Pool)
        {
            // An unset active_ticks counts as 1 here, the same default ToAttack gives the move.
            var p = AttackPhases.Of(TelegraphTicks, RecoverTicks, ActiveTicks ?? 1,
                EndPoseTicks, CombatTuning.Default.CommitWindowMs);
            if (p.AnticipationTicks < 1)
                throw new FormatException(
                    $"attack {Id}: telegraph_ticks must outlast the commit flash ({p.CommitTicks} ticks)");
            if (p.ActiveTicks is < MinActiveTicks or > MaxStrikeTicks)
                throw new FormatException(
                    $"attack {Id}: a damaging attack is live {MinActiveTicks} to {MaxStrikeTicks} ticks (active_ticks)");
            if (p.EndPoseTicks < MinEndPoseTicks)
                throw new FormatException(
                    $"attack {Id}: end_pose_ticks must be at least {MinEndPoseTicks}");
            if (p.ReturnTicks < MinReturnTicks)
                throw new FormatException(
                    $"attack {Id}: recover_ticks must cover active_ticks, end_pose_ticks and a return of {MinReturnTicks}");
        }
    }

    /// How hard this attack is on the foe's stamina pool (the body AP port).
    /// Content-declared like every other number here; optional on the wire -
    /// absent means the fallback below.
    public TokenClass? Token { get; init; }
    public int? TokenCost { get; init; }                  // 1..3 tokens; None forbids cost

    /// The def's class, or else: a thrown attack is ranged, one that does no
    /// damage takes no token, and any other is melee.
    public TokenClass TokenClassOf =>
        Token ?? (Thrown ? TokenClass.Ranged
            : DamagePercent == 0 ? TokenClass.None
            : TokenClass.Melee);

    /// <summary>
    /// A None class always costs 0. Otherwise an unset cost means 1.
    /// </summary>
    public int TokenCostOf =>
        TokenClassOf == TokenClass.None ? 0 : TokenCost ?? 1;

    private AttackDef WithToken(JsonElement e) => this with
    {
        Token = e.TryGetProperty("token", out _)
            ? ParseToken(Id, DefJson.Str(e, "token")) : null,
        TokenCost = e.TryGetProperty("token_cost", out _)
            ? DefJson.Int(e, "token_cost") : null,
    };

    private static TokenClass ParseToken(string id, string token) => token switch
    {
        "none" => TokenClass.None,
        "melee" => TokenClass.Melee,
        "ranged" => TokenClass.Ranged,
        "heavy" => TokenClass.Heavy,
        "light" => TokenClass.Light,
        _ => throw new FormatException($"attack {id}: unknown token '{token}' (melee, ranged, heavy, light, none)"),
    };

    // One optional tagged pair in a signed _Def.
    private void WriteToken(SimWriter w)
    {
        if (Token is { } c) { w.WriteByte(193); w.WriteByte((byte)c); }
        if (TokenCost is { } cost) { w.WriteByte(194); w.WriteInt32(cost); }
    }

    // The token economy's brain refusals: a payment is 1..3, an attack taking
    // no token cannot announce one.
    private void ValidateToken()
    {
        // A cost is 1 to 3. This only applies when one was set.
        if (TokenCost is { } cost && cost is < 1 or > 3)
            throw new FormatException(
                $"attack {Id}: token_cost must be 1 to {3}");
        // This check reads the derived class, so a zero-damage attack that is not thrown and has
        // no token word may not set token_cost.
        if (TokenCost is not null && TokenClassOf == TokenClass.None)
            throw new FormatException(
                $"attack {Id}: token_cost on an attack that takes no token");
    }

    /// The surface the strike LEAVES when it resolves: poison / burn /
    /// frost / hazard zones and the body boon's passive field, content-declared
    /// per attack. `None` (the default) is the whole zone plane off.
    public SurfaceSpec Surface { get; init; }

    // The surface rides the attack canonical tail whole: the kind byte, the
    // shape byte, then size and duration.
    private void WriteSurface(SimWriter w)
    {
        // The surface is always written whole, even at None, so the tail always starts with these
        // ten bytes.
        w.WriteByte((byte)Surface.Type);
        w.WriteByte((byte)Surface.Shape);
        w.WriteInt32(Surface.SizeMm);
        w.WriteInt32(Surface.DurationTicks);
    }

    // The numbers the surface runs on mean nothing at None, so they are not
    // policed there either.
    private void ValidateSurface()
    {
        // At None, size and duration are not checked, so their values there carry no meaning.
        if (Surface.Type == SurfaceType.None) return;
        // Any kind past Rot is refused along with out-of-range size or duration.
        if (Surface.Type is > SurfaceType.Rot || Surface.SizeMm is < 1 or > 15000
            || Surface.DurationTicks is < 0 or > 30000)
            throw new FormatException(
                $"attack {Id}: surface size_mm must be 1 to {15000} and duration_ticks 0 to {30000}");
    }
}
