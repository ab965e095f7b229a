/*
 * Adds a cave-door prompt to the screen. On attach, it reads the zone file, and only when the zone
 * has at least one door does it build its HUD and provide itself to the context. Its single prompt
 * candidate resets the selection when cleared, and its label reads enter on the outer side or
 * leave on the inner side.
 */
using Calrivan.Client.Instance;
using Calrivan.Client.Shell.Contracts;
using Calrivan.Protocol;
using Calrivan.World;
using Calrivan.World.Ports;
using Godot;

namespace Calrivan.Client.Cave;

/// <summary>
/// Cave-in and cave-out, over the zone's authored threshold.
/// </summary>
public sealed partial class CaveDoorPart : PromptHudPart
{
    public override string Id => "cave.door";
    public override int Order => 947;

    /// <summary>How close a body must stand to the threshold, in millimetres.</summary>
    public const int ReachMm = 1700;

    /// <summary>
    /// -1 means no door is selected, and the candidate's Clear step puts it back to this value.
    /// </summary>
    public int Door { get; private set; } = -1;
    public DoorSide Side { get; private set; }
    public int Uses { get; private set; }

    private ZoneFile? _zone;

    protected override string HudName => "CaveDoorHud";
    protected override string PromptName => "CaveDoorPrompt";

    public override void Attach(ClientContext context)
    {
        _zone = context.Service<ZoneFile>();
        // With no zone, or a zone without doors, the part returns early, so it gets no HUD and is
        // never provided.
        if (_zone is null || _zone.Zone.Doors.Length == 0)
        {
            return;
        }

        AttachHud(context);
        context.Provide(this);
    }

    protected override PromptCandidate[] Candidates() =>
    [
        new()
        {
            Name = "door",
            Priority = 25,
            Prompt = Prompt!,
            Forward = false,
            Clear = () => { Door = -1; Side = DoorSide.Inner; },
            Query = Find,
            Label = () => Text.Get(
                Side == DoorSide.Outer ? "ui.cave.enter" : "ui.cave.leave",
                KeyLabel,
                Text.Get(CaveName())),
            Act = Press,
        }
    ];

    public override string StateText() =>
        $"door={Door} side={Side.ToString().ToLowerInvariant()} prompt={(Prompt is not null && Prompt.Visible ? 1 : 0)} uses={Uses}";
}
