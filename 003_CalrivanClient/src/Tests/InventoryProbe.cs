/*
 * Test probe that attaches to a ClientShell, swaps the inventory part onto a fake item source, and
 * exposes string or integer reports for test scripts. Most calls dereference the inventory with !,
 * so Attach must have returned true first; window reports give "closed" or -1 while no window is
 * open. Tooltip rows are built straight from the shipped catalog and localizer, apart from any
 * window, and Loot feeds a synthetic grant packet into the toast queue.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Shell.Runtime;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Protocol;
using Calrivan.World.Ports;
using ItemKind = Calrivan.Client.Ui.Items.ItemKind;
using ItemRarity = Calrivan.Client.Ui.Items.ItemRarity;

namespace Calrivan.Client.Tests;

/// <summary>Inventory-window and tooltip plumbing without the equip page, rune picker, split, stats tab, or item gestures.</summary>
public partial class InventoryProbe : Node
{
	private InventoryPart? _inventory;
	private ILocalizer? _text;

	public bool Attach(Node shell)
	{
		if (shell is not ClientShell host)
		{
			return false;
		}
		_inventory = host.Context.Service<InventoryPart>();
		_text = host.Context.Service<ILocalizer>();
		_inventory?.UseSource(new FakeInventorySource());
		// Success also requires a toast queue, since Toasts and Loot depend on it.
		return _inventory?.Toasts != null;
	}

	public void Toggle() => _inventory!.Toggle();

	public string OpenTimings()
	{
		var sw = Stopwatch.StartNew();
		// Each lap reports milliseconds since the previous lap with one decimal in invariant
		// culture, then restarts, so the three figures are separate durations, e.g. "open1=12.3".
		string Lap(string label)
		{
			var text = label + "=" + sw.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture);
			sw.Restart();
			return text;
		}
		// Starting closed, the toggles open, close and reopen the window, leaving it open so open2
		// can be compared with open1.
		_inventory!.Toggle();
		var open1 = Lap("open1");
		_inventory.Toggle();
		var close = Lap("close");
		_inventory.Toggle();
		return open1 + " " + close + " " + Lap("open2");
	}

	public string Inventory() => _inventory!.Window?.StateText() ?? "closed";

	public string Sheet() => _inventory!.Window?.Sheet.StateText() ?? "closed";

	public int ColourOnlyRows()
	{
		var window = _inventory!.Window;
		return window == null ? -1 : ItemTooltipRows.ColourOnlyRows(window.Tooltip.Rows);
	}

	public string TipFor(string def, int count)
	{
		var item = ItemCatalog.Shipped.View(ContentId.Hash(def), count);
		// Info rows are appended to the base rows here, unlike the piece tooltips below, which
		// show base rows only.
		var rows = ItemTooltipInfo.Shipped.Add(ItemTooltipRows.Build(item, null, _text!, true), item, _text!);
		return string.Join(" ", rows.Select(r => $"[{r.Kind}|{r.Label}|{r.Value}]"));
	}

	public string HoverThenMove(int focusBag, int hoverEquip, int fromBag, int toBag)
	{
		var window = _inventory!.Window;
		if (window == null)
		{
			return "closed";
		}
		// Bag focus and equip hover are both set before the move, so the returned tooltip state
		// shows what survives the model change.
		window.Host.Find(new SlotRef("bag", focusBag))?.GrabFocus();
		(window.Host.Find(new SlotRef("equip", hoverEquip)) as Godot.Control)?.EmitSignal(Godot.Control.SignalName.MouseEntered);
		window.Model.Move(new SlotRef("bag", fromBag), new SlotRef("bag", toBag), 0);
		return window.Tooltip.StateText();
	}

	public string TipForPiece(string def, int band, string property) => TipForNamedPiece(def, band, property, "");

	/// <summary>Builds the same local piece view the tooltip receives.</summary>
	public string TipForNamedPiece(string def, int band, string property, string maker)
	{
		var catalog = ItemCatalog.Shipped;
		var hash = ContentId.Hash(def);
		var item = catalog.View(hash, 1);
		// Items that have durability are filled to their maximum, so the tooltip sees an undamaged
		// piece.
		if (catalog.TryGet(hash, out var row) && row.MaxDurability > 0)
		{
			item = item with { MaxDurability = row.MaxDurability, Durability = row.MaxDurability };
		}
		// The fourth argument switches value at band 2; the maker name then overwrites the built
		// piece's field.
		var piece = catalog.Piece(item, hash, (byte)band, ContentId.Hash(property), band >= 2 ? 77 : 0) with { MakerName = maker };
		return string.Join(" ", ItemTooltipRows.Build(piece, null, _text!, true).Select(r => $"[{r.Kind}|{r.Label}|{r.Value}]"));
	}

	public string TipWithEmptySockets(string def)
	{
		// Two sockets backed by a default-filled rune array yield rows for unfilled sockets; only
		// kind and label are printed.
		var gear = ItemCatalog.Shipped.View(ContentId.Hash(def), 1) with { RuneSlots = 2, Runes = new ItemRune[2] };
		return string.Join(" ", ItemTooltipRows.Build(gear, null, _text!, true).Select(r => $"[{r.Kind}|{r.Label}]"));
	}

	public int TipTakesMouse()
	{
		var window = _inventory!.Window;
		if (window == null)
		{
			return -1;
		}

		// A tooltip child that steals Godot's hover prevents the moving cursor finding the source slot underneath it.
		var blockers = window.Tooltip.FindChildren("*", "Control", true, false).OfType<Godot.Control>().Count(c => c.MouseFilter != Godot.Control.MouseFilterEnum.Ignore);
		// Counts descendant Controls not set to Ignore, plus one if the tooltip itself is not, so
		// 0 means the mouse passes through.
		return blockers + (window.Tooltip.MouseFilter == Godot.Control.MouseFilterEnum.Ignore ? 0 : 1);
	}

	public string Toasts() => _inventory!.Toasts?.StateText() ?? "none";

	/// <summary>Reports whether each sample item resolves to its own icon, a fallback icon, or none.</summary>
	public string Icons()
	{
		var atlas = ItemIconAtlas.Shipped;
		string Of(string key, ItemKind kind, string slot)
		{
			var item = new ItemView(key, key, kind, ItemRarity.Common, 1, 1, slot, key, Array.Empty<ItemStat>());
			// A null result means no icon; otherwise the fallback flag separates a fallback icon
			// from the item's own.
			var hit = atlas.For(item, 52, out var fallback) != null;
			return hit ? (fallback ? "fallback" : "icon") : "none";
		}
		return $"atlas={atlas.Count} sword={Of("item.base.sword", ItemKind.Gear, "weapon1")} "
			+ $"pelt={Of("item.tardale.rootwolf_pelt", ItemKind.Material, "")} "
			+ $"berries={Of("item.tardale.bramble_berries", ItemKind.Material, "")} "
			+ $"resin={Of("item.ember_resin", ItemKind.Material, "")} "
			+ $"fang_helm={Of("item.tardale.fang_helm", ItemKind.Gear, "head")}";
	}

	/// <summary>Drives the same receiver a server grant enters.</summary>
	public void Loot(string def, int count, int rarity, string source, bool inBag)
	{
		var grant = new LootGrantedPacket
		{
			Item = new ItemSlotEntry { Def = ContentId.Hash(def), Count = (ushort)count },
			Source = source.Length == 0 ? 0 : ContentId.Hash(source),
			Rarity = (byte)rarity,
			InBag = inBag,
		};
		_inventory!.Toasts!.Push(_inventory.Toasts.ToastOf(grant));
	}
}
