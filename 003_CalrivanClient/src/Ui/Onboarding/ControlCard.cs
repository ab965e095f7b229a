/*
 * Builds a centred welcome card that shows the controls in a three-column grid of action, keyboard
 * key and gamepad button, and lets the player dismiss it. The constructor lays out a stack of
 * title, lead text, divider, grid, footer and a close row. It then calls Refresh once, so the grid
 * and the key-cap prompt are filled before the card is shown. Refresh rebuilds the grid from Rows,
 * which reads each action's bindings through Key and Pad, and also sets RowsText and the prompt.
 * Wear switches between a skinned page and the flat box the constructor starts with.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Hud;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.Ui.Onboarding;

/// <summary>One honest card of controls (keyboard and gamepad), on the parchment page.</summary>
public partial class ControlCard : PanelContainer
{
    private static readonly Color Muted = new(0.85f, 0.82f, 0.76f);
    private static readonly Color Gold = new("#ffd36b");

    public const float Width = 600f;

    private const int PadX = 26;
    private const int PadY = 20;

    private readonly Func<string, string> _text;
    private readonly IKeyMappingRegistry _keys;
    private readonly GridContainer _grid;
    private readonly Label _prompt;

    public ControlCard(Func<string, string> text, IKeyMappingRegistry keys)
    {
        Name = "ControlCard";
        _text = text;
        _keys = keys;
        MouseFilter = MouseFilterEnum.Ignore;
        FocusMode = FocusModeEnum.None;
        // This is the same flat box that Wear(false) restores, so the card looks the same before
        // skinning and after unskinning.
        AddThemeStyleboxOverride("panel", Box(PadX, PadY, radius: 14, alpha: .88f));
        SetAnchorsPreset(LayoutPreset.Center);
        GrowHorizontal = GrowDirection.Both;
        GrowVertical = GrowDirection.Both;
        CustomMinimumSize = new Vector2(Width, 0);

        var stack = new VBoxContainer { Name = "Stack", MouseFilter = MouseFilterEnum.Ignore };
        stack.AddThemeConstantOverride("separation", 12);
        AddChild(stack);

        var title = Text("Title", "Welcome to the vale", PadX, PlayerHud.Cream, HorizontalAlignment.Center);
        title.ThemeTypeVariation = "WindowTitle";
        stack.AddChild(title);

        var lead = Text("Lead", "A few things before you go. Monsters show their attacks before they strike, "
            + "so watch, then guard or roll.", 15, PlayerHud.Cream, HorizontalAlignment.Center);
        lead.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        stack.AddChild(lead);

        stack.AddChild(new Divider { Name = "Rule", Line = Gold with { A = 0.7f }, Brass = Gold });

        var controls = new GridContainer { Name = "Controls", Columns = 3, MouseFilter = MouseFilterEnum.Ignore };
        _grid = controls;
        _grid.AddThemeConstantOverride("h_separation", 22);
        _grid.AddThemeConstantOverride("v_separation", 5);
        stack.AddChild(_grid);

        var note = Text("Footer", "Settings, Interface shows this card again.", 13, Muted, HorizontalAlignment.Center);
        stack.AddChild(note);

        var close = new HBoxContainer { Name = "Close", Alignment = BoxContainer.AlignmentMode.Center, MouseFilter = MouseFilterEnum.Ignore };
        close.AddThemeConstantOverride("separation", 14);
        stack.AddChild(close);

        var cap = new PanelContainer { Name = "KeyCap", MouseFilter = MouseFilterEnum.Ignore, SizeFlagsVertical = SizeFlags.ShrinkCenter };
        var capBox = Box(9, 3, radius: 6, alpha: .9f);
        capBox.BorderColor = Gold;
        cap.AddThemeStyleboxOverride("panel", capBox);
        _prompt = Text("Prompt", "", 16, Gold, HorizontalAlignment.Center);
        cap.AddChild(_prompt);
        close.AddChild(cap);
        var gotIt = new Button { Name = "GotIt", Text = text("Got it"), FocusMode = FocusModeEnum.None,
            CustomMinimumSize = new Vector2(110, 34) };
        GotIt = gotIt;
        // Pressing the button raises Dismissed, and does nothing if no handler is subscribed.
        gotIt.Pressed += () => Dismissed?.Invoke();
        close.AddChild(gotIt);

        // The grid and prompt start empty, so this first fill assumes keyboard and mouse until a
        // caller passes another device.
        Refresh(InputDevice.KeyboardMouse);
    }

    /// <summary>The card is the most prominent surface on the welcome layer; it wears the parchment
    /// page whenever the layer is skinned, and reverts to the flat stone card when it is not.</summary>
    public void Wear(bool skinned)
    {
        // A null Theme lets the card fall back to the theme it inherits from its parents instead
        // of the page theme.
        Theme = skinned ? UiSkin.LoadPage() : null;
        AddThemeStyleboxOverride("panel", skinned ? UiSkin.Card(PadX, PadY) : Box(PadX, PadY, radius: 14, alpha: .88f));
    }

    public event Action? Dismissed;

    /// <summary>The focusable Got it button.</summary>
    public Button GotIt { get; }

    /// <summary>What the dismiss button draws right now.</summary>
    public string PromptText => _prompt.Text;

    /// <summary>The rows as shown, joined, for the tests.</summary>
    public string RowsText { get; private set; } = "";

    /// <summary>Refills every cell for the device; call when the device changes or a key is rebound.</summary>
    public void Refresh(InputDevice device)
    {
        // Free removes the old cells at once rather than at the end of the frame, so the grid
        // never lays out stale and new rows together, and the cells added below start in the first
        // column.
        foreach (var child in _grid.GetChildren())
            child.Free();
        // The empty corner cell and the two headers make up the first grid row. Each data row then
        // adds exactly three cells, which keeps the columns aligned.
        _grid.AddChild(Text("Head0", "", 13, Muted));
        _grid.AddChild(Text("Head1", "Keyboard", 13, Muted));
        _grid.AddChild(Text("Head2", "Gamepad", 13, Muted));
        var shown = new List<string>();
        foreach (var (action, key, pad) in Rows())
        {
            _grid.AddChild(Text("Action", action, 15, PlayerHud.Cream));
            _grid.AddChild(Text("Key", key, 15, Gold));
            _grid.AddChild(Text("Pad", pad, 15, Gold));
            // The action and pad texts pass through the translator here, as in their cells, but
            // the key name does not. Each row reads as action|key|pad, and rows are joined with
            // semicolons.
            shown.Add($"{_text(action)}|{key}|{_text(pad)}");
        }
        RowsText = string.Join(";", shown);
        // On a gamepad the prompt shows the interact button's pad label, and with no registry a
        // default binding goes to PadLabels.Of. Otherwise it shows the interact key's name.
        var prompt = device == InputDevice.Gamepad
            ? PadLabels.Of(_keys?.PadBinding("generalInteract") ?? default)
            : Key("generalInteract");
        _prompt.Text = prompt;
    }

    private IEnumerable<(string Action, string Key, string Pad)> Rows()
    {
        // Move lists four key names separated by spaces. Its gamepad column is fixed text, like
        // the later rows that name a stick or a menu path instead of reading a binding.
        yield return ("Move", string.Join(" ", Key("moveUp"), Key("moveLeft"), Key("moveDown"), Key("moveRight")), "Left stick");
        yield return ("Attack (press again to combo)", Key("combatAttack"), Pad("combatAttack"));
        yield return ("Guard (hold to block; press just as a hit lands: perfect guard)", Key("combatGuard"), Pad("combatGuard"));
        yield return ("Dodge roll", Key("combatDodge"), Pad("combatDodge"));
        yield return ("Swap weapon", Key("combatWeaponSwap"), Pad("combatWeaponSwap"));
        yield return ("Talk, open, pick up", Key("generalInteract"), Pad("generalInteract"));
        yield return ("Bag and gear", Key("interfaceInventory"), "Right stick (press)");
        // Quick slots show only the first and fourth key names joined by an en dash, standing for
        // the whole range.
        yield return ("Quick slots (food and more)", $"{Key("interfaceQuickSlot1")}–{Key("interfaceQuickSlot4")}", "D-pad");
        yield return ("Map", Key("interfaceMap"), "Start, then Map");
        yield return ("Menu", Key("generalCancel"), Pad("generalMenu"));
    }

    private string Key(string action)
    {
        // Without a registry, every key cell is empty.
        if (_keys is null)
            return "";
        var binding = _keys.KeyDisplayName(action);
        // If an action has no current key name, this falls back to the display name of its fixed
        // binding, so the cell is not left blank.
        return binding.Length > 0 ? binding : _keys.KeyDisplayName(_keys.FixedBinding(action));
    }

    /// <summary>
    /// Without a registry, every pad cell is empty.
    /// </summary>
    private string Pad(string action) => _keys is null ? "" : PadLabels.Of(_keys.PadBinding(action));

    internal static StyleBoxFlat Box(int padX, int padY, int radius, float alpha)
    {
        // The plate colour keeps its hue but takes the given alpha. A one-pixel edge and matching
        // left/right and top/bottom margins give the padding passed in.
        var box = new StyleBoxFlat
        {
            BgColor = PlayerHud.Plate with { A = alpha },
            BorderColor = PlayerHud.PlateEdge,
        };
        box.SetBorderWidthAll(1);
        box.SetCornerRadiusAll(radius);
        box.ContentMarginLeft = box.ContentMarginRight = padX;
        box.ContentMarginTop = box.ContentMarginBottom = padY;

        return box;
    }

    private Label Text(string name, string text, int size, Color colour, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var label = new Label
        {
            Name = name,
            Text = text.Length > 0 ? _text(text) : "",
            HorizontalAlignment = align,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        label.AddThemeColorOverride("font_color", colour);
        label.AddThemeFontSizeOverride("font_size", size);
        PlayerHud.Outlined(label, 3);
        return label;
    }
}
