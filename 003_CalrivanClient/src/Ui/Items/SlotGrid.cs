using System.Collections.Generic;
using Godot;

namespace Calrivan.Client.Ui.Items;

/// <summary>
/// A GridContainer of <see cref="ItemSlot"/>s for one container. Each slot
/// gets focus neighbours to its left, right, top and bottom so keyboard and
/// pad navigation follow the grid; <see cref="Rows"/> is exposed so a host
/// can reason about the grid's shape.
/// </summary>
public partial class SlotGrid : GridContainer
{
    private readonly List<ItemSlot> _slots = new();

    public SlotGrid(SlotHost host, string container, int count, int columns,
        float slotSize = 52f)
    {
        Name = "Grid_" + container;
        Container = container;
        Columns = columns;
        for (int i = 0; i < count; i++)
        {
            var slot = new ItemSlot(host, new SlotRef(container, i))
            {
                CustomMinimumSize = new Vector2(slotSize, slotSize),
            };
            _slots.Add(slot);
            AddChild(slot);
        }
        // Linking runs after every slot is added, so each index it reaches already holds a slot.
        LinkNeighbours();
    }

    public string Container { get; }

    public IReadOnlyList<ItemSlot> Slots => _slots;

    /// <summary>
    /// Ceiling division, so a partial last row still counts: 10 slots in 4 columns give 3 rows.
    /// </summary>
    public int Rows => (_slots.Count + Columns - 1) / Columns;

    private void LinkNeighbours()
    {
        for (int i = 0; i < _slots.Count; i++)
        {
            int col = i % Columns;
            var slot = _slots[i];
            if (col > 0) Link(slot, Side.Left, _slots[i - 1]);
            // The last slot of a partial row gets no right neighbour, because i + 1 would run past
            // the list.
            if (col < Columns - 1 && i + 1 < _slots.Count) Link(slot, Side.Right, _slots[i + 1]);
            if (i - Columns >= 0) Link(slot, Side.Top, _slots[i - Columns]);
            // In a partial last row, slots above its empty cells get no bottom neighbour.
            if (i + Columns < _slots.Count) Link(slot, Side.Bottom, _slots[i + Columns]);
        }
    }

    /// <summary>
    /// The path is relative to the slot, so "../" reaches a sibling under this grid.
    /// </summary>
    private static void Link(ItemSlot from, Side side, ItemSlot to) =>
        from.SetFocusNeighbor(side, new NodePath("../" + to.Name));
}
