/*
 * Tracks one outstanding gear-inspect request and turns its answer into a display view. Ask stores
 * the sequence number the client returns, together with the member's id and display name. Poll
 * compares that number with the client's latest answered sequence and, on a match, builds pieces
 * from the answered entries and publishes them through Show, which raises Changed. A sequence of
 * zero means nothing is pending, so a request that could not be sent is shown at once as an empty,
 * not-found view.
 */
using System;
using System.Collections.Generic;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.ClientCore;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using ItemSlot = Calrivan.World.Ports.ItemSlot;

namespace Calrivan.Client.Ui.Party;

/// <summary>
///     離れた仲間の装備を読む席。Poll で核に聞き、出した依頼への答えが来たときだけ、
///     品物を表示用の写しへ移す。
/// </summary>
public sealed class InspectReader
{
    private (ushort Seq, string Id, string Name) _asked;

    public InspectView? Inspected { get; private set; }

    /// <summary>表示が変わったとき。</summary>
    public event Action? Changed;

    /// <summary>装備を聞く。実体がないか依頼を出せなかったときは、空の表示をすぐ出す。</summary>
    public void Ask(GameClient c, uint entity, string id, string name)
    {
        // uint.MaxValue marks a member with no entity; no request is sent for it, so it gets seq
        // 0.
        var seq = entity == uint.MaxValue ? (ushort)0 : c.Inspect(entity);
        _asked = (seq, id, name);
        if (seq == 0) Show(new InspectView(id, name, false, 0, []));
    }

    public void Clear()
    {
        _asked = default;
        // 表示が残っていれば消す。
        if (Inspected is not null) Show(null);
    }

    /// <summary>出した依頼の答えが来ていれば、表示に写す。</summary>
    public void Poll(GameClient c)
    {
        if (_asked.Seq == 0 || c.InspectedSeq != _asked.Seq) return;
        var catalog = ItemCatalog.Shipped;
        var pieces = new List<InspectPiece>();
        foreach (var entry in c.Inspected)
        {
            // Entries with Def 0 hold no item and are left out of the pieces.
            if (entry.Def == 0)
                continue;
            var band = entry.Grade == 0 ? "" : ItemTooltipRows.BandKey(entry.Grade);
            var maker = entry.MakerId == 0 ? "" : c.MakerNameOf(entry.MakerId);
            pieces.Add(new InspectPiece("slot." + ItemCatalog.SlotId((ItemSlot)entry.Slot), catalog.NameKeyOf(entry.Def), band, maker));
        }

        (var id, var name) = (_asked.Id, _asked.Name);
        _asked.Seq = 0;
        Show(new InspectView(id, name, c.InspectedFound, c.InspectedLevel, pieces));
    }

    private void Show(InspectView? view)
    {
        Inspected = view;
        Changed?.Invoke();
    }
}
