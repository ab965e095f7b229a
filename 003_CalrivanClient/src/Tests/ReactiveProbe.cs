using System;
using System.Linq;
using Godot;
using Calrivan.Client.UiShell.Reactive;

namespace Calrivan.Client.Tests;

/// <summary>The reactive-update seam's door — the three proved gotchas, driven through the REAL
/// <see cref="KeyedRows{TKey,TRow}"/> and <see cref="Bindings"/> (the docs/UI_UPDATE_PATTERN.md house
/// pattern), so a headless e2e after reconciles can ASSERT the fixes instead of asking a human.</summary>
[GlobalClass]
public partial class ReactiveProbe : VBoxContainer
{
    KeyedRows<(string Key, string Text), Button> _rows = null!;

    public override void _Ready()
    {
        // Rows are matched by Key, so the same key keeps its Button across reconciles and only its
        // text is rewritten.
        _rows = new KeyedRows<(string Key, string Text), Button>(this, it => it.Key, _ =>
        {
            // FocusMode All lets the rows take keyboard focus, which FocusRow and Focused rely on.
            var button = new Button { FocusMode = FocusModeEnum.All };
            return button;
        }, (button, it) => button.Text = it.Text)
        {
            // Names follow position, not key, so State shows a reused row renamed when it moves.
            NameOf = index => "Row_" + index
        };
    }

    /// <summary>Reconcile to <c>key=text</c> pairs (comma-separated, deliberately id-free text); "" clears
    /// to the empty path. Returns the resulting focus + the headline counters.</summary>
    public string Show(string items)
    {
        // "".Split(',') would give one empty piece and fail at [1], hence the explicit empty case;
        // every piece needs an "=", and text after a second "=" is dropped.
        _rows.Show(items.Length == 0 ? Array.Empty<(string, string)>() : items.Split(',').Select(p => (p.Split('=')[0], p.Split('=')[1])).ToArray());
        return State();
    }

    public void FocusRow(int index) => _rows.Rows[index].GrabFocus();

    public string Focused()
    {
        // A focused control that is not a Button reports "-", the same as no focus.
        var owner = GetViewport().GuiGetFocusOwner() as Button;
        return owner == null ? "-" : owner.Text;
    }

    public string State() =>
        string.Join(" ", _rows.Rows.Select(r => r.Name + ":" + r.Text))
        + $" created={_rows.Created} freed={_rows.Freed} children={GetChildCount()}";

    /// <summary>Subscribe an observable and a plain event through one <see cref="Bindings"/>, fire both,
    /// dispose, fire again — the counters before and after show nothing stays subscribed.</summary>
    public string BindingsRoundTrip()
    {
        var value = new Observable<int>(1, null);
        var seen = 0;
        Action? changed = null;
        var bindings = new Bindings();
        bindings.On<int>(value, v => seen += v, true);
        bindings.On(h => changed += h, h => changed -= h, () => seen += 100, true);
        value.Set(2);
        // Setting the same value twice lets the before counters show whether a repeat set counts
        // as a change.
        value.Set(2);
        changed?.Invoke();
        var before = $"seen={seen} runs={bindings.Runs} live={bindings.Count} subs={value.Subscribers} version={value.Version}";
        bindings.Dispose();
        value.Set(3);
        // ?. keeps this firing safe once disposal has removed the last handler and left the event
        // null.
        changed?.Invoke();
        return before + $" after seen={seen} live={bindings.Count} subs={value.Subscribers} handlers={(changed == null ? 0 : changed.GetInvocationList().Length)}";
    }
}
