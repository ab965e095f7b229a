using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

/// <summary>Ask another character to trade.</summary>
public sealed record TradeRequestCommand(EntityId To) : Command;

/// <summary>Accept or refuse an offer that came for this character.</summary>
public sealed record TradeAnswerCommand(EntityId From, bool Accept) : Command;

/// <summary>The panel's current face — coins and the offered lines.</summary>
public sealed record TradeOfferCommand(long Coins, TradeLine[] Lines) : Command;

/// <summary>Press confirm against the revision that was shown.</summary>
public sealed record TradeConfirmCommand(ushort Revision) : Command;

/// <summary>Back out of the trade.</summary>
public sealed record TradeCancelCommand : Command;

/// <summary>Set or clear a character's trading limit.</summary>
public sealed record SetTradeLimitCommand(EntityId Character, bool Limited) : Command;

/// <summary>A committed trade — the two characters and the lines each side gives up.</summary>
public sealed record TradeSwapCommand(EntityId A, EntityId B, TradeLine[] FromA, TradeLine[] FromB) : Command;
