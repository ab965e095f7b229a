namespace Calrivan.Client.Settings.Contracts;

/// <summary>One installed mod and whether it is active.</summary>
public sealed record ModRecord(bool Active);
