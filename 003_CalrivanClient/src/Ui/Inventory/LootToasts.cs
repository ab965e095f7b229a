/*
 * Shows a small stack of loot notices on screen. Each frame, `_Process` drains every pending
 * `LootGrantedPacket` from the `take` delegate. It forwards each packet to `LootFeed`, converts it
 * to a `LootToast` through the item catalog and pushes a built view for it. It then ages every
 * toast, fades and frees expired ones, and calls `Place` to position the stack. `Place` puts the
 * stack at the bottom-right corner, but moves it beside or docks it into a banner when the `Avoid`
 * callback reports a screen area it would overlap.
 */
using Godot;
using GodotArr = Godot.Collections.Array;
using GodotDict = Godot.Collections.Dictionary;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Net.Views;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.UiShell.Theme;
using Calrivan.World.Ports;
using Calrivan.Protocol;
using System;
using System.Collections.Generic;
using ItemRarity = Calrivan.Client.Ui.Items.ItemRarity;

namespace Calrivan.Client.Ui.Inventory
{
    public readonly record struct LootToast(
        string NameKey, int Count, ItemRarity Rarity,
        string SourceKey, bool InBag, long SellSilver = 0, bool Masterwork = false)
    {
        /// <summary>
        /// Masterwork outranks rarity, so a Fine masterwork grades as Masterwork; anything neither
        /// Fine nor masterwork is Common.
        /// </summary>
        public LootGrade Grade =>
            Masterwork ? LootGrade.Masterwork
            : Rarity == ItemRarity.Fine ? LootGrade.Fine
            : LootGrade.Common;
    }

    public partial class LootToasts : VBoxContainer
    {
        public const int MaxShown = 4;
        public const double ShownSeconds = 4.0;

        private const float Margin = 24f;
        private const float BottomGap = 180f;

        private readonly ILocalizer _text;
        private readonly ItemCatalog _catalog;
        private readonly Func<LootGrantedPacket?> _take;
        private readonly Action _tick;
        /// <summary>
        /// Ordered oldest first, matching child order because `AddChild` appends; ttl is the
        /// seconds left before the view is freed.
        /// </summary>
        private readonly List<(Control view, LootToast toast, double ttl)> _shown = new();

        /// <summary>
        /// Supplies a screen rectangle to keep clear and a banner to dock into; a null callback or
        /// null result leaves the stack in the corner.
        /// </summary>
        public Func<(Rect2 screen, Rect2 banner)?>? Avoid { get; set; }

        /// <summary>
        /// Records the last choice made by `Place`: "corner", "beside" or "docked".
        /// </summary>
        public string Placement { get; private set; } = "corner";

        public LootToasts(ILocalizer text, ItemCatalog catalog,
            Func<LootGrantedPacket?> take, Action? tick = null)
        {
            _text = text;
            _catalog = catalog;
            _take = take;
            // A no-op default lets `_Process` call the hook unconditionally.
            _tick = tick ?? (() => { });
            Name = "LootToasts";
            MouseFilter = MouseFilterEnum.Ignore;
            // Packs children to the bottom, so the newest toast sits lowest and the stack grows
            // upward.
            Alignment = AlignmentMode.End;
            AddThemeConstantOverride("separation", 6);
        }

        public IReadOnlyList<LootToast> Shown => _shown.ConvertAll(s => s.toast);

        public string StateText()
        {
            // An empty stack reports "none"; otherwise one entry per toast, oldest first, joined
            // by "; ".
            if (_shown.Count == 0) return "none";
            var parts = new List<string>();
            foreach (var s in _shown)
            {
                var t = s.toast;
                parts.Add(
                    $"{_text.Get(t.NameKey)} x{t.Count} " +
                    $"{t.Grade.ToString().ToLowerInvariant()} from {_text.Get(t.SourceKey)} " +
                    $"{(t.InBag ? "bag" : "pile")} sells={t.SellSilver}");
            }
            return String.Join("; ", parts);
        }

        public override void _Process(double delta)
        {
            _tick();
            // Drains every packet available this frame; a burst larger than `MaxShown` leaves only
            // the last four on screen.
            while (_take() is { } p)
            {
                LootFeed.Push(in p);
                Push(ToastOf(p));
            }
            // Walks backwards so `RemoveAt` does not shift entries not yet visited.
            for (var i = _shown.Count - 1; i >= 0; i--)
            {
                var (view, toast, ttl) = _shown[i];
                ttl -= delta;
                if (ttl <= 0)
                {
                    view.QueueFree();
                    _shown.RemoveAt(i);
                    continue;
                }
                // Alpha is min(1, ttl / 0.4), so a toast stays opaque until its last 0.4 s; at ttl
                // 0.2 it is half transparent.
                view.Modulate = new Color(1, 1, 1, (float)Math.Min(1.0, ttl / 0.4));
                // The tuple is a value, so the reduced ttl must be written back into the list.
                _shown[i] = (view, toast, ttl);
            }
            Place();
        }

        public void Place()
        {
            // Makes every toast visible again before measuring, undoing any trimming from an
            // earlier docked layout.
            ShowNewest(float.MaxValue);
            var size = GetCombinedMinimumSize();
            var view = GetViewportRect().Size;
            // For a 1920x1080 viewport and a 300x200 stack, the corner is (1920-24-300,
            // 1080-180-200) = (1596, 700).
            var corner = new Vector2(view.X - Margin - size.X,
                view.Y - BottomGap - size.Y);
            var spot = corner;
            Placement = "corner";
            var candidates = Avoid?.Invoke();
            // A zero width, as with no toasts, skips avoidance entirely.
            if (candidates is { } clear && size.X > 0)
            {
                var screen = clear.Item1;
                var banner = clear.Item2;
                var taken = new Rect2(corner, size);
                if (taken.Intersects(screen))
                {
                    // Moves beside only if the area left of the screen rectangle is at least the
                    // stack width plus 48 px; the stack then sits 24 px left of it at the corner
                    // height.
                    if (screen.Position.X >= size.X + 48f)
                    {
                        spot = new Vector2(screen.Position.X - Margin - size.X, corner.Y);
                        Placement = "beside";
                    }
                    else
                    {
                        // Otherwise trims the stack to the banner height and re-measures it, then
                        // centres it horizontally with its bottom on the banner's bottom edge.
                        ShowNewest(banner.Size.Y);
                        size = GetCombinedMinimumSize();
                        spot = new Vector2(banner.Position.X + (banner.Size.X - size.X) / 2f,
                            banner.End.Y - size.Y);
                        Placement = "docked";
                    }
                }
            }
            Position = spot;
            Size = size;
        }

        private void ShowNewest(float height)
        {
            var used = 0f;
            var gap = GetThemeConstant("separation");
            var fits = true;
            // Walks newest to oldest. The newest is always shown, even if taller than `height`,
            // and once one toast fails to fit, every older one is hidden. With 50 px toasts, a gap
            // of 6 and a height of 110, two fit (106) and the third (162) is hidden.
            for (var i = _shown.Count - 1; i >= 0; i--)
            {
                var v = _shown[i].view;
                var need = v.GetCombinedMinimumSize().Y;
                var so = used == 0f ? need : used + gap + need;
                fits = fits && (used == 0f || so <= height);
                v.Visible = fits;
                if (fits) used = so;
            }
        }

        public LootToast ToastOf(LootGrantedPacket p)
        {
            var look = LootLook.Shared;
            // The sell value is zero when the definition is unknown or not sellable, which leaves
            // out the "Sells" line in `Build`.
            var sell = _catalog.TryGet(p.Item.Def, out var def) && def.Sellable
                ? look.SellValue(def.BaseValue, p.Item.Count)
                : 0L;
            return new LootToast(
                _catalog.NameKeyOf(p.Item.Def), p.Item.Count,
                p.Rarity == 1 ? ItemRarity.Fine : ItemRarity.Common,
                _catalog.SourceKeyOf(p.Source), p.InBag, sell,
                look.GradeOf(in p) == LootGrade.Masterwork);
        }

        /// <summary>
        /// Pushes three fixed toasts: a stack of three, a single Fine item, and a Fine masterwork
        /// that went to a pile.
        /// </summary>
        public void PreviewSamples()
        {
            Push(new LootToast("item.tardale.rootwolf_pelt", 3, ItemRarity.Common,
                "monster.tardale.root_wolf", true, 3));
            Push(new LootToast("item.tardale.cellar_cowl", 1, ItemRarity.Fine,
                "monster.tardale.tar_sow", true, 40));
            Push(new LootToast("item.base.chest_mail", 1, ItemRarity.Fine,
                "monster.tardale.tar_sow", false, 22, true));
        }

        /// <summary>
        /// Uses 100 silver per gold: 250 gives 2 gold 50 silver, 300 gives 2 gold only, and 45
        /// gives 45 silver.
        /// </summary>
        public string CoinText(long silver)
        {
            var gold = silver / 100;
            var rest = silver % 100;
            if (gold == 0) return _text.Get("ui.coins.silver", rest);
            if (rest == 0) return _text.Get("ui.coins.gold", gold);
            return _text.Get("ui.coins.gold_silver", gold, rest);
        }

        public void Push(LootToast toast)
        {
            // At the cap, the oldest toast is freed before the new one is added, so the count
            // never exceeds `MaxShown`.
            if (_shown.Count == MaxShown)
            {
                _shown[0].view.QueueFree();
                _shown.RemoveAt(0);
            }
            var view = Build(toast);
            AddChild(view);
            _shown.Add((view, toast, ShownSeconds));
        }

        private Control Build(LootToast t)
        {
            var look = LootLook.Shared.Look(t.Grade);
            var colour = look.Colour;
            var frame = new PanelContainer { Name = "Toast", MouseFilter = MouseFilterEnum.Ignore };
            frame.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(0.16f, 0.12f, 0.10f, 0.92f),
                BorderColor = colour,
                BorderWidthLeft = 4, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6,
                CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 12, ContentMarginRight = 14,
                ContentMarginTop = 6, ContentMarginBottom = 6,
            });
            var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            row.AddThemeConstantOverride("separation", 10);
            frame.AddChild(row);
            // With the skin active, the flat style is replaced by a card, and a 4 px strip in the
            // grade colour stands in for the thick left border.
            if (UiSkin.Worn(this) || UiSkin.Active)
            {
                frame.AddThemeStyleboxOverride("panel", UiSkin.Card(12, 6));
                row.AddChild(new ColorRect
                {
                    Color = colour, CustomMinimumSize = new Vector2(4, 0),
                    MouseFilter = MouseFilterEnum.Ignore,
                });
            }
            var icon = ItemIconAtlas.Shipped.RectFor(t.NameKey, 40f);
            // Items without an atlas icon get a text-only row.
            if (icon is not null) row.AddChild(icon);
            var words = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
            words.AddThemeConstantOverride("separation", 0);
            row.AddChild(words);
            var name = new Label
            {
                Name = "Item",
                Text = t.Count > 1
                    ? _text.Get("ui.loot.item_count", _text.Get(t.NameKey), t.Count)
                    : _text.Get(t.NameKey),
            };
            name.AddThemeColorOverride("font_color", colour);
            words.AddChild(name);
            // Bag loot names its source; pile loot shows a fixed pile message instead.
            var source = t.InBag
                ? _text.Get("ui.loot.from", _text.Get(t.SourceKey))
                : _text.Get("ui.loot.pile");
            words.AddChild(new Label { Name = "Source", Text = source,
                ThemeTypeVariation = "LabelMuted" });
            if (t.SellSilver > 0)
                words.AddChild(new Label { Name = "Sells",
                    Text = _text.Get("ui.loot.sells_for", CoinText(t.SellSilver)),
                    ThemeTypeVariation = "LabelMuted" });
            return frame;
        }
    }
}
