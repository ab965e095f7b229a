namespace Calrivan.Client.Settings.Contracts;

/// <summary>
/// A key swap waiting while the pilot decides whether to apply it – which
/// control would take the key, and which control loses it.
/// </summary>
public sealed record PendingSwap(string ActionId, InputBinding Binding, string OtherId);
