using System.Linq;
using Godot;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.Ui.Party;
using Calrivan.Client.UiShell.Windows;

namespace Calrivan.Client.Tests;

/// <summary>
/// Visual harness for the window shell.
///
/// Attaches the inventory and the party to a live ClientShell with an
/// in-memory source, opens them, and dumps the layer. The run then needs
/// no shell: the scene, the open frames and whether they clip the window
/// are all visible in the screenshot.
/// </summary>
public partial class UiProbe : Node
{
    private InventoryPart? _inventory;
    private PartyPart? _party;
    private WindowController? _windows;
    private Calrivan.Client.UiShell.Windows.WindowHotkeys? _keys;
    private Calrivan.Client.Settings.Contracts.ISettingsStore? _settings;
    private Calrivan.Client.Settings.Contracts.IKeyMappingRegistry? _registry;
    private Calrivan.Client.Localization.Core.Localizer? _localizer;

    // Tick reads a clock, and the harness screenshots, so a frozen epoch
    // would expire a toast without ever drawing it.
    private long _now = 1_000_000;

    public bool Attach(Node shell)
    {
        // Sources are replaced only after every required service resolved, so the `!` below cannot
        // see null.
        if (!AttachPlayed(shell))
            return false;

        _party!.UseSource(new FakePartySource());
        _inventory!.UseSource(new FakeInventorySource(), null);
        return true;
    }

    /// <summary>
    /// Resolve the services against a played run without replacing their
    /// sources.
    /// </summary>
    public bool AttachPlayed(Node shell)
    {
        if (shell is not Shell.Runtime.ClientShell client) return false;
        var context = client.Context;
        _inventory = context.Service<InventoryPart>();
        _party = context.Service<PartyPart>();
        // `as` yields null when the registered controller is another type, and the attach then
        // fails.
        _windows = context.Service<Calrivan.Client.UiShell.Contracts.IWindowController>() as WindowController;
        _keys = context.Service<WindowHotkeys>();
        _settings = context.Settings;
        _registry = context.Keys;
        _localizer = context.Service<Calrivan.Client.Localization.Contracts.ILocalizer>()
            as Calrivan.Client.Localization.Core.Localizer;
        // Only these four decide success; the localizer may stay null, which SetLanguage
        // tolerates.
        return _inventory is not null && _party is not null && _windows is not null && _keys is not null;
    }

    /// <summary>One line for the inspectors.</summary>
    public string OpenWindows()
        => string.Join(",", _windows!.Open
            .Where(f => f.IsOpen)
            .Select(f => f.Content.Root.Name.ToString()));

    /// <summary>
    /// The first open frame, identified by instance and by what it shows.
    /// `prepared` is whether the controller ever handed it a layer;
    /// `open` is what it answers; `shown` is the frame on screen.
    /// </summary>
    public string BagFrame()
    {
        var f = _windows!.Find("inventory");
        if (f is null) return "none";
        // A frame that is not a Control counts as not on screen.
        var onScreen = (f as Godot.Control)?.Visible ?? false;
        // The hash tells two dumps apart: the same id means the same frame instance was reused.
        return $"id={f.GetHashCode()} prepared={(_windows.IsPrepared(f) ? 1 : 0)} open={(f.IsOpen ? 1 : 0)} shown={(onScreen ? 1 : 0)}";
    }

    /// <summary>
    /// Drive the leave prompt without touching input: answer questions
    /// with `inside`. <c>menuLeaves</c> reports how often it asked about
    /// the shell instead.
    /// </summary>
    public bool LeaveInside(Node shell, bool inside)
    {
        // Resolved once; later calls keep this part and ignore the shell passed in.
        if (_leave is null)
            _leave = (shell as Shell.Runtime.ClientShell)?.Context.Service<Calrivan.Client.Instance.LeavePart>();
        if (_leave is null) return false;
        _leave.TestInside = inside;
        return true;
    }

    private Calrivan.Client.Instance.LeavePart? _leave;

    /// <summary>
    /// -1 means no leave part was resolved.
    /// </summary>
    public int MenuLeaves() => _leave?.MenuLeaves ?? -1;

    private Calrivan.Client.Instance.InteractPart? _interact;

    /// <summary>
    /// Run a tile gesture without input. `brand` means the kind was
    /// learned from a player instead, which the dialog must not say.
    /// </summary>
    public bool InteractAt(Node shell, int x, int y, bool brand)
    {
        // Cached like the leave part; the shell only matters on the first call.
        if (_interact is null)
            _interact = (shell as Shell.Runtime.ClientShell)?.Context
                .Service<Calrivan.Client.Instance.InteractPart>();
        if (_interact is null) return false;
        _interact.Test = (x, y, brand);
        return true;
    }

    /// <summary>Where to click an option, in fractions of its row.</summary>
    public Godot.Vector2I InteractPoint(int kind, int nth)
        => _interact?.TestPoint(kind, nth) ?? new Godot.Vector2I(-1, -1);

    /// <summary>
    /// Empty until InteractAt has resolved the part.
    /// </summary>
    public string InteractState() => _interact?.StateText() ?? "";

    private Calrivan.Client.Instance.ChestPart? _chest;

    public bool ChestAt(Node shell, int x, int y, int state)
    {
        if (_chest is null)
            _chest = (shell as Shell.Runtime.ClientShell)?.Context
                .Service<Calrivan.Client.Instance.ChestPart>();
        if (_chest is null) return false;
        // The state is cast from the int as given, without a range check.
        _chest.Test = (x, y, new[] { new Calrivan.Protocol.LootChestPacket
        {
            Chest = 42, X = 2000, Y = 0, State = (Calrivan.Protocol.LootChestState)state,
        } });
        return true;
    }

    /// <summary>
    /// A cleared chest whose coat is still down: the body reads as a
    /// pile, and no chest window opens over it.
    /// </summary>
    public bool PileAt(Node shell, int x, int y)
    {
        if (_chest is null)
            _chest = (shell as Shell.Runtime.ClientShell)?.Context
                .Service<Calrivan.Client.Instance.ChestPart>();
        if (_chest is null) return false;
        // Clearing the chest keeps the pile the only thing at this spot.
        _chest.Test = null;
        var def = Calrivan.World.Ports.ContentId.Hash("tardale:cellar_cowl");
        _chest.TestPiles = (x, y, new[]
        {
            new Calrivan.Protocol.LootGrantedPacket
            {
                Item = new Calrivan.Protocol.ItemSlotEntry { Def = def, Count = 1 },
                Pile = 7, X = 2000, Y = 0,
            }
        });
        return true;
    }

    public string ChestState() => _chest?.StateText() ?? "";

    /// <summary>The foremost frame's name, "-" when none is open.</summary>
    public string Foremost() => _windows!.Foremost?.Content.Root.Name.ToString() ?? "-";

    /// <summary>A window's stored position, for the persistence scene.</summary>
    public string WindowPosition(string name)
    {
        // Closed or unknown windows give an empty string.
        var frame = Frame(name);
        return frame is null
            ? ""
            : $"{Mathf.RoundToInt(frame.Position.X)},{Mathf.RoundToInt(frame.Position.Y)}";
    }

    /// <summary>
    /// Whether an open window lies wholly inside the viewport. A title
    /// bar answers for the whole frame: it is the part the player moves
    /// by, and on a small canvas it is all that is left on screen.
    /// </summary>
    public bool WindowOnScreen(string name)
    {
        var frame = Frame(name);
        if (frame is null || !frame.IsOpen) return false;
        var view = GetViewport().GetVisibleRect();
        var rect = frame.GetGlobalRect();
        // There is no inset to honour: the whole frame is the part the
        // player moves by, so inside means inside, on all four sides.
        return Axis(rect.Position.X, rect.Size.X, view.Position.X, view.End.X)
            && Axis(rect.Position.Y, rect.Size.Y, view.Position.Y, view.End.Y);
    }

    /// <summary>
    /// One axis: a window no wider than the space must sit wholly inside
    /// it, and a wider one keeps at least what reaches a corner - its end
    /// past the start, its start before the edge. A wider floor is a
    /// layout fault; this window can be moved, never grown.
    /// </summary>
    private static bool Axis(float at, float size, float start, float end)
    {
        // A window that fits must lie wholly inside, with one pixel of slack each side: in a
        // 0..800 space a 300-wide window at 500 ends at 800 and passes, at 502 it ends at 802 and
        // fails. A wider one passes while its start lies from -1 up to just before 800.
        if (size <= end - start)
            return at >= start - 1f && at + size <= end + 1f;
        return at >= start - 1f && at < end;
    }

    /// <summary>
    /// Where a window's centre is, as the pointer sees it. A control's
    /// Position is compared to a stored coordinate, which is a different
    /// number whenever the ui layer was inset.
    /// </summary>
    public Godot.Vector2 WindowCentre(string name)
    {
        // (-1, -1) stands for a window that is closed or not found.
        var frame = Frame(name);
        return frame is null || !frame.IsOpen
            ? new Godot.Vector2(-1, -1)
            : frame.GetGlobalRect().GetCenter();
    }

    /// <summary>Whether the attack binding is held this frame.</summary>
    public bool AttackHeld()
        => _registry!.IsHeld("combatAttack");

    public bool GuardHeld()
        => _registry!.IsHeld("combatGuard");

    /// <summary>
    /// Where the pointer's hover lives, as a node name: a window frame,
    /// or a slot of the bag behind it. Read it after a hover has had a
    /// frame to settle.
    /// </summary>
    public string Hovered()
        => GetViewport().GuiGetHoveredControl()?.Name.ToString() ?? "-";

    public void MoveWindow(string name, float x, float y)
    {
        var frame = Frame(name);
        if (frame is null) return;
        frame.Position = new Vector2(x, y);
        // Persisting right after the move lets StoredPosition read the new spot back.
        _windows!.Persist(frame);
    }

    /// <summary>
    /// The works end to end: the register rejects a second binding for a
    /// slot, names the one a rebind would clash with, and the stored map
    /// comes back on its defaults. The second action is empty - only
    /// the key's identity is read.
    /// </summary>
    public string HotkeyRule()
    {
        // The inventory slot is already bound, so a second Bind must throw
        // InvalidOperationException; any other exception escapes this method.
        var duplicate = "accepted";
        try
        {
            _keys!.Bind("interfaceInventory", () => { });
        }
        catch (System.InvalidOperationException)
        {
            duplicate = "refused";
        }

        // Read before the override so `before` and `after` can be compared; both should match once
        // the reset below has run.
        var before = string.Join(";", _keys!.Conflicts());
        // Giving the party action the inventory's binding is what makes Conflicts name a clash.
        _registry!.SetOverride("interfaceParty", _registry.Binding("interfaceInventory"));
        var clash = string.Join(";", _keys.Conflicts());
        // Restores the default so later hotkey scenes start from the stored map, not the clash.
        _registry.ResetToDefault("interfaceParty");

        return $"duplicate={duplicate} conflicts='{before}' clash='{clash}' after='{string.Join(";", _keys.Conflicts())}'";
    }

    /// <summary>
    /// A stored frame read back by its window name, before the tree's.
    /// </summary>
    public string StoredPosition(string windowName)
    {
        // No stored record gives an empty string, the same as an unknown window.
        var record = _settings!.Window(windowName);
        return record is null
            ? ""
            : $"{Mathf.RoundToInt(record.AnchoredPosition.X)},{Mathf.RoundToInt(record.AnchoredPosition.Y)}";
    }

    public string WindowName(string name) => Frame(name)?.Content.WindowName ?? "";

    // ---- Items ---- //

    private WindowFrame? Frame(string name)
        => _windows!.Open.OfType<WindowFrame>().FirstOrDefault(
            f => f.IsOpen && f.Content.Root.Name.ToString() == name);

    public bool SetLanguage(string iso)
        => _localizer?.LoadCatalogue(iso, iso == "en" ? "" : $"res://locale/{iso}.po") ?? false;

    public void ToggleInventory() => _inventory!.Toggle();
    public void ToggleParty() => _party!.Toggle();

    public string Inventory() => _inventory!.Window?.StateText() ?? "closed";

    /// <summary>Carry a slot onto another through its own drag handshake.</summary>
    public string Drag(string fromContainer, int fromIndex, string toContainer, int toIndex)
    {
        var host = _inventory!.Window?.Host;
        var from = host?.Find(new SlotRef(fromContainer, fromIndex));
        var to = host?.Find(new SlotRef(toContainer, toIndex));
        if (from is null || to is null) return "no slot";

        // A Nil payload means the source slot refuses to start a drag.
        var payload = from._GetDragData(Godot.Vector2.Zero);
        if (payload.VariantType == Godot.Variant.Type.Nil) return "no drag";

        // The hint is taken from the model before the drop, which changes the slots it is asked
        // about.
        var hint = host!.Model.CanPlace(from.Slot, to.Slot) ? "valid" : "invalid";
        // Checked first, as the engine does, so a drop that would be refused is never forced
        // through _DropData.
        if (!to._CanDropData(Godot.Vector2.Zero, payload)) return "not droppable";
        to._DropData(Godot.Vector2.Zero, payload);
        // Flashing is read after the drop, because the target sets it while dropping.
        return $"hint={hint} flash={to.Flashing}";
    }

    public string Hint() => _inventory!.Window?.HintText ?? "";

    public bool Holds(string container, int index)
        => _inventory!.Window?.Host.Find(new SlotRef(container, index))?.Item is not null;

    /// <summary>Move the grabbing ring onto a slot, as the focus event would.</summary>
    public void Focus(string container, int index)
        => _inventory!.Window?.Host.Find(new SlotRef(container, index))?.GrabFocus();

    /// <summary>
    /// Run a registered action from a slot's menu.
    ///
    /// Returns nothing because a pop-up is no seam: snapping its rows
    /// means acting one frame later, and a frame is not what a harness
    /// has.
    /// </summary>
    public void Action(string container, int index, string id)
        => _inventory!.Window?.RunAction(new SlotRef(container, index), id);

    /// <summary>
    /// Open a slot's pop-up exactly as a right click would.
    /// </summary>
    public void OpenMenu(string container, int index)
    {
        var slot = _inventory!.Window?.Host.Find(new SlotRef(container, index));
        if (slot is not null)
            slot._GuiInput(new Godot.InputEventMouseButton
            {
                ButtonIndex = Godot.MouseButton.Right,
                Pressed = true,
            });
    }

    /// <summary>Press the open question's Yes or No, as the engine would.</summary>
    public bool AnswerConfirm(bool yes)
    {
        var dialog = _inventory!.Window?.PendingConfirm;
        if (dialog is null) return false;
        (yes ? dialog.ConfirmButton : dialog.CancelButton)
            .EmitSignal(Godot.BaseButton.SignalName.Pressed);
        return true;
    }

    // ---- Party ---- //

    public string Party() => _party!.Model?.StateText() ?? "-";
    public string PartyGear() => _party!.Window?.GearText() ?? "-";

    public bool OfferInvite(string from)
    {
        // Only a run attached with Attach has the fake source; after AttachPlayed this returns
        // false.
        if (_party!.Model?.Source is not FakePartySource fake) return false;
        fake.Offer(from);
        return true;
    }

    /// <summary>
    /// -1 when the source is not the fake one.
    /// </summary>
    public int Invites() => (_party!.Model?.Source as FakePartySource)?.Invites ?? -1;
    public string Toast() => _party!.Toast?.StateText() ?? "-";

    /// <summary>Stop reading a wall clock, so a run owns its own seconds.</summary>
    public bool ManualClock()
    {
        if (_party!.Model?.Source is not FakePartySource fake) return false;
        // The closure reads the field, so each Advance is seen without setting the clock again.
        fake.Clock = () => _now;
        return true;
    }

    /// <summary>Move the scripted clock on and give Tick its frame.</summary>
    public void Advance(int ms)
    {
        // The time moves first so Tick reads it: from 1_000_000, Advance(1500) ticks at 1_001_500.
        _now += ms;
        _party!.Tick();
    }

    /// <summary>Author a member's reply: after `afterMs`, accept or decline.</summary>
    public void ScriptMember(string id, int afterMs, bool accept)
    {
        if (_party!.Model?.Source is FakePartySource fake)
            fake.Script[id] = (afterMs, accept);
    }

    public bool PressReadyCheck()
    {
        var window = _party!.Window;
        // EmitSignal ignores Disabled, so the check keeps the harness from pressing what a player
        // could not.
        if (window is null || window.ReadyCheckButton.Disabled) return false;
        window.ReadyCheckButton.EmitSignal(Godot.BaseButton.SignalName.Pressed);
        return true;
    }

    public string ReadyState() => _party!.Dialog?.StateText() ?? "closed";

    public bool Answer(bool accept)
    {
        var dialog = _party!.Dialog;
        if (dialog is null) return false;
        (accept ? dialog.AcceptButton : dialog.DeclineButton)
            .EmitSignal(Godot.BaseButton.SignalName.Pressed);
        return true;
    }

    public string HudFrame()
    {
        var hud = _party!.Hud;
        // IsVisibleInTree is false when any ancestor is hidden, not just the hud itself.
        return hud is null || !hud.IsVisibleInTree()
            ? "hidden"
            : $"rows={hud.GetChildCount()}";
    }
}
