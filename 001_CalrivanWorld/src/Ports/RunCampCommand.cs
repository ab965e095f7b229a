using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>"Too many people in a room with a barbecue are already on the floor waiting for it — carve me twice." Open a camp and run one party through it.</summary>
public sealed record RunCampCommand(ulong Seed, uint Economy, int Camp, int Party,
    KillShare Share, CampArea Landing) : Command;

/// <summary>"But did you even clean the filters?" Spend Embers on one forfeit.</summary>
public sealed record PayEmbersCommand(EmberPay Reason) : Command;

/// <summary>"Deal me in." Buy a modifier offer; <paramref name="Slot"/> names the chosen RA's slot, or <see cref="FirstEmpty"/> for the first free one.
/// The buyer's half of "Give what can be shared" and "Give what is being used" — a rider across the division.</summary>
public sealed record BuyModifierCommand(int Offer, int Slot) : Command
{
    /// <summary>
    /// Sentinel for Slot: pass it instead of a slot number to take the chosen RA's first free slot.
    /// Being a const, its value is copied into every caller at compile time, so changing it means
    /// rebuilding any other assembly that uses it, or those callers keep sending the old number.
    /// </summary>
    public const int FirstEmpty = -1;
}

/// <summary>"The proof of the meat is in the pudding / The proof of my Pudding is in the Eating." Fold the roster's already-held modifiers up, run the <c>shop_and_cellar</c> check, and grant the cellared gear.</summary>
public sealed record TestModifiersCommand(uint[] Modifiers) : Command
{
    /// <summary>The six modifiers whose <c>stacks</c> is set — each an <c>Option.Max</c> counter.</summary>
    public static readonly string[] MaxStacks = { "base:mod_whetstone", "base:mod_flint_edge", "base:mod_oak_heart", "base:mod_bark_skin", "base:mod_ember_trail", "base:mod_guard_shockwave" };
}

/// <summary>"Who's there, what do you want!" Spin a fresh offer for the table — the <c>pull handle</c>.</summary>
public sealed record RerollOffersCommand() : Command;

/// <summary>"At my table — my rules." Settle the next table: <paramref name="Pot"/> is the buy-in (0 if the magistrate backed it), <paramref name="Embers"/> the Embers the caller stakes.</summary>
public sealed record ChipInCommand(int Pot, int Embers) : Command;
