using System.Collections.Generic;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Craft.Model;

/// <summary>A line you are watching (#271). The <see cref="FishLook"/> is
/// computed from the ONE timeline the fake answers against.</summary>
public sealed class FakeFishSource : IFishSource
{
    public bool Ready => true;

    private readonly FishPredictor _line = new();

    /// <summary>What the line is doing RIGHT NOW — answered by the
    /// <see cref="FishPredictor"/> at <see cref="NowMs"/>.</summary>
    public FishLook Look => _line.At(NowMs);

    /// <summary>Where THIS press leaves the needle (#280). Nothing happens
    /// without a cast, or when the line cannot be pressed now.</summary>
    public (FishOutcome, ReelGrade)? Press()
    {
        // With no cast, or outside a pressable moment, the press is ignored, and Presses and
        // Predicted stay as they were.
        if (CastSpot < 0 || !_line.CanPress(NowMs))
        {
            return null;
        }
        ReelGrade grade = default;
        var outcome = _line.Press(NowMs, out grade);
        Predicted = (outcome, grade);
        Presses++;
        return Predicted;
    }

    private readonly Dictionary<uint, int> _bag = [];
    private readonly List<SkillXpEntry> _skills = [];

    public long NowMs { get; set; } = 10_000;
    public int CastSpot { get; private set; } = -1;
    public int Held(uint def) => _bag.TryGetValue(def, out var c) ? c : 0;
    public void Give(string item, int count) => _bag[ContentId.Hash(item)] = Held(ContentId.Hash(item)) + count;
    public void Take(string item) => _bag.Remove(ContentId.Hash(item));
    /// <summary>
    /// 0 while no line is cast.
    /// </summary>
    public uint CastKind => CastSpot < 0 ? 0 : SpotKind;

    public int SpotNear { get; set; } = -1;
    public uint SpotKind { get; set; }

    public FishResultPacket? LastResult { get; private set; }
    public long Results { get; private set; }
    public (FishOutcome, ReelGrade)? Predicted { get; private set; }
    public int Presses { get; private set; }
    public IReadOnlyList<SkillXpEntry> Skills => _skills;
    public FishSetup Setup { get; private set; }

    public void SetXp(string skill, uint xp)
    {
        _skills.RemoveAll(e => e.Skill == ContentId.Hash(skill));
        // The level is always 0 here, because this fake does not derive levels from xp.
        _skills.Add(new SkillXpEntry(ContentId.Hash(skill), xp, (byte)0));
    }

    public void Cast(int spot, FishSetup setup)
    {
        // The cast time is stamped from NowMs before the predictor sees the setup, so its timeline
        // starts at this moment.
        setup = setup with { CastMs = NowMs };
        Setup = setup;
        CastSpot = spot;
        // A new cast clears the previous answer and prediction.
        LastResult = null;
        Predicted = null;
        _line.Cast(ref setup);
    }

    public void Answer(FishResultPacket p)
    {
        LastResult = p;
        Results++;
        _line.Confirm(ref p);
        // Only a catch or a loss ends the cast; any other answer keeps the line out.
        if (p.Outcome is FishOutcome.Catch or FishOutcome.Stop)
        {
            CastSpot = -1;
        }
    }
    public FishPredictor Line => _line;
}
