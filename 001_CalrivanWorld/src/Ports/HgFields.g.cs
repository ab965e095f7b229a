namespace Calrivan.World.Ports;

public static class HgContentFields
{
    public const string Base = "base";
}
