/*
 * Builds an admin panel as window content. It is one column holding an answer label, a row of
 * toggle tabs and five pages of controls, and only one page is visible at a time. Each button or
 * submitted field calls one AdminModel method, and the model's Changed event runs Sync, which
 * refreshes the answer text and rebuilds the place list. The option buttons line up
 * index-for-index with arrays of choices, and each action checks the selected index against its
 * array before using it. The item count's upper limit follows the stack limit of the selected
 * item, and the window's minimum size follows the column's measured size.
 */
using System;
using System.Collections.Generic;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Layout;
using Calrivan.Client.UiShell.Theme;
using Calrivan.Client.UiShell.Windows;
using Calrivan.World.Ports;

namespace Calrivan.Client.Ui.Admin
{
    /// <summary>
    /// The operator's desk. Tabbed because it has five tools and one of them,
    /// the item list, is long: one tab at a time. The answer banner stays
    /// visible across all of them. Content is measured, so it never scrolls.
    /// </summary>
    public partial class AdminWindow : WindowContent
    {
        /// <summary>
        /// These names label the tabs and appear in StateText. Their order must match the AddPage
        /// calls in the constructor, because ShowPage pairs _tabs[i] with _pages[i] by index.
        /// </summary>
        static readonly string[] PageNames = { "Time", "Level", "Items", "Travel", "Fight" };

        /// <summary>
        /// This is the column's minimum width. The window's minimum size is measured from the
        /// column, so this is also the narrowest the window gets.
        /// </summary>
        const int Width = 480;

        readonly AdminModel _model;
        readonly ILocalizer _text;
        readonly VBoxContainer _column;
        readonly Label _answer;
        readonly List<Button> _tabs = new();
        readonly List<Control> _pages = new();
        /// <summary>
        /// These are fields because FillItems, SyncCount and Sync reach them after construction.
        /// Entries in _skill, _item and _monster sit at the same indices as _skills, _items and
        /// _monsters.
        /// </summary>
        readonly OptionButton _skill, _item, _place, _monster, _tier;
        readonly SpinBox _count;
        /// <summary>
        /// The arrays start empty so the index checks in the action handlers simply fail until the
        /// pages fill them.
        /// </summary>
        AdminChoice[] _skills = Array.Empty<AdminChoice>();
        AdminChoice[] _monsters = Array.Empty<AdminChoice>();
        AdminChoice[] _items = Array.Empty<AdminChoice>();
        /// <summary>
        /// Index of the visible page, kept in range by ShowPage.
        /// </summary>
        int _page;

        public AdminWindow(AdminModel model, ILocalizer text)
        {
            // The shared controls are created before the pages, because the page builders place
            // them into rows and fill them.
            _skill = new OptionButton { Name = "Skill" };
            _item = new OptionButton { Name = "Item", FitToLongestItem = false };
            _item.CustomMinimumSize = new Vector2(260, 0);
            // The count starts with a maximum of 1; SyncCount raises it once an item is selected.
            _count = Spin("Count", 1, 1, 1);
            _place = new OptionButton { Name = "Place", FitToLongestItem = false };
            _place.CustomMinimumSize = new Vector2(220, 0);
            _monster = new OptionButton { Name = "Monster", FitToLongestItem = false };
            _monster.CustomMinimumSize = new Vector2(220, 0);
            _tier = new OptionButton { Name = "Tier" };

            _model = model;
            _text = text;

            Name = nameof(AdminWindow);
            WindowTag = "admin";
            Dockable = false;

            _column = new VBoxContainer { Name = "Column" };
            _column.CustomMinimumSize = new Vector2(Width, 0);
            _column.AddThemeConstantOverride("separation", Spacing.Default(3));
            AddChild(_column);

            _answer = new Label { Name = "Answer", AutowrapMode = TextServer.AutowrapMode.WordSmart };
            _column.AddChild(_answer);

            var tabs = new HBoxContainer { Name = "Tabs" };
            _column.AddChild(tabs);
            for (int i = 0; i < PageNames.Length; i++)
            {
                // Copying i gives each lambda its own index. Capturing i itself would leave every
                // tab calling ShowPage(5), which clamps to the last page.
                int page = i;
                Button tab = Button("Tab" + PageNames[i], PageNames[i], () => ShowPage(page));
                // Toggle mode lets ShowPage show the current tab as pressed.
                tab.ToggleMode = true;
                ChosenPlate.Apply(tab);
                tabs.AddChild(tab);
                _tabs.Add(tab);
            }

            // Each page is added hidden, and ShowPage(0) then reveals the first one.
            AddPage(TimePage());
            AddPage(LevelPage());
            AddPage(ItemsPage());
            AddPage(TravelPage());
            AddPage(FightPage());
            ShowPage(0);

            // The handler is removed in OnClosed. Sync runs once here so the answer and place list
            // are filled before the first change arrives.
            _model.Changed += Sync;
            Sync();
            // Measured from the finished content, and measured again whenever
            // the content grows later (a name turning up, the list filling in).
            CustomMinimumSize = _column.GetCombinedMinimumSize();
            _column.MinimumSizeChanged += () => CustomMinimumSize = _column.GetCombinedMinimumSize();
        }

        public override WindowSettings Settings => WindowFit.ContentSized(base.Settings);

        public override string Title => "Admin";

        public override void OnShown()
        {
            base.OnShown();
            // Focus goes to the tab of the page last shown, so reopening the window lands on the
            // same tab.
            _tabs[_page].CallDeferred(Control.MethodName.GrabFocus);
        }

        public override void OnClosed()
        {
            // Unsubscribing stops the model from calling Sync on a closed window and from keeping
            // a reference to it.
            _model.Changed -= Sync;
            base.OnClosed();
        }

        public void ShowPage(int page)
        {
            // Out-of-range pages are clamped: 7 becomes 4 and -1 becomes 0. The tabs change their
            // pressed look without emitting their toggled signal.
            _page = Math.Clamp(page, 0, _pages.Count - 1);
            for (int i = 0; i < _pages.Count; i++)
            {
                _pages[i].Visible = i == _page;
                _tabs[i].SetPressedNoSignal(i == _page);
            }
        }

        void AddPage(Control page)
        {
            // The page stays hidden until ShowPage selects it.
            page.Visible = false;
            _column.AddChild(page);
            _pages.Add(page);
        }

        Control TimePage()
        {
            VBoxContainer page = Page("TimePage");
            page.AddChild(Heading("Time of day", "For everyone in the open world"));
            var boxes = new HFlowContainer { Name = "Times" };
            // One button per entry in AdminModel.Times, each passing that word to SetTime.
            foreach (string when in AdminModel.Times)
            {
                boxes.AddChild(Button("Time" + when, Capital(when), () => _model.SetTime(when)));
            }
            page.AddChild(boxes);

            var clock = new LineEdit { Name = "Clock", PlaceholderText = "hh:mm, e.g. 21:30" };
            clock.CustomMinimumSize = new Vector2(160, 0);
            // Enter and the Set time button both pass the trimmed text. An empty field is still
            // sent to SetTime.
            clock.TextSubmitted += text => _model.SetTime(text.Trim());
            page.AddChild(Row(clock, Primary(Button("SetClock", "Set time", () => _model.SetTime(clock.Text.Trim())))));
            // This sends a raw command through the model; the reply reaches the answer label
            // through Changed and Sync.
            page.AddChild(Button("AskTime", "What time is it?", () => _model.Send("/time")));
            return page;
        }

        Control LevelPage()
        {
            VBoxContainer page = Page("LevelPage");
            page.AddChild(Heading("Character level", "A higher level stays"));
            SpinBox level = Spin("Level", 1, 50, 10);
            // The SpinBox value is a double. The int cast loses nothing, since Spin sets a step of
            // 1 and rounding.
            page.AddChild(Row(level, Primary(Button("SetLevel", "Set level", () => _model.SetLevel((int)level.Value)))));

            page.AddChild(Heading("Skill level"));
            // Skills are read once, and the option entries are added in the same order, so
            // Selected indexes _skills.
            _skills = AdminModel.Skills();
            foreach (AdminChoice skill in _skills)
            {
                _skill.AddItem(skill.Name);
            }
            SpinBox skillLevel = Spin("SkillLevel", 1, 30, 10);
            page.AddChild(Row(_skill, skillLevel, Button("SetSkill", "Set skill", () =>
            {
                // Selected is -1 when nothing is chosen, so the bounds check guards the array
                // access.
                if (_skill.Selected >= 0 && _skill.Selected < _skills.Length)
                {
                    _model.SetSkill(_skills[_skill.Selected].Id, (int)skillLevel.Value);
                }
            })));
            return page;
        }

        Control ItemsPage()
        {
            VBoxContainer page = Page("ItemsPage");
            page.AddChild(Heading("Give an item", "One stack; nothing comes when the bag is full"));
            var filter = new LineEdit { Name = "Filter", PlaceholderText = "Search items", ClearButtonEnabled = true };
            // Every keystroke rebuilds the item list through FillItems.
            filter.TextChanged += FillItems;
            page.AddChild(filter);
            // Picking another item re-applies that item's stack limit to the count.
            _item.ItemSelected += _ => SyncCount();
            page.AddChild(Row(_item, _count, Primary(Button("Give", "Give", () =>
            {
                if (_item.Selected >= 0 && _item.Selected < _items.Length)
                {
                    _model.Give(_items[_item.Selected].Id, (int)_count.Value);
                }
            }))));
            // The list is filled once at build time with an empty filter.
            FillItems("");
            return page;
        }

        Control TravelPage()
        {
            VBoxContainer page = Page("TravelPage");
            page.AddChild(Heading("Teleport", "Open world only"));
            page.AddChild(Row(_place, Button("GoPlace", "Go", () =>
            {
                // When Places is empty, the dropdown holds only the placeholder entry at index 0.
                // Its index fails this check, so pressing Go does nothing.
                if (_place.Selected >= 0 && _place.Selected < _model.Places.Count)
                {
                    _model.Teleport(_model.Places[_place.Selected]);
                }
            }), Button("ListPlaces", "Load places", () => _model.ListPlaces())));

            var who = new LineEdit { Name = "Target", PlaceholderText = "Player or place name" };
            who.CustomMinimumSize = new Vector2(220, 0);
            // Both Go paths skip blank text, through Go.
            who.TextSubmitted += text => Go(text);
            page.AddChild(Row(who, Button("GoTarget", "Go", () => Go(who.Text))));

            // Coordinates run from -10000 to 10000 in whole steps, so the int casts are exact.
            var x = Spin("X", -10000, 10000, 0);
            var y = Spin("Y", -10000, 10000, 0);
            page.AddChild(Row(new Label { Text = "x m" }, x, new Label { Text = "y m" }, y,
                Button("GoPoint", "Go", () => _model.TeleportTo((int)x.Value, (int)y.Value))));

            page.AddChild(Heading("Into a dungeon (with your party in the open world)"));
            var dungeon = new LineEdit { Name = "Dungeon", PlaceholderText = "Dungeon, e.g. rootcellar" };
            dungeon.CustomMinimumSize = new Vector2(180, 0);
            foreach (string tier in AdminModel.Tiers)
            {
                _tier.AddItem(Capital(tier));
            }
            // The first tier is selected up front. Math.Max still maps a Selected of -1 to the
            // first tier.
            _tier.Select(0);
            page.AddChild(Row(dungeon, _tier, Button("EnterDungeon", "Enter", () =>
                _model.EnterDungeon(dungeon.Text, AdminModel.Tiers[Math.Max(0, _tier.Selected)])),
                Button("ListDungeons", "List", () => _model.EnterDungeon("", ""))));
            return page;
        }

        Control FightPage()
        {
            VBoxContainer page = Page("FightPage");
            page.AddChild(Heading("Health"));
            page.AddChild(Button("Heal", "Heal to full", () => _model.Heal()));

            page.AddChild(Heading("Spawn live monsters around you (they fight and never come back)"));
            _monsters = AdminModel.Monsters();
            foreach (AdminChoice monster in _monsters)
            {
                _monster.AddItem(monster.Name);
            }
            // One to eight monsters per press.
            SpinBox count = Spin("SpawnCount", 1, 8, 1);
            page.AddChild(Row(_monster, count, Button("Spawn", "Spawn", () =>
            {
                if (_monster.Selected >= 0 && _monster.Selected < _monsters.Length)
                {
                    _model.Spawn(_monsters[_monster.Selected].Id, (int)count.Value);
                }
            })));
            return page;
        }

        void Go(string target)
        {
            // Whitespace-only text such as "  " is ignored; other text is passed on untrimmed.
            if (target.Trim().Length > 0)
            {
                _model.Teleport(target);
            }
        }

        void FillItems(string filter)
        {
            // Items receives a function that looks up each item's name key in the localizer. The
            // result replaces _items, so it stays in step with the entries rebuilt below.
            _items = AdminModel.Items(filter, item => _text.Get(item.NameKey));
            _item.Clear();
            foreach (AdminChoice item in _items)
            {
                // If the name equals the id, the id shows once; otherwise the entry reads "Name
                // (id)", for example "Rope (rope)".
                _item.AddItem(item.Name == item.Id ? item.Id : item.Name + " (" + item.Id + ")");
            }
            // With an empty result nothing is selected, so SyncCount falls back to a maximum of 1.
            if (_items.Length > 0)
            {
                _item.Select(0);
            }
            SyncCount();
        }

        void SyncCount()
        {
            // For example, a stack limit of 20 with a count of 35 sets the maximum to 20 and
            // lowers the count to 20. With no item, the maximum is 1 and the spin box is locked.
            int max = _item.Selected >= 0 && _item.Selected < _items.Length
                ? AdminModel.StackMax(_items[_item.Selected].Id)
                : 1;
            _count.MaxValue = max;
            _count.Editable = max > 1;
            if (_count.Value > max)
            {
                _count.Value = max;
            }
        }

        void Sync()
        {
            // A fixed hint shows while the model has no answer.
            _answer.Text = _model.Answer.Length > 0 ? _model.Answer : "Answers from the server show here.";

            // The selected text is remembered before clearing, so the selection survives a rebuild
            // even when the place moves to another index.
            string wanted = _place.Selected >= 0 ? _place.GetItemText(_place.Selected) : "";
            _place.Clear();
            if (_model.Places.Count == 0)
            {
                _place.AddItem("(press Load places)");
            }
            foreach (string name in _model.Places)
            {
                _place.AddItem(name);
            }
            // Indices in Places match dropdown indices here, because the placeholder is only added
            // when Places is empty.
            for (int i = 0; i < _model.Places.Count; i++)
            {
                if (_model.Places[i] == wanted)
                {
                    _place.Select(i);
                }
            }
        }

        static VBoxContainer Page(string name)
        {
            var page = new VBoxContainer { Name = name };
            page.AddThemeConstantOverride("separation", Spacing.Default(2));
            return page;
        }

        static HBoxContainer Row(params Control[] parts)
        {
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", Spacing.Default(2));
            foreach (Control part in parts)
            {
                row.AddChild(part);
            }
            return row;
        }

        static Label Heading(string text) => new Label { Text = text, ThemeTypeVariation = "SectionHead" };

        static Button Button(string name, string text, Action pressed)
        {
            // FocusMode All lets buttons take focus by both click and keyboard, which OnShown
            // relies on.
            Button button = new Button { Name = name, Text = text, FocusMode = Control.FocusModeEnum.All };
            button.ThemeTypeVariation = "SecondaryButton";
            button.Pressed += pressed;
            return button;
        }

        /// <summary>The main action of a row keeps the default button look
        /// instead of the secondary one.</summary>
        static Button Primary(Button b)
        {
            b.ThemeTypeVariation = "";
            return b;
        }

        /// <summary>
        /// The rule text becomes a tooltip. The mouse filter is set to Stop because Godot labels
        /// ignore the mouse by default and would never show it.
        /// </summary>
        static Label Heading(string text, string rule)
        {
            Label label = Heading(text);
            label.TooltipText = rule;
            label.MouseFilter = Control.MouseFilterEnum.Stop;
            return label;
        }

        static SpinBox Spin(string name, int min, int max, int value)
        {
            var spin = new SpinBox { Name = name };
            spin.MinValue = min;
            spin.MaxValue = max;
            spin.Value = value;
            // A step of 1 with rounding keeps Value whole, so callers can cast to int.
            spin.Step = 1;
            spin.Rounded = true;
            return spin;
        }

        /// <summary>
        /// The word must have at least one character; for example, "night" becomes "Night".
        /// </summary>
        static string Capital(string word) => char.ToUpperInvariant(word[0]) + word[1..];

        /// <summary>Whole-window state on one line.</summary>
        public string StateText()
        {
            // Shows the focused control's name, or "-" when there is no viewport or nothing has
            // focus. Shows the last sent command, or "-" when none was sent.
            string focus = GetViewport()?.GuiGetFocusOwner() is { } owner ? owner.Name.ToString() : "-";
            string sent = _model.Sent.Count > 0 ? _model.Sent[^1] : "-";
            return $"page={PageNames[_page]} focus={focus} places={_model.Places.Count} items={_items.Length} sent={sent} answer={_model.Answer}";
        }
    }
}
