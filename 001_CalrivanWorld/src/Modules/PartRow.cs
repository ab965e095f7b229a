/*
 * A one-field row wrapping PartMarks from the Ports namespace.
 */
using Calrivan.World.Ports;

namespace Calrivan.World.Modules;

internal struct PartRow
{
    public PartMarks Marks;
}
