namespace Calrivan.Client.Net;

/// <summary>What a remote sample is, by its <c>Kind</c> byte.</summary>
public static class SampleKind
{
    public const byte Player = 1;
    public const byte Monster = 2;
}

/// <summary>The monster bits of a remote sample's <c>Flags2</c>.</summary>
public static class NetMonsterFlags
{
    /// <summary>The monster has a target: <c>TargetId</c> names who it hunts.</summary>
    public const byte KnowsYou = 8;
}
