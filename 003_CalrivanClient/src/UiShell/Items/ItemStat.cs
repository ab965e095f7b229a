namespace Calrivan.Client.UiShell.Items;

// One item stat as plain data: its key and its value.
public sealed record ItemStat(string Key, int Value);
