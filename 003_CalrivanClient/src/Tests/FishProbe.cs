/*
 * Test helper that swaps the shell's fishing part onto a fake fish source and drives it. It casts,
 * jumps fake time to bites and bands, presses, answers catches and reads back state. Attach also
 * pins the part's position and clock for a standalone run. Borrow instead keeps the live source so
 * Restore can put it back.
 */
using Godot;

namespace Calrivan.Client.Tests;

/// <summary>Probe felið á fanga-skelina veiðiinnsetningunni og fölsuðu veiðilínunni.</summary>
public partial class FishProbe : Node
{
    private Ui.Craft.FishingPart _part;
    private Ui.Craft.Model.FakeFishSource _source;
    private Ui.Craft.Model.IFishSource _played;
    /// <summary>
    /// Wall clock handed to the part by Attach; it starts at 1000 and only moves through Wall.
    /// </summary>
    private double _clock = 1000;

    public bool Attach(Node shell, float x, float y)
    {
        if (shell is not Shell.Runtime.ClientShell real) return false;
        if (real.Context.Service<Ui.Craft.FishingPart>() is not { } part) return false;
        _part = part;
        _source = new Ui.Craft.Model.FakeFishSource();
        _part.UseSource(_source);
        _part.FixedAt = new Vector2(x, y);
        _part.Clock = () => _clock;
        return true;
    }

    public bool Borrow(Node shell)
    {
        if (shell is not Shell.Runtime.ClientShell real) return false;
        if (real.Context.Service<Ui.Craft.FishingPart>() is not { } part) return false;
        _part = part;
        // Only Borrow records the previous source, so Restore after Attach does nothing.
        _played = part.Source;
        _source = new Ui.Craft.Model.FakeFishSource();
        _part.UseSource(_source);
        return true;
    }

    /// <summary>Skilar borðinu.</summary>
    public void Restore() { if (_played != null) _part.UseSource(_played); }

    public bool ToSurge()
    {
        _source.SpotNear = 0;
        _source.SpotKind = Calrivan.World.Ports.ContentId.Hash("tardale:pond_spot");
        _source.Cast(0, new Calrivan.World.Ports.FishSetup(5, 0, Calrivan.World.Ports.FishBehaviour.Surge | Calrivan.World.Ports.FishBehaviour.Breakpoint, 8, 0, 3));
        ToBite(40);
        _source.Press();                            // bitið
        ToBand(0);
        _source.Press();                            // í bandi
        // Steps fake time in 20 ms ticks for at most 2000 ticks, which is 40 seconds. It succeeds
        // once the look reports a surge whose phase is in the one-tick window from 200 to 219 ms.
        for (int i = 0; i < 2_000; i++)
        {
            _source.NowMs += 20;
            var look = _source.Look;
            if (look.Surge && look.PhaseMs is >= 200 and < 220) return true;
        }
        return false;
    }

    // --- líflína línunnar ---

    public void SpotNear(string kind) { _source.SpotNear = kind.Length == 0 ? -1 : 0; _source.SpotKind = kind.Length == 0 ? 0 : Calrivan.World.Ports.ContentId.Hash(kind); }

    public void Hold(string item, bool held) { if (held) _source.Give(item, 1); else _source.Take(item); }

    /// <summary>
    /// Behaviours is narrowed to a byte before it becomes flags, so only the low eight bits count;
    /// for example, 0x105 acts as 0x05.
    /// </summary>
    public void Cast(int behaviours, int need, int tension, int seed) =>
        _source.Cast(0, new Calrivan.World.Ports.FishSetup((uint)seed, 0, (Calrivan.World.Ports.FishBehaviour)(byte)behaviours, need, 0, tension));

    /// <summary>
    /// Both jumps are measured from the current fake time, so ms is an offset past the next bite or
    /// band.
    /// </summary>
    public void ToBite(int ms) => _source.NowMs = _source.Line.BiteMs(_source.NowMs) + ms;
    public void ToBand(int ms) => _source.NowMs = _source.Line.NextBandMs(_source.NowMs) + ms;
    public void Advance(int ms) => _source.NowMs += ms;

    /// <summary>
    /// Grade is always Perfect whatever the flag says. Under default unchecked arithmetic, sizes
    /// above 255 wrap in the byte cast, so 300 arrives as 44.
    /// </summary>
    public void AnswerCatch(string fish, int sizeCm, bool perfect) => _source.Answer(new Protocol.FishResultPacket
    {
        Outcome = Calrivan.World.Ports.FishOutcome.Caught, Grade = Calrivan.World.Ports.ReelGrade.Perfect,
        Fish = Calrivan.World.Ports.ContentId.Hash(fish), SizeCm = (byte)sizeCm, Perfect = perfect,
    });

    /// <summary>Veggklukka.</summary>
    public void Wall(double seconds) => _clock += seconds;

    public bool Tired() => _part.Tired(0);
    public string State() => _part.StateText();
}
