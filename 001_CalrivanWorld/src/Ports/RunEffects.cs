using System.Runtime.CompilerServices;

namespace Calrivan.World.Ports;

/// <summary>
/// The run set's resolved effects, held in six fixed slots.
/// </summary>
[InlineArray(6)]
public struct RunEffects
{
    /// <summary>
    /// InlineArray(6) repeats this single field six times in place, indexed 0 to 5.
    /// </summary>
    private RunEffect _effect;
}
