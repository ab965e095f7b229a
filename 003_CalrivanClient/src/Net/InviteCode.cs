using System;
using System.Globalization;

namespace Calrivan.Client;

/// <summary>
/// A tester invite as the owner hands it out: the key id it opens, then the secret in four groups
/// of five letters from the unambiguous alphabet, e.g. <c>12-ABCDE-FGHJK-MNPQR-STVWX</c>. Case and
/// surrounding space do not matter.
/// </summary>
public readonly record struct InviteCode(ulong KeyId, string Secret)
{
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    public const int Groups = 4;
    public const int GroupLength = 5;

    public static bool TryParse(string? text, out InviteCode code)
    {
        code = default;
        var parts = (text ?? "").Trim().ToUpperInvariant().Split('-');
        if (parts.Length != Groups + 1
            || !ulong.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var keyId) || keyId == 0)
            return false;
        for (var i = 1; i < parts.Length; i++)
        {
            if (parts[i].Length != GroupLength) return false;
            foreach (var c in parts[i])
                if (Alphabet.IndexOf(c, StringComparison.Ordinal) < 0) return false;
        }
        code = new InviteCode(keyId, string.Concat(parts[1..]));
        return true;
    }
}
