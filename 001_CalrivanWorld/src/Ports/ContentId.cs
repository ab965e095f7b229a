/*
 * Hashes content ids with 32-bit FNV-1a and checks ids shaped namespace:name, made only of
 * lowercase letters, digits and underscores.
 */
using Obririx.Sim.Kernel;

namespace Calrivan.World.Ports;

public static class ContentId
{
    public static uint Hash(string id) => StableHash.Fnv1a32(id);

    public static bool IsValid(string id)
    {
        var colon = id.IndexOf(':');
        // Exactly one colon, and neither first nor last.
        if (colon <= 0 || colon == id.Length - 1 || id.IndexOf(':', colon + 1) >= 0) return false;
        foreach (var c in id)
            if (c is not (':' or '_' or (>= 'a' and <= 'z') or (>= '0' and <= '9')))
                return false;
        return true;
    }

    public static string Namespace(string id) => id[..id.IndexOf(':')];
}
