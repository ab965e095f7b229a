using Calrivan.World.Ports;

namespace Calrivan.Client.Net;

/// <summary>Own-player fields only — other players never carry remote currency/focus/food/work-anim data.</summary>
public readonly record struct OwnHudModel(long Coins, int Focus, int FoodLeft, WorkKind Work);
