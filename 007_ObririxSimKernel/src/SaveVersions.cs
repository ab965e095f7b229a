using System.Globalization;

namespace Obririx.Sim.Kernel;

/// <summary>
/// The single loader gate every versioned save section goes through (spec
/// §2.5): the kernel's own field sections and every module's. The
/// payload's <i>own</i> magic/format prefix check stays in the *Save
/// types; this gate carries the section version and the reader's claim.
/// </summary>
public static class SaveVersions
{
    public static void Check(string section, int version, int oldest, int current)
    {
        // Checked first, so a bad reader claim throws an argument error rather than a save
        // incompatibility.
        if (oldest > current)
        {
            // A corrupt or misconfigured module claim — distinct from
            // ordinary incompatibility.
            throw new System.ArgumentOutOfRangeException(nameof(oldest),
                oldest, string.Create(CultureInfo.InvariantCulture,
                $"{section}: oldest readable version {oldest} is after the current version {current}"));
        }
        // Inclusive: oldest 2, current 4 accepts 2, 3 and 4; 5 throws.
        if (version < oldest || version > current)
        {
            // Single number when both bounds match, e.g. "reads 3".
            string reader = oldest != current
                ? string.Create(CultureInfo.InvariantCulture, $"{oldest} to {current}")
                : current.ToString(CultureInfo.InvariantCulture);
            throw new SaveIncompatibleException(string.Create(CultureInfo.InvariantCulture,
                $"{section} save: section version {version}; this build reads {reader}"));
        }
    }
}
