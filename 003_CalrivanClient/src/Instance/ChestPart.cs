/*
 * Offers one interaction prompt for the nearest loot chest or loot pile within 2700 units of the
 * player's predicted position. It registers two prompt candidates: chest at priority 30 and pile
 * at priority 40. The Test and TestPiles tuples replace the live client's position and lists with
 * canned data, and while either is set no open, close or pick-up request is sent. Opens, Closes
 * and PickUps count only requests the client accepted with a nonzero result.
 */
using Godot;
using Calrivan.ClientCore;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Protocol;
using Calrivan.Client.Shell.Contracts;
namespace Calrivan.Client.Instance;

/// <summary>Loot chests and loot piles: one prompt for both, pile first.</summary>
public sealed partial class ChestPart : PromptHudPart
{
    /// <summary>
    /// The chest found in reach. Label and UseChest read its State, and the chest candidate's Clear
    /// resets it together with Chest.
    /// </summary>
    private LootChestPacket? _near;

    private LootGrantedPacket? _pile;

    public override string Id => "instance.chest";

    public override int Order => 948;

    protected override string HudName => "ChestHud";

    protected override string PromptName => "ChestPrompt";

    public uint Chest { get; private set; }

    public int Opens { get; private set; }

    public int Closes { get; private set; }

    public int PickUps { get; private set; }

    public uint Pile { get; private set; }

    /// <summary>
    /// When set, PileInReach searches this list from this position instead of the live client, and
    /// pick-ups send nothing.
    /// </summary>
    public (int X, int Y, LootGrantedPacket[] Near)? TestPiles { get; set; }

    public (int X, int Y, LootChestPacket[] Near)? Test { get; set; }

    public override void Attach(ClientContext context)
    {
        // The part is provided to the context only if AttachHud succeeds, so a failed HUD attach
        // leaves it unregistered.
        if (AttachHud(context))
        {
            context.Provide(this);
        }
    }

    /// <summary>
    /// Spaces in the prompt text become underscores so the whole line stays space-separated
    /// key=value pairs, and the chest count falls back to 0 when there is no host or client.
    /// </summary>
    public override string StateText() => $"chest={Chest} pile={Pile} prompt={(Prompt is { Visible: true } ? 1 : 0)} opens={Opens} closes={Closes} chests={Host?.Client?.Chests.Count ?? 0} " +
                                          "text=" +
                                          (Prompt is { Visible: true } ? Prompt.Text.Replace(' ', '_') : string.Empty);

    protected override PromptCandidate[] Candidates() =>
    [
        new PromptCandidate
        {
            Name = "chest",
            Priority = 30,
            Prompt = Prompt,
            Clear = () => { _near = null; Chest = 0; },
            Query = FindChest,
            Label = () => Text.Get(Key(_near!.Value.State), KeyLabel),
            Act = _ => UseChest(),
        },
        new PromptCandidate
        {
            Name = "pile",
            Priority = 40,
            Prompt = Prompt,
            Clear = () => { _pile = null; Pile = 0; },
            Query = FindPile,
            Label = () => Text.Get("ui.loot.pick_up", KeyLabel, Text.Get(ItemCatalog.Shipped.NameKeyOf(_pile!.Value.Item.Def))),
            Act = _ => { if (Test is null && TestPiles is null && Host!.Client!.PickUpPile(Pile) != 0) { PickUps++; } },
        },
    ];

    private LootChestPacket? ChestInReach()
    {
        if (Test is { } canned)
        {
            return GameClient.ChestNear(canned.Near, canned.X, canned.Y, 2700);
        }

        GameClient? client = Host!.Client;
        // Chests need the client inside an instance, welcomed, predicting and not downed. Any of
        // these failing yields null.
        return client is not { InInstance: true, Welcomed: true, HasPrediction: true, OwnDown: false }
            ? null
            : GameClient.ChestNear(client.Chests, client.Predicted.X, client.Predicted.Y, 2700);
    }

    private LootGrantedPacket? PileInReach()
    {
        if (TestPiles is { } canned)
        {
            return GameClient.PileNear(canned.Near, canned.X, canned.Y, 2700);
        }

        GameClient? client = Host!.Client;
        // Unlike the chest check, this one does not require InInstance.
        return client is not { Welcomed: true, HasPrediction: true, OwnDown: false }
            ? null
            : GameClient.PileNear(client.Piles, client.Predicted.X, client.Predicted.Y, 2700);
    }

    private void UseChest()
    {
        if (Test is not null || TestPiles is not null)
        {
            return;
        }

        GameClient client = Host!.Client!;

        // A closed chest gets an open request and an open chest a close request. Any other state
        // sends nothing.
        if (_near is { State: LootChestState.Closed } closed && client.OpenChest(closed.Chest) != 0)
        {
            Opens++;
        }
        else if (_near is { State: LootChestState.Open } open && client.CloseChest(open.Chest) != 0)
        {
            Closes++;
        }
    }

    /// <summary>
    /// Maps a chest state to its prompt text key, for example Closed gives "ui.chest.open". Every
    /// state other than Closed and Open gives the locked key.
    /// </summary>
    public static string Key(LootChestState state) =>
        state switch
        {
            LootChestState.Closed => "ui.chest.open",
            LootChestState.Open => "ui.chest.close",
            _ => "ui.chest.locked",
        };
}
