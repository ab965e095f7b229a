using Godot;

namespace Calrivan.Client.Net.Views;

/// <summary>
///     The staff head's spell anchor point, found from the staff's own
///     bounds.
/// </summary>
public static class StaffTip
{
    /// <summary>
    ///     How far inside the bounds' far end the anchor sits.
    /// </summary>
    private const float InsetM = 0.08f;

    /// <summary>
    ///     The point 8 cm inside the aabb's far end along its longest
    ///     axis, sign resolved off the bounds' own position rather than
    ///     assumed from zero, so a model whose origin does not hang at its
    ///     centre still lands inside the mesh rather than floating past
    ///     it.
    /// </summary>
    public static Vector3? Find(Node3D staff)
    {
        if (NodeTree.Bounds(staff) is not { } bounds)
            return null;
        var axis = (int)bounds.GetLongestAxisIndex();
        var centre = bounds.GetCenter();
        var start = bounds.Position[axis];
        var end = bounds.End[axis];
        // The end farther from the origin is taken as the head. Bounds from -0.1 to 1.2 on the
        // longest axis give 1.12.
        centre[axis] = Mathf.Abs(end) >= Mathf.Abs(start) ? end - InsetM : start + InsetM;
        return centre;
    }
}
