using System;
using System.Globalization;
using Godot;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.Ui.Items;

/// <summary>
/// One cell. Holds no item state: every frame it asks the host for the item at its address, so a
/// move, a server correction, or a dying item elsewhere can never leave a slot drawing stale.
///
/// Enter or Space uses the cursor's verb on the keyboard, right-click or the context binding asks
/// the host for the item's menu, and a drop onto the slot moves the dragged item here.
/// </summary>
public partial class ItemSlot : Control
{
    public const string DragKey = "hg_item_slot";
    public const float DefaultSize = 52f;
    private const double FlashSeconds = 0.45;

    private readonly SlotHost _host;
    private double _flash;
    /// <summary>
    /// Drawn as a translucent fill. It is reset on drop, on mouse exit and at drag end.
    /// </summary>
    private int _dropHint;   // -1 invalid, 0 none, 1 valid
    private bool _dimmed;

    public ItemSlot(SlotHost host, SlotRef slot)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        Slot = slot;
        Name = $"Slot_{slot.Container}_{slot.Index}";
        FocusMode = FocusModeEnum.All;
        CustomMinimumSize = new Vector2(DefaultSize, DefaultSize);
        MouseFilter = MouseFilterEnum.Stop;
        _host.Add(this);
        MouseEntered += () =>
        {
            _host.NotifyInspected(this);
        };
        MouseExited += () =>
        {
            ClearDropHint();
            // A focused slot stays inspected when the pointer leaves. Only losing focus clears it.
            if (!HasFocus())
            {
                _host.NotifyInspected(null);
            }
        };
        FocusEntered += () =>
        {
            _host.NotifyInspected(this);
            QueueRedraw();
        };
        FocusExited += () =>
        {
            _host.NotifyInspected(null);
            QueueRedraw();
        };
    }

    public SlotRef Slot { get; }
    public ItemView? Item => _host.Model.At(Slot);
    public bool Flashing => _flash > 0;
    public bool Carried => _host.Cursor.From == Slot;

    /// <summary>
    /// Greyed out by the owning panel: a scrim is drawn over the slot while this is on.
    /// </summary>
    public bool Dimmed
    {
        get => _dimmed;
        set
        {
            // An unchanged value returns early without a redraw.
            if (_dimmed == value)
            {
                return;
            }
            _dimmed = value;
            QueueRedraw();
        }
    }

    public void Refresh() => QueueRedraw();

    /// <summary>
    /// The slot caches nothing about its item, but it does keep transient state of its own: the
    /// rejection flash and the drop hint. This drops both and redraws.
    /// </summary>
    public void ResetTransient()
    {
        // Nothing to reset. Returning early skips a redraw and leaves processing as it is.
        if (_flash <= 0 && _dropHint == 0)
        {
            return;
        }
        _flash = 0;
        _dropHint = 0;
        SetProcess(false);
        QueueRedraw();
    }

    public void FlashRejected()
    {
        _flash = FlashSeconds;
        SetProcess(true);
        QueueRedraw();
    }

    /// <summary>
    /// Processing runs only while a flash fades. FlashRejected turns it on and the fade turns it
    /// off.
    /// </summary>
    public override void _Ready() => SetProcess(false);

    public override void _Process(double delta)
    {
        // Clamped at zero so the flash alpha, _flash / FlashSeconds, never goes negative. For
        // example, 0.15 s into the flash the alpha is 0.30 / 0.45 ≈ 0.67.
        _flash = Math.Max(0, _flash - delta);
        if (_flash <= 0)
        {
            SetProcess(false);
        }
        // Also redraws on the frame the flash hits zero, so the last faded outline is cleared.
        QueueRedraw();
    }

    /// <summary>
    /// Undoes the host.Add made in the constructor.
    /// </summary>
    public override void _ExitTree() => _host.Remove(this);

    // --- drag source -----------------------------------------------------

    public override Variant _GetDragData(Vector2 atPosition)
    {
        ItemView? item = Item;
        if (item == null)
        {
            return default;
        }
        // Shift halves the stack by integer division, so 7 drags 3 and 5 drags 2. A count of 0
        // means the whole stack, which is why a single item never splits: 1 / 2 would be 0 and
        // would read as "all".
        int count = Input.IsKeyPressed(Key.Shift) && item.Count > 1 ? item.Count / 2 : 0;
        if (GetViewport().GuiIsDragging())
        {
            SetDragPreview(DragPreview(item, count));
        }
        return DragData(Slot, count);
    }

    // --- drop target -----------------------------------------------------

    public override bool _CanDropData(Vector2 atPosition, Variant data)
    {
        if (!TryReadDrag(data, out SlotRef from, out _))
        {
            return false;
        }
        // Hovering the slot the drag started from shows as valid, so the carried cell is not
        // tinted red under the cursor.
        int hint = from == Slot || _host.Model.CanPlace(from, Slot) ? 1 : -1;
        if (hint != _dropHint)
        {
            _dropHint = hint;
            QueueRedraw();
        }
        // A readable packet is accepted even when placement is refused, so the drop still reaches
        // _DropData and the host's Move. The red hint is only a warning, not a block.
        return true;
    }

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        ClearDropHint();
        if (!TryReadDrag(data, out SlotRef from, out int count))
        {
            return;
        }
        // Dropping onto the origin is a no-op, so it never reaches the host as a move.
        if (from == Slot)
        {
            return;
        }
        _host.Move(from, this, count);
    }

    public override void _Notification(int what)
    {
        // A drag shows the drop targets' hints. It ends when the button comes up, off in the
        // void as often as on a slot, so the drag-end notification is the only certain time to
        // drop the hint back to none.
        if (what == (int)NotificationDragEnd)
        {
            ClearDropHint();
        }
    }

    public static Godot.Collections.Dictionary DragData(SlotRef from, int count) => new()
    {
        [DragKey] = from.Container,
        ["index"] = from.Index,
        ["count"] = count,
    };

    /// <summary>Reads a drag packet written by <see cref="DragData"/>.</summary>
    public static bool TryReadDrag(Variant data, out SlotRef from, out int count)
    {
        from = default;
        count = 0;
        if (data.VariantType != Variant.Type.Dictionary)
        {
            return false;
        }
        Godot.Collections.Dictionary dict = data.AsGodotDictionary();
        if (!dict.TryGetValue(DragKey, out Variant container) || !dict.TryGetValue("index", out Variant index))
        {
            return false;
        }
        // The packet carries only an address, never the item. The drop re-reads whatever the host
        // holds there at that moment.
        from = new SlotRef(container.AsString(), index.AsInt32());
        // A packet without "count" moves the whole stack, the same as a count of 0.
        count = dict.TryGetValue("count", out Variant c) ? c.AsInt32() : 0;
        return true;
    }

    private static Label DragPreview(ItemView item, int count)
    {
        var preview = new Label { Text = count > 0 ? $"x{count}" : item.Count > 1 ? $"x{item.Count}" : "*" };
        preview.Modulate = new Color(1f, 1f, 1f, 0.85f);
        return preview;
    }

    private void ClearDropHint()
    {
        if (_dropHint == 0)
        {
            return;
        }
        _dropHint = 0;
        QueueRedraw();
    }

    // --- input -----------------------------------------------------------

    public override void _GuiInput(InputEvent @event)
    {
        // Right-click is checked first and accepted, so it does not also reach the drag or accept
        // handling.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true })
        {
            _host.RequestContext(this);
            AcceptEvent();
            return;
        }
        if (IsContextEvent(@event))
        {
            _host.RequestContext(this);
            AcceptEvent();
            return;
        }
        // A press only, no echo, no release: holding Enter must not pick the carried item up and
        // set it straight back down.
        if (@event.IsActionPressed("ui_accept"))
        {
            // Shift is passed as a modifier to the cursor's verb, the same key that halves a mouse
            // drag.
            _host.Cursor.Activate(this, Input.IsKeyPressed(Key.Shift));
            AcceptEvent();
        }
    }

    /// <summary>
    /// The keyboard and pad reading of "open this item's menu": the pad's X button, Shift+F10 or
    /// the Menu key. Static so it can be checked without a slot.
    /// </summary>
    public static bool IsContextEvent(InputEvent? @event) => @event switch
    {
        InputEventJoypadButton { ButtonIndex: JoyButton.X, Pressed: true } => true,
        InputEventKey { Pressed: true, Echo: false, Keycode: Key.F10, ShiftPressed: true } => true,
        InputEventKey { Pressed: true, Echo: false, Keycode: Key.Menu } => true,
        _ => false,
    };

    // --- drawing -----------------------------------------------------------

    public override void _Draw()
    {
        var rect = new Rect2(Vector2.Zero, Size);
        ItemView? item = Item;

        DrawWell(rect.Grow(-1), item?.Rarity == ItemRarity.Fine);

        bool substituted = false;
        Texture2D? icon = item == null ? null
            : _host.Icons?.For(item, (int)Size.Y, out substituted);
        if (item != null && icon != null)
        {
            DrawTextureRect(icon, rect.Grow(-4), false,
                substituted ? new Color(1, 1, 1, 0.55f) : Colors.White);
            DrawCount(item);
            DrawPips(item);
        }
        else if (item != null)
        {
            // No art: a plate per kind with the item's own initial, so the board never reads as
            // blank squares.
            Rect2 plate = rect.Grow(-7);
            DrawBox(plate, PlateColour(item).Lerp(Token("paper", Colors.DimGray), 0.45f), 5);
            Font font = GetThemeDefaultFont();
            string initial = Initial(item);
            // At the default 52 px the initial is 21 px, and its baseline sits at 62% of the
            // height, about 32 px.
            int size = (int)(Size.Y * 0.42f);
            Color ink = Token("ink", Colors.White);
            float width = font.GetStringSize(initial, HorizontalAlignment.Left, -1, size).X;
            DrawString(font, new Vector2((Size.X - width) / 2, Size.Y * 0.62f),
                initial, HorizontalAlignment.Left, -1, size, ink);
            DrawCount(item);
            DrawPips(item);
        }
        else
        {
            // Empty: the slot's label, over its silhouette art where there is one.
            string? label = _host.Model.EmptyLabel(Slot);
            if (label is { Length: > 0 })
            {
                Font font = GetThemeDefaultFont();
                string text = _host.Text.Get(label);
                // At 52 px, 0.18 gives 9.36, which becomes 9, so smaller slots stay at the 9 px
                // floor.
                int size = Math.Max(9, (int)(Size.Y * 0.18f));
                // A "slot." label may name silhouette art; the ghost is that art at low alpha with
                // the label along the bottom, or the label alone in the middle where there is none.
                Texture2D? silhouette = label.StartsWith("slot.", StringComparison.Ordinal)
                    ? _host.Icons?.ForSlot(label["slot.".Length..], (int)Size.Y) : null;
                if (silhouette != null)
                {
                    DrawTextureRect(silhouette, rect.Grow(-8), false,
                        Token("on-slot", Colors.Gray) with { A = 0.3f });
                    DrawString(font, new Vector2(3, Size.Y - 5), text, HorizontalAlignment.Center,
                        Size.X - 6, size, Token("on-slot", Colors.Gray) with { A = 0.6f });
                }
                else
                {
                    DrawString(font, new Vector2(3, Size.Y / 2 + size / 3f), text,
                        HorizontalAlignment.Center, Size.X - 6, size, Token("on-slot", Colors.Gray) with { A = 0.6f });
                }
            }
        }

        // Frame by rarity.
        Color frame = item == null ? Token("wood-line", Colors.DimGray) : RarityColour(item.Rarity);
        DrawBoxOutline(rect.Grow(-1), frame, item == null ? 1 : 2, 6);
        if (item?.Rarity == ItemRarity.Fine)
        {
            // The Fine mark is a shape, not just a frame colour: a diamond in the corner.
            DrawFineDiamond(frame);
        }

        if (_dimmed)
        {
            // The token's own alpha is overridden to 0.6. The carried scrim below keeps the token
            // alpha.
            DrawBox(rect.Grow(-1), Token("scrim", new Color(0, 0, 0, 0.5f)) with { A = 0.6f }, 6);
        }
        if (Carried)
        {
            DrawBox(rect.Grow(-1), Token("scrim", new Color(0, 0, 0, 0.5f)), 6);
            DrawBoxOutline(rect.Grow(-1), Token("accent", Colors.Gold), 2, 6);
        }
        if (_dropHint != 0)
        {
            DrawBox(rect.Grow(-1), Token(_dropHint > 0 ? "ghost-valid" : "ghost-invalid", Colors.Transparent) with { A = 0.45f }, 6);
        }
        if (_flash > 0)
        {
            Color bad = Token("bad", Colors.Red);
            DrawBoxOutline(rect.Grow(-1), bad with { A = (float)(_flash / FlashSeconds) }, 3, 6);
        }
        if (HasFocus())
        {
            // Grown outward by 2, so the ring sits outside the cell instead of covering the frame.
            DrawBoxOutline(rect.Grow(2), Token("focus-ring", Colors.Gold), 2, 8);
        }
    }

    private void DrawFineDiamond(Color colour)
    {
        // At 52 px the half-diagonal is 3.64. The centre is inset d + 4 from the top-right corner,
        // so the diamond stays inside the frame.
        float d = Math.Max(3, Size.X * 0.07f);
        var c = new Vector2(Size.X - d - 4, d + 4);
        Vector2[] diamond = [c + new Vector2(0, -d), c + new Vector2(d, 0), c + new Vector2(0, d), c + new Vector2(-d, 0)];
        DrawColoredPolygon(diamond, colour);
        DrawPolyline([diamond[0], diamond[1], diamond[2], diamond[3], diamond[0]],
            Token("slot-well-fine", Colors.Black), 1f);
    }

    private void DrawCount(ItemView item)
    {
        // A single item shows no number.
        if (item.Count <= 1)
        {
            return;
        }
        Font font = GetThemeDefaultFont();
        string text = item.Count.ToString(CultureInfo.InvariantCulture);
        // At 52 px the count text is 13 px, with a 10 px floor.
        int size = Math.Max(10, (int)(Size.Y * 0.26f));
        float width = font.GetStringSize(text, HorizontalAlignment.Left, -1, size).X;
        var pos = new Vector2(Size.X - width - 5, Size.Y - 6);
        DrawStringOutline(font, pos, text, HorizontalAlignment.Left, -1, size, 4, Token("slot-well", Colors.Black));
        DrawString(font, pos, text, HorizontalAlignment.Left, -1, size, Token("on-slot", Colors.White));
    }

    private void DrawPips(ItemView item)
    {
        if (!item.Damaged)
        {
            return;
        }
        // At 52 px a pip is 4.42 wide with a 2 px gap, since 1.55 is raised to the minimum. Five
        // pips then span about 30 px from x = 6.
        float pipWidth = Math.Max(4, Size.X * 0.085f);
        float height = Math.Max(3, Size.Y * 0.06f);
        float gap = Math.Max(2, pipWidth * 0.35f);
        float x = 6;
        float y = Size.Y - height - 6;
        int remaining = item.Pips;
        // One or no remaining pip switches the filled colour to gold as a last-wear cue.
        Color filled = remaining <= 1 ? Token("quest-gold", new Color(0.965f, 0.76f, 0.165f, 1)) : Token("ink", new Color(0.85f, 0.8f, 0.7f, 1));
        Color empty = Token("paper", new Color(0.29f, 0.25f, 0.22f, 1));
        // Always five pips. Those with index below Pips are filled, so a value above 5 fills all
        // five.
        for (int i = 0; i < 5; i++)
        {
            var pip = new Rect2(x + i * (pipWidth + gap), y, pipWidth, height);
            DrawRect(pip.Grow(1), Token("paper-sunken", Colors.Black), true);
            DrawRect(pip, i < remaining ? filled : empty, true);
        }
    }

    /// <summary>Rarity frame colour from the token table.</summary>
    public Color RarityColour(ItemRarity rarity)
    {
        if (rarity == ItemRarity.Fine)
        {
            return Token("rarity-fine", Colors.SeaGreen);
        }
        return Token("wood-line", Colors.Gray);
    }

    /// <summary>A sunken well: darker than paper, with the two-ply top-shadow depth cue.</summary>
    private void DrawWell(Rect2 rect, bool fine)
    {
        Color fill = Token(fine ? "slot-well-fine" : "slot-well", new Color(0.14f, 0.12f, 0.1f, 1));
        // A worn skin draws its own well and skips the inner shadow and edge below.
        if (UiSkin.Worn(this))
        {
            DrawStyleBox(UiSkin.Well(fill), rect);
            return;
        }
        DrawBox(rect, fill, 6);
        var inner = new StyleBoxFlat { DrawCenter = false, BorderBlend = true, BorderColor = new Color(0, 0, 0, 0.4f) };
        // At 52 px the top shadow is 3 px deep, with a 2 px minimum.
        inner.BorderWidthTop = Math.Max(2, (int)(Size.Y * 0.06f));
        inner.SetCornerRadiusAll(6);
        DrawStyleBox(inner, rect);
        var edge = new StyleBoxFlat { DrawCenter = false, BorderColor = new Color(1, 1, 1, 0.07f), BorderWidthBottom = 1 };
        edge.SetCornerRadiusAll(6);
        DrawStyleBox(edge, rect);
    }

    private Color PlateColour(ItemView item) => item.Kind switch
    {
        ItemKind.Gear => Token("wood-line", Colors.SaddleBrown),
        ItemKind.Consumable => Token("bad-soft", Colors.IndianRed),
        ItemKind.Key => Token("quest-gold", Colors.Goldenrod),
        _ => Token("good-soft", Colors.DarkOliveGreen),
    };

    private string Initial(ItemView item)
    {
        string name = _host.Text.Get(item.NameKey);
        // An empty translated name shows "?". Otherwise the first UTF-16 character is taken and
        // upper-cased invariantly.
        return name.Length == 0 ? "?" : name[..1].ToUpperInvariant();
    }

    public Color Token(string token, Color fallback)
    {
        // Token names use hyphens, but theme keys under "Tokens" use underscores, so "on-slot" is
        // looked up as "on_slot". A missing key falls back to the given colour.
        string key = token.Replace('-', '_');
        return HasThemeColor(key, "Tokens") ? GetThemeColor(key, "Tokens") : fallback;
    }

    private void DrawBox(Rect2 rect, Color colour, int radius)
    {
        var box = new StyleBoxFlat { BgColor = colour };
        box.SetCornerRadiusAll(radius);
        DrawStyleBox(box, rect);
    }

    private void DrawBoxOutline(Rect2 rect, Color colour, int width, int radius)
    {
        var box = new StyleBoxFlat { DrawCenter = false, BorderColor = colour };
        box.SetBorderWidthAll(width);
        box.SetCornerRadiusAll(radius);
        DrawStyleBox(box, rect);
    }
}
