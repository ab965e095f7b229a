/*
 * Holds a set of entries, runs them through a query, filter, category and paging pipeline, and
 * lays out only the rows that cross the scroll viewport, reusing a pool of widget slots. Add,
 * Remove, Query, FilterText, Page and the other setters only raise flags. PostTick does the actual
 * work in order: apply theme metrics, check cell sizes, rebuild the view if dirty, clamp and apply
 * the scroll offset, then lay out again when the layout key changes. ScrollTo and FocusEntry move
 * to the entry's page and run PostTick at once. Keyboard moves on a row come back through
 * OnWidgetInput into FocusEntry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.UiShell.Contracts;
using Calrivan.Client.UiShell.Theme;

namespace Calrivan.Client.UiShell.Lists;

/// <summary>
/// T is limited to classes because every lookup (Remove, IndexOf, WidgetFor, Claim) compares
/// entries by reference, never by Equals.
/// </summary>
public sealed class ListPanel<T> : IListPanel<T>, IDisposable
    where T : class
{
    /// <summary>
    /// Every added entry in insertion order; Add does not check for duplicates, so the same
    /// reference may appear more than once.
    /// </summary>
    private readonly List<T> _all = [];
    /// <summary>
    /// After LayOut this holds the slots bound to visible cells first, followed by hidden, unbound
    /// spares.
    /// </summary>
    private readonly List<Slot> _slots = [];
    private readonly Func<IEntryWidget> _factory;
    private readonly ILocalizer _localizer;
    private readonly WordFilter _words;
    private readonly CategoryTree _categories;
    private readonly Control _content;
    private readonly Button _previous;
    private readonly Button _next;
    private readonly Label _pageLabel;
    private ListPage<T> _view;
    private ListQuery<T> _query;
    private string _filterText;
    private string _selected;
    private int _page;
    /// <summary>
    /// _dirty means the pipeline view must be rebuilt; _refresh forces a re-layout and a repaint of
    /// every bound widget through UpdateAction.
    /// </summary>
    private bool _dirty;
    private bool _refresh;
    private bool _disposed;
    /// <summary>
    /// Makes sure the first category root is picked as the default selection only once.
    /// </summary>
    private bool _initialCategory;
    private bool _metricsDirty;
    private bool _touch;
    private ListCellKind _kind;
    private Func<T, PackedScene> _chooser;
    private double _offset;
    /// <summary>
    /// A pending scroll target kept across ticks until Root.ScrollVertical has actually reached it.
    /// </summary>
    private double? _scrollRequest;
    private float _width;
    private float _height;
    /// <summary>
    /// Key of the last layout; while null the first PostTick always lays out.
    /// </summary>
    private LayoutKey? _laidOut;

    public ScrollContainer Root { get; }
    public HBoxContainer PageStrip { get; }

    public ListQuery<T> Query
    {
        get => _query;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // EntriesPerPage of zero turns paging off (ShowPageOf skips page math then); only
            // negative values are rejected.
            if (value.EntriesPerPage < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            _query = value;
            _dirty = true;
        }
    }

    public IReadOnlyList<T> Filtered => _view.Filtered;
    public IReadOnlyList<T> Active => _view.Active;
    public int Page
    {
        get => _page;
        set
        {
            // Only the lower bound is enforced here; a page past the end is corrected by Rebuild,
            // which copies the pipeline's page back. A pending scroll meant for the old page is
            // dropped.
            _page = Math.Max(0, value);
            _scrollRequest = null;
            _dirty = true;
        }
    }
    public int PageCount => _view.PageCount;
    /// <summary>
    /// For page index 2 of 5 this shows "3 / 5"; with one page or none it is empty.
    /// </summary>
    public string PageLabel => PageCount <= 1 ? "" : ListText.Text(_localizer, "{0} / {1}", _page + 1, PageCount);
    public bool CanPrevious => _page > 0;
    public bool CanNext => _page + 1 < PageCount;
    public string FilterText
    {
        get => _filterText;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Setting the same text returns early so the page and scroll position are not reset.
            if (_filterText == value)
            {
                return;
            }
            _filterText = value;
            ResetPosition();
        }
    }

    public string SelectedCategory
    {
        get => _selected;
        set
        {
            if (_selected == value)
            {
                return;
            }
            _selected = value;
            ResetPosition();
        }
    }

    public ICategoryTree Categories => _categories;
    public Func<T, PackedScene> WidgetChooser
    {
        get => _chooser;
        set
        {
            // Claim only reuses slots whose template is the same reference, so after a chooser
            // change, slots built from old templates are replaced on the forced layout.
            _chooser = value;
            _refresh = true;
        }
    }

    public Action<IEntryWidget, T> UpdateAction { get; set; }
    /// <summary>
    /// Counts hidden spares as well as visible widgets.
    /// </summary>
    public int PoolCount => _slots.Count;
    /// <summary>
    /// Incremented by each Rebuild and part of LayoutKey, so every rebuild leads to a new layout.
    /// </summary>
    public int RefreshCount { get; private set; }
    public int LayoutCount { get; private set; }

    public IReadOnlyList<IEntryWidget> Widgets() => _slots.Select(slot => slot.Widget).ToArray();

    public bool Grid { get; set; }
    public GridConstraint Constraint { get; set; }
    public int ConstraintCount { get; set; }
    public bool StartHorizontal { get; set; }
    public bool StartRight { get; set; }
    public bool StartBottom { get; set; }
    public float CellWidth { get; set; }
    public float RowHeight { get; set; }
    public float Spacing { get; set; }
    public Vector2 Padding { get; set; }
    public bool FillWidth { get; set; }
    public ListCellKind CellKind
    {
        get => _kind;
        set
        {
            _kind = value;
            // Marks metrics dirty even when the kind is unchanged, unlike Touch.
            _metricsDirty = true;
        }
    }

    public bool Touch
    {
        get => _touch;
        set
        {
            if (_touch == value)
            {
                return;
            }
            _touch = value;
            _metricsDirty = true;
        }
    }

    public void Add(T entry)
    {
        Alive();
        ArgumentNullException.ThrowIfNull(entry);
        _all.Add(entry);
        _dirty = true;
    }

    public void Remove(T entry)
    {
        Alive();
        // Only the first reference match is removed; an entry that is not present is ignored.
        int remove = _all.FindIndex(item => ReferenceEquals(item, entry));
        if (remove < 0)
        {
            return;
        }
        _all.RemoveAt(remove);
        _dirty = true;
    }

    public void Clear()
    {
        Alive();
        _all.Clear();
        _dirty = true;
    }

    public void Refresh()
    {
        Alive();
        _dirty = true;
        _refresh = true;
    }

    public void SetViewport(float width, float height, double scrollOffset = 0d)
    {
        Alive();
        if (!IsValidViewport(width, height, scrollOffset))
        {
            // The exception names width whichever argument failed.
            throw new ArgumentOutOfRangeException(nameof(width));
        }
        _width = width;
        _height = height;
        // A pending ScrollTo target wins over the host's offset, so a stale scroll value cannot
        // undo the jump before it lands.
        _offset = _scrollRequest ?? scrollOffset;
        // Without stretching anchors, this fixed size is what gives the scroll surface real bounds.
        if (Root.AnchorLeft == Root.AnchorRight && Root.AnchorTop == Root.AnchorBottom)
        {
            Root.Size = new Vector2(width, height);
        }
    }

    private static bool IsValidViewport(float width, float height, double scrollOffset) =>
        float.IsFinite(width) && float.IsFinite(height) && double.IsFinite(scrollOffset) &&
        width > 0f && height > 0f && scrollOffset >= 0d;

    /// <summary>
    /// Columns uses the current CellWidth, so the result depends on the cell size already set.
    /// Example: width 400, Padding.X 10, Spacing 5, 3 columns gives (400 - 20 - 10) / 3 ≈ 123.3 for
    /// both sides. A later ApplyMetrics with dirty token metrics overwrites this.
    /// </summary>
    public void ForceSquareCells()
    {
        int columns = Columns();
        CellWidth = RowHeight = (_width - Padding.X * 2f - Spacing * (columns - 1)) / columns;
    }

    public void PostTick()
    {
        Alive();
        // Metrics come first so that token-derived sizes go through ValidateCells too.
        ApplyMetrics();
        ValidateCells();
        if (_dirty) Rebuild();
        ListCellMetrics cell = Cell();
        GridShape shape = Shape();
        // Captured before LayOut rebinds slots, so focus can be put back even if the focused
        // widget is recycled or destroyed.
        T focused = FocusedEntry();
        float contentHeight = ListGeometry.ContentHeight(shape.Rows, cell);
        // For example, content 1000 high in a 300 viewport allows offsets 0 to 700; content
        // shorter than the viewport pins the offset to 0.
        _offset = Math.Clamp(_offset, 0d, (double)Math.Max(0f, contentHeight - _height));
        _content.CustomMinimumSize = new Vector2(0, contentHeight);
        _content.Size = new Vector2(_width, contentHeight);
        // Offsetting children inside a scroll content is not the same as scrolling the viewport.
        Root.ScrollVertical = (int)_offset;
        if (_scrollRequest.HasValue)
        {
            // While the container has not reached the target, the request stays, updated to the
            // clamped offset, and is reapplied on the next tick.
            bool reached = Math.Abs(Root.ScrollVertical - _offset) < 1d;
            _scrollRequest = _offset;
            if (reached) _scrollRequest = null;
        }
        // Row layout owns only rows intersecting the viewport, while the
        // content keeps a real scroll range. Static rebuild ticks do not
        // recreate widgets; pagination, refresh, or a new window do.
        LayoutKey key = new(_offset, _width, _height, RefreshCount, cell, shape, Grid);
        if (_refresh || _laidOut != key)
        {
            LayOut(shape, cell);
            _laidOut = key;
            LayoutCount++;
        }
        // Cleared only after layout, so Bind repaints through UpdateAction on exactly one pass
        // after a refresh.
        _refresh = false;
        KeepFocusVisible(focused, shape, cell);
    }

    public void ScrollTo(T entry)
    {
        Alive();
        int active = ShowPageOf(entry);
        if (active < 0)
        {
            return;
        }
        // Shape is computed after ShowPageOf, so the row belongs to the entry's page.
        int row = Shape().CellOf(active).Row;
        // Puts the row at the top, whereas FocusEntry scrolls only as far as needed to show it.
        _offset = ListGeometry.RowOffset(row, Cell());
        RequestScroll();
        // Runs the tick now so the entry has a laid-out widget before this returns.
        PostTick();
    }

    public bool FocusEntry(T entry)
    {
        Alive();
        int active = ShowPageOf(entry);
        if (active < 0)
        {
            return false;
        }
        // The entry's row must be revealed before focus is taken.
        int row = Shape().CellOf(active).Row;
        _offset = ListGeometry.EnsureRowVisible(_offset, row, _height, Cell());
        RequestScroll();
        PostTick();
        // Null when the row could not be laid out, in which case the method reports false.
        IEntryWidget widget = WidgetFor(entry);
        widget?.Root.GrabFocus();
        return widget != null;
    }

    public IEntryWidget WidgetFor(T entry)
    {
        // Searches only the current slots, so entries outside the laid-out rows return null.
        Slot slot = _slots.FirstOrDefault(item => ReferenceEquals(item.Bound, entry));
        return slot?.Widget;
    }

    /// <summary>
    /// Frees every slot widget, then Root and PageStrip. A second call does nothing; other public
    /// members throw through Alive afterwards.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        foreach (Slot slot in _slots)
        {
            Destroy(slot);
        }
        _slots.Clear();
        Detach(Root);
        Detach(PageStrip);
        _disposed = true;
    }

    private void TurnPage(int step)
    {
        // The scroll offset is a viewport into the new page, not a remembered position in the
        // previous pagination window.
        Page += step;
        // The Page setter clamps negative steps; stepping past the last page is corrected by the
        // next Rebuild.
        _offset = 0d;
    }

    private void ResetPosition()
    {
        // The backing field is written directly so the Page setter's logic is skipped; the new
        // filter or category always starts at the top of page one.
        _page = 0;
        _offset = 0d;
        _scrollRequest = null;
        _dirty = true;
    }

    private void RequestScroll()
    {
        // Outside the tree there is no viewport to confirm the scroll, so only _offset is used.
        if (Root.IsInsideTree())
        {
            _scrollRequest = _offset;
        }
    }

    /// <summary>
    /// Returns the entry's index in Active, or -1 when the filter hides it. Example: with 20
    /// entries per page, filtered index 45 selects page 2 and comes back as Active index 5.
    /// </summary>
    private int ShowPageOf(T entry)
    {
        if (_dirty)
        {
            Rebuild();
        }
        int filtered = IndexOf(Filtered, entry);
        if (filtered < 0)
        {
            return -1;
        }
        if (_query.EntriesPerPage > 0 && filtered / _query.EntriesPerPage != _page)
        {
            _page = filtered / _query.EntriesPerPage;
            Rebuild();
        }
        return IndexOf(Active, entry);
    }

    private void Rebuild()
    {
        // The category tree is built before the view so that the default root chosen below can
        // feed _selected into the pipeline run.
        _categories.Rebuild(ListPipeline.Listable(_all, _query), _query.CategoryExtractor, _localizer);
        if (!_initialCategory && _categories.Roots.Count > 0)
        {
            // The ??= keeps a category the caller set before the first rebuild.
            _selected ??= _categories.Roots[0].SubPath;
            _initialCategory = true;
        }
        _view = ListPipeline.Run(_all, _query, _filterText, _selected, _page, _words);
        // The pipeline may clamp the requested page, and the clamped value is kept.
        _page = _view.Page;
        PageStrip.Visible = _view.PageCount > 1;
        _pageLabel.Text = PageLabel;
        _previous.Disabled = !CanPrevious;
        _next.Disabled = !CanNext;
        _dirty = false;
        RefreshCount++;
    }

    private void ApplyMetrics()
    {
        // Custom cell kinds keep caller-set metrics; token values are read only in the tree, since
        // UiTokens takes them from Root.
        if (!NeedsTokenMetrics())
        {
            return;
        }
        ListTokenValues values = ListTokenValues.From(new UiTokens(Root));
        ListCellMetrics metrics = ListMetrics.For(_kind, values, _touch);
        CellWidth = metrics.CellWidth;
        RowHeight = metrics.RowHeight;
        Spacing = metrics.Spacing;
        Padding = metrics.Padding;
        FillWidth = metrics.FillWidth;
        int height = values.ControlHeightFor(_touch);
        // Page buttons become square at the theme's control height for the current touch mode.
        Vector2 minimum = new(height, height);
        _next.CustomMinimumSize = minimum;
        _previous.CustomMinimumSize = minimum;
        _metricsDirty = false;
        // New metrics change cell sizes, so every widget is laid out and repainted.
        _refresh = true;
    }

    private bool NeedsTokenMetrics() => _metricsDirty && _kind != ListCellKind.Custom && Root.IsInsideTree();

    private void ValidateCells()
    {
        if (!HasValidCells())
        {
            throw new InvalidOperationException("Invalid list cell dimensions.");
        }
    }

    /// <summary>
    /// Padding is not checked; cells need a positive finite size and non-negative spacing.
    /// </summary>
    private bool HasValidCells() =>
        float.IsFinite(RowHeight) &&
        float.IsFinite(CellWidth) &&
        float.IsFinite(Spacing) &&
        RowHeight > 0f && CellWidth > 0f && Spacing >= 0f;

    private ListCellMetrics Cell() => new(CellWidth, RowHeight, Spacing, Padding, FillWidth);

    private int Columns() => ListGeometry.Columns(Grid, Constraint, ConstraintCount, Active.Count, _width, Cell());

    private GridShape Shape()
    {
        int columns = Columns();
        return GridShape.For(columns, Active.Count, StartHorizontal, StartRight, StartBottom);
    }

    private void LayOut(GridShape shape, ListCellMetrics cell)
    {
        // One row beyond the visible count is included to cover a partly visible row at the
        // bottom, capped at the shape's row count.
        int rows = ListGeometry.VisibleRows(_height, cell);
        int firstRow = ListGeometry.FirstRow(_offset, cell);
        float width = ListGeometry.CellWidth(Grid, shape.Columns, _width, cell);
        List<(T Item, PackedScene Widget, int Row, int Column)> visible = VisibleCells(shape, firstRow, Math.Min(shape.Rows, firstRow + rows + 1));
        // Entries about to be shown, so Claim never takes a slot still bound to one of them for a
        // different entry.
        HashSet<T> retained = new(visible.Select(item => item.Item), ReferenceEqualityComparer.Instance);
        List<Slot> available = [.. _slots];
        List<Slot> next = [];
        foreach ((T item, PackedScene template, int row, int column) in visible)
        {
            Slot slot = Claim(available, item, template, retained);
            next.Add(slot);
            Bind(slot, item);
            // Example: Padding.X 8, cell width 100, spacing 4, column 2 gives x = 8 + 2 × 104 =
            // 216.
            float x = cell.Padding.X + column * (width + cell.Spacing);
            float y = cell.Padding.Y + row * (cell.RowHeight + cell.Spacing);
            slot.Widget.Root.Position = new Vector2(x, y);
            slot.Widget.Root.Size = new Vector2(width, cell.RowHeight);
            slot.Widget.Root.Visible = true;
        }
        // Keeps spare slots up to one extra row beyond the visible rows, capped at the entry
        // count. For example 3 columns and 5 visible rows give 18. Slots beyond that are destroyed
        // below.
        int target = Math.Min(Active.Count, shape.Columns * (rows + 1));
        KeepSpares(available, next, target);
        foreach (Slot spare in available)
        {
            Destroy(spare);
        }
        _slots.Clear();
        _slots.AddRange(next);
    }

    private List<(T Item, PackedScene Widget, int Row, int Column)> VisibleCells(GridShape shape, int firstRow, int endRow)
    {
        List<(T, PackedScene, int, int)> result = [];
        for (int row = firstRow; row < endRow; row++)
        {
            for (int column = 0; column < shape.Columns; column++)
            {
                // Negative indexes mark grid positions that hold no entry, such as the gaps in a
                // short last row.
                int index = shape.IndexAt(row, column);
                if (index < 0)
                {
                    continue;
                }
                T item = Active[index];
                // Without a chooser the template is null, and such slots are built by the factory.
                result.Add((item, _chooser?.Invoke(item), row, column));
            }
        }
        return result;
    }

    private Slot Claim(List<Slot> available, T item, PackedScene template, HashSet<T> retained)
    {
        // First choice is a slot of the same template already bound to this item, so no rebind is
        // needed. Next is any same-template slot whose entry will not be shown. Spares from
        // KeepSpares have a null template and match only null.
        Slot slot = available.FirstOrDefault(candidate => SameTemplate(candidate, template) && ReferenceEquals(candidate.Bound, item))
            ?? available.FirstOrDefault(candidate => SameTemplate(candidate, template) && !Retained(candidate, retained));
        if (slot != null)
        {
            available.Remove(slot);
            return slot;
        }
        IEntryWidget widget = NewWidget(template);
        Adopt(widget);
        return new Slot(widget, template);
    }

    private IEntryWidget NewWidget(PackedScene template) =>
        template is null ? _factory() : Instantiate(template);

    private static bool SameTemplate(Slot slot, PackedScene template) => ReferenceEquals(slot.Template, template);

    private static bool Retained(Slot slot, HashSet<T> retained) => slot.Bound is not null && retained.Contains(slot.Bound);

    private void Bind(Slot slot, T item)
    {
        // Widget.Bind runs only when the entry changes; UpdateAction also runs on a refresh pass.
        bool changed = !ReferenceEquals(slot.Bound, item);
        if (changed)
        {
            slot.Widget.Bind(item);
            slot.Bound = item;
        }
        // A recycled widget has already been painted by its new row item; data refresh reapplies
        // labels and selection flags after pagination/filter state has changed.
        if (changed || _refresh)
        {
            UpdateAction?.Invoke(slot.Widget, item);
        }
    }

    private void KeepSpares(List<Slot> available, List<Slot> next, int target)
    {
        // A category/page shrink must hide leftovers now. Destroying them would throw
        // away the reusable control that the nearby still-rendered page may claim next tick.
        while (next.Count < target)
        {
            Slot spare;
            if (available.Count > 0)
            {
                spare = available[0];
                available.RemoveAt(0);
            }
            else
            {
                IEntryWidget created = _factory();
                Adopt(created);
                spare = new Slot(created, null);
            }
            if (spare.Bound != null)
            {
                // Only bound spares are unbound, so a fresh or already idle widget is not unbound
                // twice.
                spare.Widget.Unbind();
            }
            spare.Bound = null;
            spare.Widget.Root.Visible = false;
            next.Add(spare);
        }
    }

    private void Adopt(IEntryWidget widget)
    {
        _content.AddChild(widget.Root);
        // The panel, not every template, owns list navigation. This keeps reusable rows small
        // while direct keyboard movement still follows the same filtered/sorted/paged scope as
        // drawing and selection. The handler is attached once at adoption time and reads the
        // widget's bound entry.
        widget.Root.GuiInput += input => OnWidgetInput(widget, input);
    }

    private void OnWidgetInput(IEntryWidget widget, InputEvent input)
    {
        // Input on an unbound widget, or input that maps to no move, is left alone.
        if (widget.Bound is not T item || MoveFor(input) is not { } move)
        {
            return;
        }
        int current = IndexOf(Active, item);
        int? target = ListFocus.Target(Shape(), current, move);
        if (target is not { } index)
        {
            return;
        }
        // Moves the grid cannot resolve are left to the row's own focus handling.
        widget.Root.AcceptEvent();
        FocusEntry(Active[index]);
    }

    private static FocusMove? MoveFor(InputEvent input)
    {
        foreach ((string action, FocusMove move) in ListFocus.Actions)
        {
            // The first matching action in ListFocus.Actions wins; echo is allowed, so a held key
            // keeps moving.
            if (input.IsActionPressed(action, true))
            {
                return move;
            }
        }
        return null;
    }

    private T FocusedEntry()
    {
        foreach (Slot slot in _slots)
        {
            if (HasFocusedEntry(slot))
            {
                return slot.Bound;
            }
        }
        return null;
    }

    /// <summary>
    /// The tree check comes first, so widgets outside the scene tree are skipped.
    /// </summary>
    private static bool HasFocusedEntry(Slot slot) =>
        slot.Bound != null && slot.Widget.Root.IsInsideTree() && slot.Widget.Root.HasFocus();

    private void KeepFocusVisible(T focused, GridShape shape, ListCellMetrics cell)
    {
        // Nothing to do when nothing had focus or the focused entry still has a widget.
        if (focused == null || WidgetFor(focused) != null)
        {
            return;
        }
        int active = IndexOf(Active, focused);
        // The entry left the active page, so focus is dropped rather than left on a recycled
        // widget.
        if (active < 0)
        {
            Root.GetViewport()?.GuiReleaseFocus();
            return;
        }
        (int first, int last) = ListGeometry.WhollyVisibleRows(_offset, _height, shape.Rows, cell);
        // Moves focus to the nearest entry in the rows that are fully on screen.
        int clamped = ListFocus.Clamp(shape, active, first, last);
        IEntryWidget target = WidgetFor(Active[clamped]);
        if (target is null)
        {
            Root.GetViewport()?.GuiReleaseFocus();
            return;
        }
        target.Root.GrabFocus();
    }

    private static int IndexOf(IReadOnlyList<T> entries, T entry)
    {
        // Linear search by reference; -1 when absent.
        for (int index = 0; index < entries.Count; index++)
        {
            if (ReferenceEquals(entries[index], entry))
            {
                return index;
            }
        }
        return -1;
    }

    private static IEntryWidget Instantiate(PackedScene template)
    {
        Node instance = template.Instantiate();
        if (instance is IEntryWidget widget)
        {
            return widget;
        }
        // The wrong node is freed before throwing so it does not leak outside the tree.
        instance.Free();
        throw new InvalidOperationException("List template root must implement IEntryWidget.");
    }

    private static void Destroy(Slot slot)
    {
        // Unbinds before freeing so the widget lets go of its entry first.
        slot.Widget.Unbind();
        Detach(slot.Widget.Root);
    }

    private static void Detach(Control control)
    {
        control.GetParent()?.RemoveChild(control);
        // Free releases the node at once, not at the end of the frame.
        control.Free();
    }

    private void Alive()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(ListPanel<T>));
    }

    private void StylePrevious()
    {
        ListStyles.Apply(_previous, "ListChoice");
    }

    private void StyleNext()
    {
        ListStyles.Apply(_next, "ListChoice");
    }

    private void OnPreviousPressed()
    {
        TurnPage(-1);
    }

    private void OnNextPressed()
    {
        TurnPage(1);
    }

    private void OnTouchParentChanged()
    {
        // Only flags the metrics; the next PostTick reapplies them if the kind is not Custom and
        // Root is in the tree.
        _metricsDirty = true;
    }

    /// <summary>
    /// Pairs a widget with the template it was built from (null for factory widgets) and the entry
    /// it currently shows (null for a spare).
    /// </summary>
    private sealed class Slot
    {
        public readonly IEntryWidget Widget;
        public readonly PackedScene Template;
        public T Bound;

        public Slot(IEntryWidget widget, PackedScene template)
        {
            Widget = widget;
            Template = template;
        }
    }

    /// <summary>
    /// Value equality of this record struct is what PostTick compares; a change in offset,
    /// viewport, rebuild count, cell metrics, shape or grid mode means a new layout.
    /// </summary>
    private readonly record struct LayoutKey(
        double Offset,
        float Width,
        float Height,
        int RefreshCount,
        ListCellMetrics Cell,
        GridShape Shape,
        bool Grid);
}
