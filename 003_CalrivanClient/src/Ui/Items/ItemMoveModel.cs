using System;

namespace Calrivan.Client.Ui.Items;

/// <summary>Which container-instance and slot a window handles — the same coordinate a client-side
/// click writes its request with. An engine-free value.</summary>
/// <param name="Container">The container — an instance id, or <c>@tag</c> where one holds every slice.</param>
/// <param name="Index">The slot's own coordinate within the container.</param>
public readonly record struct SlotRef(string Container, int Index)
{
    /// <summary>
    /// Prints container and index joined by a colon, so SlotRef("bag", 3) reads "bag:3".
    /// </summary>
    public override string ToString() => $"{Container}:{Index}";
}

/// <summary>What one drag-and-drop attempt amounts to: <see cref="Ok"/> accepts it
/// and the write moves on; a rejection carries its reason-key.</summary>
/// <param name="RejectKey">A reason-key; empty when <see cref="Ok"/> is set.</param>
public readonly record struct MoveResult(bool Ok, string RejectKey)
{
    /// <summary>
    /// One shared accepted value, with the empty reject-key an accepted result carries.
    /// </summary>
    public static MoveResult Accepted { get; } = new(true, "");
    /// <summary>
    /// Ok is always false here; the key is stored as given.
    /// </summary>
    public static MoveResult Reject(string key) => new(false, key);
}
