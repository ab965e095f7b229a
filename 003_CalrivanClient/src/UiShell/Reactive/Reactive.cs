using System.Collections.Generic;
using System.Globalization;
using Godot;

namespace Calrivan.Client.UiShell.Reactive
{
    /// <summary>
    /// A cell: component state that can change, that says it changed, and that
    /// never repaints anything — the work that reads it does. A cell is the whole
    /// reactive core: nothing else in the component host knows more than "this
    /// value became that one" (`HG:UI:A-035`).
    /// </summary>
    /// <remarks>
    /// Deliberately the smallest reactive shape that works under Godot: a value
    /// and one event. There are no signals here, no tree scanning and no
    /// dictionary watchers; a component declares its reads once at wiring time
    /// (<see cref="Bindings.On{T}(Observable{T}, System.Action{T}, bool)"/>) and
    /// the value carries its own dependents. Set-if-equal is the default, so an
    /// idle wire re-emits nothing (`HG:UI:A-035`).
    /// </remarks>
    public sealed class Observable<T>
    {
        /// <summary>
        /// Without a comparer this is the type's default equality. For a reference type that does
        /// not override Equals, that means identity, so setting the same mutated instance again
        /// publishes nothing.
        /// </summary>
        private readonly System.Collections.Generic.IEqualityComparer<T> _equal;

        /// <summary>Builds a cell holding <paramref name="initial"/> — the value a
        /// hydrating screen would otherwise invent (`HG:UI:A-035`).</summary>
        public Observable(T initial, System.Collections.Generic.IEqualityComparer<T>? equal = null)
        {
            Value = initial;
            _equal = equal ?? System.Collections.Generic.EqualityComparer<T>.Default;
        }

        /// <summary>The current value.</summary>
        public T Value { get; private set; }

        /// <summary>Raised once per change, after <see cref="Value"/> is updated.</summary>
        public event System.Action<T>? Changed;

        /// <summary>Bumps on every real change.</summary>
        public long Version { get; private set; }

        /// <summary>Subscribers attached right now.</summary>
        public int Subscribers => Changed?.GetInvocationList().Length ?? 0;

        /// <summary>
        /// Assigns and, only on a real change, publishes. Returns whether it did
        /// (`HG:UI:A-035`).
        /// </summary>
        public bool Set(T value)
        {
            if (_equal.Equals(Value, value))
            {
                return false;
            }

            // Value and Version change before Changed is raised, so a handler that reads the cell
            // sees the new value. A handler that calls Set again re-enters this method before the
            // first call returns.
            Value = value;
            Version++;
            Changed?.Invoke(value);
            return true;
        }
    }

    /// <summary>
    /// A component's subscriptions, unwound as one object.
    /// </summary>
    /// <remarks>
    /// The harness does not know what to unsubscribe — that knowledge lives in
    /// each component's scene (`HG:UI:A-035`). What the harness does own is that
    /// every binding a tree makes registers its own undo on this handle and the
    /// handle unwinds them in LIFO order.
    /// </remarks>
    public sealed class Bindings : System.IDisposable
    {
        private readonly System.Collections.Generic.List<System.Action> _undo = new();

        /// <summary>Bindings still registered — after a tree is gone this is zero
        /// for every handle its screens created (`HG:UI:A-035`).</summary>
        public int Count => _undo.Count;

        /// <summary>How many times any bound handler ran — a teardown test reads it
        /// to prove a freed tree republishes nothing (`HG:UI:A-035`).</summary>
        public long Runs { get; private set; }

        /// <summary>Subscribes a parameterless handler and records its own undo.</summary>
        public void On(
            System.Action<System.Action> subscribe,
            System.Action<System.Action> unsubscribe,
            System.Action handler,
            bool runNow = true)
        {
            void Wrapped()
            {
                Runs++;
                handler();
            }

            // The undo is recorded only after subscribe returns, so a subscribe that throws leaves
            // nothing to unwind.
            subscribe(Wrapped);
            // The undo passes the same local function again. Delegates with the same target and
            // method compare equal, so unsubscribe removes exactly this binding's handler.
            _undo.Add(() => unsubscribe(Wrapped));
            if (runNow)
            {
                // The initial run goes through Wrapped, so it counts in Runs like any later one.
                Wrapped();
            }
        }

        /// <summary>Subscribes a one-argument shape — a slider's <c>ValueChanged</c>,
        /// a file dialog's <c>FileSelected</c>.</summary>
        public void On<T>(
            System.Action<System.Action<T>> subscribe,
            System.Action<System.Action<T>> unsubscribe,
            System.Action<T> handler)
        {
            void Wrapped(T value)
            {
                Runs++;
                handler(value);
            }

            subscribe(Wrapped);
            _undo.Add(() => unsubscribe(Wrapped));
        }

        /// <summary>Subscribes a cell's changes and pushes its current value
        /// through once, so the handler cannot be out of step with the state.</summary>
        public void On<T>(Observable<T> value, System.Action<T> handler, bool runNow = true)
        {
            void Wrapped(T v)
            {
                Runs++;
                handler(v);
            }

            value.Changed += Wrapped;
            // Removal matches the delegate added above because both refer to the same local
            // function and closure.
            _undo.Add(() => value.Changed -= Wrapped);
            if (runNow)
            {
                Wrapped(value.Value);
            }
        }

        /// <summary>Registers a plain undo — a <c>TreeExiting</c> clear, a resource
        /// created per run and freed with it.</summary>
        public void Add(System.Action undo) => _undo.Add(undo);

        /// <summary>Unwinds every registered binding, last first. Safe to call
        /// twice: the second run finds nothing.</summary>
        public void Dispose()
        {
            // Last registered is undone first, so a binding made on top of an earlier one is gone
            // before the thing it leaned on.
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                _undo[i]();
            }
            // Once cleared, a second Dispose finds nothing to run, and Count reads zero.
            _undo.Clear();
        }
    }

    /// <summary>
    /// A keyed region: each item of an ordered collection is one child node, and
    /// a change to the collection creates, moves or frees exactly that node — so
    /// every retained child outside the change is identity-stable and publishes
    /// nothing (`HG:UI:A-035`).
    /// </summary>
    /// <remarks>
    /// What this adds over a rebuild is that each item keeps its own node — and
    /// therefore whatever its watchers had captured — for as long as its key
    /// survives.
    /// </remarks>
    public sealed class KeyedRows<T, TNode> where TNode : Control
    {
        private readonly Node _parent;
        private readonly System.Func<T, string> _key;
        private readonly System.Func<T, TNode> _create;
        private readonly System.Action<TNode, T> _update;
        private readonly System.Collections.Generic.Dictionary<string, TNode> _byKey = new();
        private readonly System.Collections.Generic.List<TNode> _rows = new();
        private readonly System.Collections.Generic.List<string> _keys = new();

        /// <summary>Builds a keyed region. <paramref name="create"/> builds a fresh
        /// row for a key seen for the first time; <paramref name="update"/> writes
        /// an existing row's data and runs on every <c>Show</c>, so a retained row
        /// keeps its watchers while its content follows the collection.</summary>
        public KeyedRows(
            Node parent,
            System.Func<T, string> key,
            System.Func<T, TNode> create,
            System.Action<TNode, T> update)
        {
            _parent = parent;
            _key = key;
            _create = create;
            _update = update;
        }

        /// <summary>The row <paramref name="control"/> belongs to, by identity or by
        /// descent.</summary>
        public int IndexOf(Control control)
        {
            if (control == null)
                return -1;
            for (int i = 0; i < _rows.Count; i++)
            {
                if (ReferenceEquals(_rows[i], control) || _rows[i].IsAncestorOf(control))
                    return i;
            }
            return -1;
        }

        /// <summary>Names row <paramref name="index"/> — the panel's accessibility
        /// name scheme, kept if a widget elsewhere borrows it.</summary>
        public System.Func<int, string> NameOf { get; init; }

        /// <summary>The rows, in order.</summary>
        public System.Collections.Generic.IReadOnlyList<TNode> Rows => _rows;

        /// <summary>How many rows this region has created.</summary>
        public int Created { get; private set; }

        /// <summary>How many rows this region has freed.</summary>
        public int Freed { get; private set; }

        /// <summary>Renders <paramref name="items"/>: keeps, reorders, creates and
        /// frees, touching only what the key says changed. A second item with a key
        /// already on screen gets a <c>#n</c> of its own so two equal rows cannot
        /// share a node.</summary>
        public void Show(System.Collections.Generic.IEnumerable<T> items)
        {
            // What had keyboard focus, captured before any node moves: Godot
            // clears focus the moment a focused node is freed or pulled out of
            // its tree.
            Control hadFocus = _parent.IsInsideTree() ? _parent.GetViewport()?.GuiGetFocusOwner() : null;
            // This is an index into the previous rows. It is -1 when nothing has focus or the
            // focus sits outside this region, and then no freed row can match it.
            int focusedRow = IndexOf(hadFocus);

            var keyCount = new System.Collections.Generic.Dictionary<string, int>();
            var next = new System.Collections.Generic.List<TNode>();
            var nextKeys = new System.Collections.Generic.List<string>();
            foreach (T item in items)
            {
                string key = _key(item);
                // Repeats of a key are numbered by occurrence: items keyed "a", "a", "a" become
                // "a", "a#2", "a#3". Each repeat therefore reuses its own node from the previous
                // Show, in the same order.
                keyCount[key] = keyCount.TryGetValue(key, out int seen) ? seen + 1 : 1;
                if (keyCount[key] > 1)
                    key = key + "#" + keyCount[key].ToString(CultureInfo.InvariantCulture);

                if (!_byKey.TryGetValue(key, out TNode row))
                {
                    row = _create(item);
                    _byKey[key] = row;
                    _parent.AddChild(row);
                    Created++;
                }

                // Update runs for new and retained rows alike, so a row just created also gets its
                // data written here.
                _update(row, item);
                next.Add(row);
                nextKeys.Add(key);
            }

            // Free what left, then put what remains in order — order is not a
            // side effect of Free.
            bool focusWasFreed = false;
            var keep = new System.Collections.Generic.HashSet<string>(nextKeys);
            for (int i = 0; i < _keys.Count; i++)
            {
                // The old rows and old keys are parallel lists, so position i names the same row
                // in both.
                if (keep.Contains(_keys[i]))
                    continue;
                TNode gone = _rows[i];
                focusWasFreed |= i == focusedRow;
                _byKey.Remove(_keys[i]);
                // The row leaves the parent now, while QueueFree only frees it later. Without the
                // removal, a row waiting to be freed would still count among the children and
                // shift the GetIndex and MoveChild positions below.
                _parent.RemoveChild(gone);
                gone.QueueFree();
                Freed++;
            }
            for (int i = 0; i < next.Count; i++)
            {
                // Positions count from the parent's first child, so the rows end up as children 0
                // to n-1, ahead of any other child. Only rows out of place are moved.
                if (next[i].GetIndex() != i)
                    _parent.MoveChild(next[i], i);
            }
            Rename(next);

            // The old lists are replaced only after the freeing loop, because that loop reads them
            // by old position.
            _rows.Clear();
            _rows.AddRange(next);
            _keys.Clear();
            _keys.AddRange(nextKeys);

            // A focused row that was freed leaves keyboard focus stranded; the
            // row now at its place (or the last one) takes it back instead, if it
            // is still focusable and visible.
            if (focusWasFreed && _rows.Count > 0)
            {
                // The index is clamped to the new row count: if old row 4 had focus and was freed,
                // leaving 3 rows, row 2 takes focus.
                TNode heir = _rows[System.Math.Min(focusedRow, _rows.Count - 1)];
                if (heir != null && heir.FocusMode != Control.FocusModeEnum.None && heir.IsVisibleInTree())
                    heir.GrabFocus();
            }
        }

        // Each row first takes a neutral name derived from its instance id, then
        // the final batch is assigned, so no intermediate rename collides with a
        // sibling's final name.
        private void Rename(System.Collections.Generic.List<TNode> rows)
        {
            if (NameOf == null)
                return;
            // When every row already carries its final name, both renaming passes are skipped, so
            // a Show that changed nothing renames nothing.
            bool unchanged = true;
            for (int i = 0; i < rows.Count && unchanged; i++)
            {
                unchanged = (string)rows[i].Name == NameOf(i);
            }
            if (unchanged)
                return;

            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Name = "KeyedRow_" + rows[i].GetInstanceId().ToString(CultureInfo.InvariantCulture);
            }
            for (int i = 0; i < rows.Count; i++)
            {
                rows[i].Name = NameOf(i);
            }
        }

        /// <summary>Empties the region, freeing every row (`HG:UI:A-035`).</summary>
        public void Clear() => Show(System.Array.Empty<T>());
    }
}
