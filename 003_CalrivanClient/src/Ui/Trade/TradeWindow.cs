/*
 * Builds and keeps current the face-to-face trade panel: a heading line, two columns (own silver,
 * offer and bag on the left; the partner's silver and lines on the right), a status line, action
 * buttons that depend on the stage, and an input hint. Every change from Model.Source arrives
 * through Sync. Sync picks the buttons for the stage, refills the columns through three KeyedRows
 * lists and puts focus back on the same or a nearby button. Coin steps and row presses go out at
 * once through Model.Source.Offer. A local silver draft is held until the server reports the same
 * amount.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.Ui.Inventory;
using Calrivan.Client.Ui.Items;
using Calrivan.Client.UiShell.Reactive;
using Calrivan.Client.UiShell.Windows;
using Calrivan.Client.Ui.Trade.Model;
using Calrivan.Client.Ui.Vendor;
using Calrivan.Client.Ui.Vendor.Model;
using Math = System.Math;

namespace Calrivan.Client.Ui.Trade
{
    /// <summary>
    /// Face to face. Offers on the left, what the other side put forward on the right,
    /// and what is left to put forward along the bottom. Choosing an item sends it straight
    /// away, so both sides read the same offer. Silver steps both ways in round amounts — there
    /// is no keyboard for an amount.
    /// </summary>
    public partial class TradeWindow : WindowContent
    {
        /// <summary>
        /// Width of each column, of the bag scroll and of every own row; the bag scroll adds one
        /// spacing unit on top of it.
        /// </summary>
        const float ColumnWidth = 300;
        /// <summary>
        /// Height of one own row; partner lines use this minus one spacing unit, and the bag
        /// scroll's height is derived from it.
        /// </summary>
        const float RowHeight = 46;
        const float IconSize = 34;
        /// <summary>
        /// Rows the bag scroll shows before it scrolls: its height is 4 × 46 = 184 plus spacing.
        /// </summary>
        const int BagRowsShown = 4;
        const int ValueFontSize = 13;

        /// <summary>
        /// Negatives come first, then positives. BuildOwnSide puts the silver readout where the
        /// sign turns, so the row reads −1 g, −10 s, −1 s, silver, +1 s, +10 s, +1 g. Button names
        /// come from these values, and LinkColumn looks up CoinsPlus1, so a step of 1 has to stay.
        /// </summary>
        static readonly long[] CoinSteps = { -100, -10, -1, 1, 10, 100 };

        readonly ILocalizer _text;
        readonly IActiveInput _input;
        readonly ItemCatalog _items;
        readonly ItemIconAtlas _icons;
        readonly VendorCatalog _vendors;

        readonly Label _line;
        readonly HBoxContainer _actions;
        readonly HBoxContainer _body;
        readonly Label _status;
        readonly Label _hint;
        readonly Label _ownHeading;
        readonly Label _theirHeading;
        readonly CoinView _myCoins;
        readonly CoinView _theirCoins;
        readonly Label _nothing;
        readonly Label _mineValue;
        readonly Label _theirValue;
        readonly Button[] _coinButtons;
        readonly KeyedRows<TradeLine, ItemRow> _mine;
        readonly KeyedRows<TradeLine, ItemRow> _bag;
        readonly KeyedRows<TradeLine, HBoxContainer> _theirs;
        readonly Button _request;
        readonly Button _cancel;
        readonly Button _decline;
        readonly Button _accept;
        readonly Button _confirm;
        readonly Button _leave;

        /// <summary>Silver offered, while it is still being typed through the arrows.</summary>
        long? _coinDraft;
        /// <summary>
        /// True only between OnShown and OnClosed; FocusFirst and the focus restore in Sync do
        /// nothing while it is false.
        /// </summary>
        bool _shown;

        /// <summary>
        /// Missing item and vendor catalogs fall back to the shipped ones. A missing icon atlas
        /// leaves every row and partner line without an icon, because both fill methods call it
        /// through a null check.
        /// </summary>
        public TradeWindow(TradeModel model, ILocalizer text, IActiveInput input, ItemCatalog items = null,
            ItemIconAtlas icons = null, VendorCatalog vendors = null)
        {
            Model = model;
            _text = text;
            _input = input;
            _items = items ?? ItemCatalog.Shipped;
            _icons = icons;
            _vendors = vendors ?? VendorCatalog.Shipped;
            Name = "TradeWindow";

            _line = new Label { Name = "Line", ThemeTypeVariation = "Heading" };
            _body = new HBoxContainer { Name = "Body" };
            _body.AddThemeConstantOverride("separation", Spacing.Default(4));
            _actions = new HBoxContainer { Name = "Actions" };
            _actions.AddThemeConstantOverride("separation", Spacing.Default(2));
            _status = new Label { Name = "Status", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };
            _hint = new Label { Name = "Hint", ThemeTypeVariation = "LabelMuted", AutowrapMode = TextServer.AutowrapMode.WordSmart, CustomMinimumSize = new Vector2(1, 0) };
            _ownHeading = new Label { Name = "OwnHeading", ThemeTypeVariation = "SectionHead" };
            _theirHeading = new Label { Name = "TheirHeading", ThemeTypeVariation = "SectionHead" };
            _myCoins = new CoinView(16) { Name = "MyCoins" };
            _theirCoins = new CoinView(16) { Name = "TheirCoins" };
            _nothing = new Label { Name = "Nothing", ThemeTypeVariation = "LabelMuted" };
            _mineValue = ValueLabel("MineValue");
            _theirValue = ValueLabel("TheirValue");
            _coinButtons = new Button[CoinSteps.Length];

            // The own column holds the silver, the offer and then the bag beneath it.
            _mine = new KeyedRows<TradeLine, ItemRow>(BuildOwnSide(), SlotKey,
                l => NewStackRow("Mine_", l.Slot, true), FillStackRow);
            // Has to come after the own side is built, because BuildBag looks up the OwnSide
            // column by name and appends the bag scroll to it.
            _bag = new KeyedRows<TradeLine, ItemRow>(BuildBag(), SlotKey,
                l => NewStackRow("Bag_", l.Slot, false), FillStackRow);
            _theirs = new KeyedRows<TradeLine, HBoxContainer>(BuildTheirSide(), SlotKey,
                l => NewTheirLine(l.Slot), FillTheirLine);

            // Every action button starts hidden and Sync shows those that fit the stage. Cancel
            // and Leave both call Cancel: one while a request is pending, the other inside an open
            // trade.
            _request = AddAction("Request", "ui.trade.request", () => Model.Source.RequestNearest());
            _cancel = AddAction("Cancel", "ui.trade.cancel", () => Model.Source.Cancel(), true);
            _decline = AddAction("Decline", "ui.trade.decline", () => Model.Source.Answer(false), true);
            _accept = AddAction("Accept", "ui.trade.accept", () => Model.Source.Answer(true));
            _confirm = AddAction("Confirm", "ui.trade.confirm", () => Model.Source.Confirm());
            _leave = AddAction("Leave", "ui.trade.leave", () => Model.Source.Cancel(), true);

            VBoxContainer column = new VBoxContainer { Name = "Column" };
            column.AddThemeConstantOverride("separation", Spacing.Default(3));
            column.AddChild(_line);
            column.AddChild(_body);
            column.AddChild(_status);
            column.AddChild(_actions);
            column.AddChild(_hint);
            AddChild(column);
            // Keeps the window's minimum size equal to the column's, both now and whenever the
            // column's contents change it.
            CustomMinimumSize = column.GetCombinedMinimumSize();
            column.MinimumSizeChanged += () => CustomMinimumSize = column.GetCombinedMinimumSize();

            // Released with the window's bindings when it closes.
            Bindings.On(h => Model.Source.Changed += h, h => Model.Source.Changed -= h, Sync);
            Bindings.On<string>(h => Model.Source.Rejected += h, h => Model.Source.Rejected -= h, ShowReject);
            // Without an input source the device can never change, so the keyboard hint is set
            // once here.
            if (_input != null)
            {
                Bindings.On(h => _input.Changed += h, h => _input.Changed -= h, ShowHint);
            }
            else
            {
                ShowHint();
            }
        }

        public TradeModel Model { get; }

        /// <summary>What the window last said when it refused something, for the capture pass.</summary>
        public string LastReject { get; private set; } = "";

        /// <summary>Size the window to what is on it, so the buttons are not stranded in empty space.</summary>
        public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

        public override string Title => _text.Get("ui.trade.title");

        public override void OnShown()
        {
            base.OnShown();
            _shown = true;
            // Deferred so focus is taken after the window has settled in the tree; FocusFirst
            // checks both conditions again when it runs.
            CallDeferred(nameof(FocusFirst));
        }

        public override void OnClosed()
        {
            _shown = false;
            base.OnClosed();
        }

        public void CloseWindow() => Frame?.Close();

        /// <summary>Only once the window is in the tree and shown.</summary>
        public void FocusFirst()
        {
            // Takes the first enabled button in Buttons order: a coin button while a trade is
            // open, otherwise the first visible action.
            if (!IsInsideTree() || !_shown)
            {
                return;
            }

            (Buttons().FirstOrDefault(b => !b.Disabled))?.GrabFocus();
        }

        VBoxContainer BuildOwnSide()
        {
            VBoxContainer col = Column("OwnSide", _ownHeading);

            HBoxContainer coins = new HBoxContainer
            {
                Name = "Coins",
            };
            coins.AddThemeConstantOverride("separation", Spacing.Default(1));

            for (int i = 0; i < CoinSteps.Length; i++)
            {
                long step = CoinSteps[i];
                // The readout goes in just before the first positive step. CoinSteps[i - 1] is
                // only read when the step is positive, and that cannot happen at i = 0 because the
                // array starts at −100.
                if (step > 0 && CoinSteps[i - 1] < 0)
                {
                    coins.AddChild(_myCoins, false);
                }

                _coinButtons[i] = CoinButton(step);
                coins.AddChild(_coinButtons[i], false);
            }

            col.AddChild(coins);

            VBoxContainer mine = new VBoxContainer
            {
                Name = "Mine",
            };
            mine.AddThemeConstantOverride("separation", Spacing.Default(1));
            col.AddChild(mine);
            col.AddChild(_mineValue);

            VBoxContainer head = col;
            // The bag heading closes this column; BuildBag later appends the scroll after it.
            head.AddChild(new Label
            {
                Name = "BagHead",
                Text = _text.Get("ui.trade.your_bag"),
                ThemeTypeVariation = "LabelMuted",
            });

            // Returns the offer list rather than the column, since that is the container the offer
            // rows are put into.
            return mine;
        }

        VBoxContainer BuildBag()
        {
            // OwnSide must already be a child of _body for this lookup to find it.
            VBoxContainer own = _body.GetNode<VBoxContainer>("OwnSide");

            ScrollContainer scroll = new ScrollContainer
            {
                Name = "BagScroll",
                CustomMinimumSize = new Vector2(
                    ColumnWidth + Spacing.Default(3),
                    (RowHeight * BagRowsShown) + Spacing.Default(3)),
                HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,

                // Holds a row on screen while its button takes focus, so the highlight never
                // glides off-view.
                FollowFocus = true,
            };

            VBoxContainer rows = new VBoxContainer
            {
                Name = "BagRows",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            };
            rows.AddThemeConstantOverride("separation", Spacing.Default(1));
            scroll.AddChild(rows);
            own.AddChild(scroll);

            return rows;
        }

        VBoxContainer BuildTheirSide()
        {
            VBoxContainer col = Column("TheirSide", _theirHeading);
            // The partner's silver sits right under the heading, with no step buttons on this
            // side.
            col.AddChild(_theirCoins);

            VBoxContainer theirs = new VBoxContainer
            {
                Name = "Theirs",
            };
            theirs.AddThemeConstantOverride("separation", Spacing.Default(2));
            col.AddChild(theirs);

            _nothing.Text = _text.Get("ui.trade.nothing");
            // Shown by FillOpen only while the partner has offered no lines.
            col.AddChild(_nothing);
            col.AddChild(_theirValue);

            return theirs;
        }

        /// <summary>
        /// Each column is added to _body as soon as it is made, so call order sets left-to-right
        /// order: own side first, then the partner's.
        /// </summary>
        VBoxContainer Column(string name, Label heading)
        {
            VBoxContainer col = new VBoxContainer
            {
                Name = name,
                CustomMinimumSize = new Vector2(ColumnWidth, 0),
            };
            col.AddThemeConstantOverride("separation", Spacing.Default(2));
            col.AddChild(heading);
            _body.AddChild(col);

            return col;
        }

        /// <summary>
        /// Rows are keyed by slot number, written with the invariant culture so the key does not
        /// change with the player's locale.
        /// </summary>
        static string SlotKey(TradeLine line) => line.Slot.ToString(CultureInfo.InvariantCulture);

        List<Button> Buttons()
        {
            // Order matters: Sync falls back to the button at the old index, and FocusFirst takes
            // the first enabled one. Coin buttons and rows count only while the trade body is
            // visible; hidden actions never count.
            List<Button> buttons = new List<Button>();

            if (_body.Visible)
            {
                buttons.AddRange(_coinButtons);
                buttons.AddRange(_mine.Rows);
                buttons.AddRange(_bag.Rows);
            }

            buttons.AddRange(_actions.GetChildren().OfType<Button>().Where(b => b.Visible));

            return buttons;
        }

        void Sync()
        {
            // Snapshot taken before anything is rebuilt, so the focused button's index and name
            // can be matched afterwards.
            List<Button> before = Buttons();

            // Stays −1 when focus is on no button or on one outside this list; then no restore
            // happens.
            int focused = GetViewport()?.GuiGetFocusOwner() is Button b ? before.IndexOf(b) : -1;
            string focus = focused >= 0 ? before[focused].Name : "";

            TradeView t = Model.Source.Trade;

            // Silver the player typed through the arrows is kept where the server has not
            // heard it yet. Once it has, it follows the server again.
            if (_coinDraft is { } draft && t != null && t.MyCoins == draft)
            {
                _coinDraft = null;
            }

            // With no trade, the line shows why the last one ended if LastEnd holds a key, and
            // otherwise the plain none text.
            _line.Text = t == null
                ? (Model.Source.LastEnd.Length > 0 ? _text.Get(Model.Source.LastEnd) : _text.Get("ui.trade.none"))
                : _text.Get(t.Stage switch
                {
                    TradeStage.Asking => "ui.trade.asking",
                    TradeStage.Asked => "ui.trade.asked",
                    _ => "ui.trade.with",
                }, t.Partner);

            // Each stage shows its own actions: Request with no trade, Cancel while asking,
            // Decline and Accept when asked, and Confirm and Leave in an open trade.
            TradeStage stage = t?.Stage ?? TradeStage.None;
            _request.Visible = stage == TradeStage.None;
            _cancel.Visible = stage == TradeStage.Asking;
            _decline.Visible = _accept.Visible = stage == TradeStage.Asked;

            bool open = stage == TradeStage.Open;
            _confirm.Visible = _leave.Visible = open;
            _body.Visible = open;

            if (t is { Stage: TradeStage.Open })
            {
                FillOpen(t);
            }
            else
            {
                // Outside an open trade all three lists are emptied, so no offer from the last
                // trade carries into the next.
                _mine.Clear();
                _bag.Clear();
                _theirs.Clear();
            }

            // No focus restore while hidden, or when focus was not on one of these buttons.
            if (!_shown || focused < 0)
            {
                return;
            }

            // Whatever Clear and Show freed gets its rows handed back, so the same thing is
            // focused afterwards. Cancelling a request takes it with it.
            List<Button> now = Buttons();
            // Example: Bag_3 is focused at index 8 and gets offered, so it becomes Mine_3 and its
            // name is gone. The first enabled button at index 8 or later takes focus; failing
            // that, the last enabled one does. The grab is deferred until the rebuilt rows are in
            // place.
            Button keep = now.FirstOrDefault(b => b.Name == focus && !b.Disabled)
                ?? now.Skip(focused).FirstOrDefault(b => !b.Disabled)
                ?? now.LastOrDefault(b => !b.Disabled);

            if (keep != null)
            {
                keep.CallDeferred(Control.MethodName.GrabFocus);
            }
            else
            {
                // Nothing enabled remains, so FocusFirst gets a deferred second try.
                CallDeferred(nameof(FocusFirst));
            }
        }

        /// <summary>Both sides of an open trade: headings with their confirm marks, silver,
        /// the lines offered, what is left in the bag, and whether confirming is allowed.</summary>
        void FillOpen(TradeView t)
        {
            // A check mark follows the heading once this side has confirmed.
            _ownHeading.Text = _text.Get("ui.trade.your_offer") + (t.MineConfirmed ? "  ✓" : "");

            // The draft wins over the server's amount until the server echoes it. Each step button
            // is disabled when applying it would leave the amount unchanged.
            long coins = _coinDraft ?? t.MyCoins;
            _myCoins.SetSilver(coins);
            for (int i = 0; i < CoinSteps.Length; i++)
            {
                _coinButtons[i].Disabled = Model.Stepped(coins, CoinSteps[i]) == coins;
            }

            _mine.Show(t.Mine);
            FillValue(_mineValue, t.Mine);
            // The bag list leaves out every slot the model reports as offered, so an offered item
            // is not shown again among the bag.
            _bag.Show(Model.Source.Bag.Where(l => !Model.Offered(l.Slot)));

            _theirHeading.Text = _text.Get("ui.trade.their_offer", t.Partner) + (t.TheirsConfirmed ? "  ✓" : "");
            _theirCoins.SetSilver(t.TheirCoins);
            _theirs.Show(t.Theirs);
            _nothing.Visible = t.Theirs.Count == 0;
            FillValue(_theirValue, t.Theirs);

            // An empty block key allows confirming. Otherwise its text goes to the status line and
            // Confirm stays disabled. Once this side has confirmed, the button names the partner
            // and also stays disabled.
            string block = Model.ConfirmBlock();
            _confirm.Text = t.MineConfirmed
                ? _text.Get("ui.trade.confirmed", t.Partner)
                : _text.Get("ui.trade.confirm");
            _confirm.Disabled = t.MineConfirmed || block.Length > 0;
            // Focus below the rows goes to Confirm while it can be pressed, and to Leave
            // otherwise.
            LinkColumn(_confirm.Disabled ? _leave : _confirm);

            if (block.Length > 0)
            {
                _status.Text = _text.Get(block);
            }
        }

        /// <summary>
        /// Rows in a fixed panel take no neighbours, and a gamepad already standing on the Bag
        /// side stays caught in it, because the coin buttons above are a panel of their own. So
        /// the handing over of the two columns belongs to this window, whatever rows it has.
        /// </summary>
        void LinkColumn(Button below)
        {
            // Offer rows come before bag rows, forming one chain from the coin buttons down to the
            // action below.
            ItemRow[] rows = _mine.Rows.Concat(_bag.Rows).ToArray();
            // Rows at the top point up to +1 s, the first button to the right of the silver
            // readout.
            Control topRow = _coinButtons.First(b => b.Name == "CoinsPlus1");

            foreach (Button coins in _coinButtons)
            {
                // With no rows, every coin button drops straight to the action.
                coins.FocusNeighborBottom = coins.GetPathTo(rows.Length > 0 ? rows[0] : below);
            }

            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].FocusNeighborTop = rows[i].GetPathTo(i == 0 ? (Control)topRow : rows[i - 1]);
                rows[i].FocusNeighborBottom = rows[i].GetPathTo(i == rows.Length - 1 ? below : rows[i + 1]);
            }

            // Confirm and Leave point back up to the last row, or to +1 s when there are no rows.
            Control bottomRow = rows.Length > 0 ? rows[rows.Length - 1] : topRow;
            _confirm.FocusNeighborTop = _confirm.GetPathTo(bottomRow);
            _leave.FocusNeighborTop = _leave.GetPathTo(bottomRow);

            // Both line up under the Bag rows, so without this focus would carry on to the
            // Bag's scroll container on their right.
            _leave.FocusNeighborBottom = _leave.GetPathTo(_leave);
        }

        /// <summary>Silver is stepped in round amounts, because there is no number to type.
        /// A step is sent on its own, so both sides read the same number at the same moment.</summary>
        Button CoinButton(long step)
        {
            // Examples: −100 gives the label −1 g and the name CoinsMinus100; 10 gives +10 s and
            // CoinsPlus10.
            string amount = step < 0 ? "−" : "+";
            amount += Math.Abs(step) >= 100
                ? "1 g"
                : Math.Abs(step).ToString(CultureInfo.InvariantCulture) + " s";

            Button button = new Button
            {
                Name = "Coins" + (step < 0 ? "Minus" : "Plus")
                    + Math.Abs(step).ToString(CultureInfo.InvariantCulture),
                Text = amount,
                ThemeTypeVariation = "SecondaryButton",
            };

            // Each button captures its own step value.
            button.Pressed += () => StepCoins(step);

            return button;
        }

        void StepCoins(long step)
        {
            // Ignored unless a trade is open, so a press arriving after the trade ended sends
            // nothing.
            TradeView t = Model.Source.Trade;
            if (t is not { Stage: TradeStage.Open })
            {
                return;
            }

            // Stepping starts from the draft when there is one, so a second press before the
            // server answers builds on the first press instead of on the old amount.
            long coins = Model.Stepped(_coinDraft ?? t.MyCoins, step);
            _coinDraft = coins;
            // The lines already offered go along unchanged. If Offer reports failure, the draft is
            // dropped and the readout falls back to the server's amount.
            if (!Model.Source.Offer(coins, t.Mine))
            {
                _coinDraft = null;
            }

            // Redraws at once, so the readout and the button states show the draft without waiting
            // for the server.
            Sync();
        }

        /// <summary>A filled cell, named for its place so it can be found and clicked.</summary>
        ItemRow NewStackRow(string prefix, int slot, bool inOffer)
        {
            ItemRow row = new ItemRow(ColumnWidth, RowHeight, IconSize)
            {
                Name = prefix + slot.ToString(CultureInfo.InvariantCulture),
            };

            row.Pressed += () =>
            {
                // The line is looked up by slot at press time, from the offer or from the bag, so
                // the press acts on the current state. If the slot is no longer there, nothing
                // happens.
                TradeLine line = (inOffer ? Model.Mine : Model.Source.Bag).FirstOrDefault(l => l.Slot == slot);
                if (line != null)
                {
                    Toggle(line);
                }
            };

            return row;
        }

        /// <summary>What a line shows: its icon, its name and count, and, when it cannot be
        /// traded, why.</summary>
        void FillStackRow(ItemRow row, TradeLine l)
        {
            // A count of zero or less is viewed as a single item.
            ItemView view = _items.View(l.Def, Math.Max(1, l.Count));
            // Untradable lines carry the bound text and pass true as the last argument.
            row.Fill(
                _icons?.For(view, 34, out _),
                StackName(view, l),
                l.Tradable ? "" : _text.Get("ui.trade.bound"),
                !l.Tradable);
        }

        static HBoxContainer NewTheirLine(int slot)
        {
            HBoxContainer line = new HBoxContainer
            {
                Name = "Their_" + slot.ToString(CultureInfo.InvariantCulture),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                CustomMinimumSize = new Vector2(0, RowHeight - Spacing.Default(1)),
            };
            line.AddThemeConstantOverride("separation", Spacing.Default(3));

            line.AddChild(new TextureRect
            {
                Name = "Icon",
                CustomMinimumSize = new Vector2(IconSize, IconSize),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });
            line.AddChild(new Label
            {
                Name = "Name",
                SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
                VerticalAlignment = VerticalAlignment.Center,
                ClipText = true,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            });

            return line;
        }

        void FillTheirLine(HBoxContainer line, TradeLine l)
        {
            ItemView view = _items.View(l.Def, Math.Max(1, l.Count));
            // Fills the Icon and Name children that NewTheirLine created.
            line.GetNode<TextureRect>("Icon").Texture = _icons?.For(view, 34, out _);
            line.GetNode<Label>("Name").Text = StackName(view, l);
        }

        /// <summary>
        /// Example: three of an item reads "Name x3", while a single item gets no count.
        /// </summary>
        string StackName(ItemView view, TradeLine l) => _text.Get(view.NameKey)
            + (l.Count > 1 ? " x" + l.Count.ToString(CultureInfo.InvariantCulture) : "");

        /// <summary>Offers and takes things back put forward. Nothing is allowed out that the
        /// server would not keep, so what is warned about here is what it would refuse.</summary>
        void Toggle(TradeLine line)
        {
            TradeView t = Model.Source.Trade;
            if (t is not { Stage: TradeStage.Open })
            {
                return;
            }

            // A non-empty block key is shown as a refusal, and nothing is sent.
            string block = Model.AddBlock(line);
            if (!string.IsNullOrEmpty(block))
            {
                ShowReject(block);

                return;
            }

            // The pending silver draft is sent with the new lines, so toggling an item does not
            // undo a coin step the server has not yet echoed.
            Model.Source.Offer(_coinDraft ?? t.MyCoins, Model.Toggled(line));
        }

        static Label ValueLabel(string name)
        {
            Label label = new Label
            {
                Name = name,
                ThemeTypeVariation = "LabelMuted",
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            label.AddThemeFontSizeOverride("font_size", ValueFontSize);

            return label;
        }

        void FillValue(Label label, IReadOnlyList<TradeLine> lines)
        {
            // With no lines, the value label is hidden and emptied.
            label.Visible = lines.Count > 0;
            if (lines.Count == 0)
            {
                label.Text = "";

                return;
            }

            // A negative total is shown as the no-value text instead of an amount.
            long value = TradeModel.VendorValue(lines, _vendors);
            label.Text = value < 0 ? _text.Get("ui.trade.no_value") : _text.Get("ui.trade.value", CoinText.Format(value));
        }

        /// <summary>Both sides as the player reads them, for the capture pass to compare.</summary>
        public string ValueText() => (_body.Visible ? _mineValue.Text : "") + "|" + (_body.Visible ? _theirValue.Text : "");

        Button AddAction(string name, string key, System.Action press, bool secondary = false)
        {
            Button button = new Button
            {
                Name = name,
                Text = _text.Get(key),
                ThemeTypeVariation = secondary ? "SecondaryButton" : "",
                Visible = false,
            };
            // Clears any earlier refusal before running the action.
            button.Pressed += () =>
            {
                _status.Text = "";
                press();
            };
            _actions.AddChild(button);

            return button;
        }

        void ShowReject(string key)
        {
            // Dropping the draft lets the silver readout return to the server's amount on the next
            // Sync.
            LastReject = key;
            _coinDraft = null;
            _status.Text = _text.Get(key);
            // The status text takes the theme's bad colour only when the Tokens type defines it.
            if (HasThemeColor("bad", "Tokens"))
            {
                _status.AddThemeColorOverride("font_color", GetThemeColor("bad", "Tokens"));
            }
        }

        void ShowHint()
        {
            // Without an input source, the keyboard hint is used.
            _hint.Text = _text.Get(_input?.Device == InputDevice.Gamepad ? "ui.trade.hint_pad" : "ui.trade.hint");
        }

        /// <summary>What is on screen and who holds focus, for the capture pass.</summary>
        public string StateText()
        {
            // Shows the focus owner's name, or - when nothing holds focus; disabled buttons are
            // marked (off).
            Control focus = GetViewport()?.GuiGetFocusOwner();
            string where = focus == null ? "-" : focus.Name.ToString();

            string buttons = string.Join(",", Buttons().Select(b => b.Name + (b.Disabled ? "(off)" : "")));

            return $"line={_line.Text} focus={where} buttons=[{buttons}] status={(_status.Text.Length > 0 ? _status.Text : "-")} value={ValueText()} | {Model.StateText()}";
        }
    }
}
