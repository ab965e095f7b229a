using Calrivan.Client.Hud.Model;
using Calrivan.ClientCore;
using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

/// <summary>
/// The rune, ability and eat keys: each press goes to the client on the frame it is read, aimed
/// where the frame aims, and what the HUD needs to explain a refusal is kept here. Also keeps
/// the one rune feed the views and the HUD read.
/// </summary>
public sealed class RuneFoodKeysPart : INetSimPart
{
    IControlSource? _controls;

    public NetSimPhase Phase => NetSimPhase.BeforeClientUpdate;

    public RuneEventFeed Feed { get; } = new();

    /// <summary>When the last eat press was refused on the client, -1 before any.</summary>
    public long RefusedAtMs { get; private set; } = -1;

    /// <summary>Whether that refusal was the portion cap rather than an empty bag.</summary>
    public bool RefusedForCap { get; private set; }

    /// <summary>The bar slot of the last ability press, -1 before any, and when it was.</summary>
    public int AbilitySlot { get; private set; } = -1;
    public long AbilityAtMs { get; private set; }

    public void OnStarted(GameClient client, IControlSource controls)
    {
        _controls = controls;
        RefusedAtMs = -1;
        AbilitySlot = -1;
    }

    public void Update(long nowMs, in ControlFrame frame, GameClient client)
    {
        Feed.Update(client.RuneEvents, client.RuneEventCount, client.RuneDefs, nowMs);
        if (_controls is null) return;
        var rune = _controls.RunePressed();
        if (rune >= 0) client.RequestRune(rune, frame.AimX, frame.AimY);
        var ability = _controls.AbilityPressed();
        if (ability >= 0)
        {
            AbilitySlot = ability;
            AbilityAtMs = nowMs;
            // The bar slot does what its button shows: a talent casts, anything else fires the
            // rune socket the slot names.
            var binding = client.ActiveTalents.Bar[ability];
            if (binding.Kind == AbilityKind.Talent) client.RequestTalentCast(ability, frame.AimX, frame.AimY);
            else client.RequestRune(binding.Kind == AbilityKind.RuneSocket ? (int)binding.Value : RuneRules.DefaultSocket(ability),
                frame.AimX, frame.AimY);
        }
        if (_controls.EatPressed()) Eat(client, nowMs);
    }

    void Eat(GameClient client, long nowMs)
    {
        var cap = client.LastFoodState.Cap > 0 ? client.LastFoodState.Cap : 5;
        var food = RuneFoodRules.Food(client.OwnBag, client.FoodDefs, client.FoodLeft, cap);
        if (food.HasFood && food.Left > 0 && client.RequestEat(food.BagSlot)) return;
        RefusedAtMs = nowMs;
        RefusedForCap = food.HasFood;
    }
}
