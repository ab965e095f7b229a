using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Godot;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.Settings.KeyInput;

/// <summary>
/// Binding registry behind the Keys settings tab, and the game's input surface.
///
/// The settings store holds the player's overrides only: <c>Current.KeyOverrides</c>, sparse,
/// action id → binding. A mapping is declared once, with its default, and queried by action id:
///   <c>bool up = Registry.IsHeld("core.move_up")</c>
///   <c>var key = Registry.Binding("core.move_up")</c>
///
/// Resolution order: an override wins for a rebindable mapping, then the mapping's default,
/// then <c>InputBinding.NoKey</c> for an unknown id.
///
/// The registry also owns the *groups* the Keys tab sections mappings into. A mapping registered
/// without a group inside an <see cref="EnterModContext"/> scope is put under that mod's own
/// group.
/// </summary>
public sealed class KeyMappingRegistry : IKeyMappingRegistry
{
    public const string NoKeyLabel = "None";
    public const string PadPrefix = "Pad";

    private readonly ISettingsStore _store;
    private readonly IInputState _input;
    private readonly Func<string, string> _tr;
    private readonly List<KeyGroup> _groups = new();
    private readonly List<KeyMapping> _mappings = new();
    private readonly Dictionary<string, KeyMapping> _byId = new(StringComparer.Ordinal);
    /// <summary>
    /// The innermost active mod scope. Each scope links to the one it was entered under.
    /// </summary>
    private ModContext? _modContext;

    /// <summary>
    /// Maps a physical key to the key the label is rendered from. Defaults to
    /// <see cref="LayoutKeyLabel"/>; settable so a test or another host can supply its own
    /// source.
    /// </summary>
    public Func<Key, Key> KeyLabelSource { get; set; } = LayoutKeyLabel;

    /// <param name="translate">
    /// Optional localizer for the names the Settings → Keys tab shows (group / mapping /
    /// modifier / sided-key labels, the pad prefix and the none label). Identity
    /// without it, so a registry used without one renders the reserved names as-is. Not
    /// applied to OS key labels (already OS-localized).
    /// </param>
    public KeyMappingRegistry(ISettingsStore store, IInputState input, Func<string, string>? translate = null)
    {
        _store = store;
        _input = input;
        // Identity translation: reserved names render as given.
        _tr = translate ?? ((string s) => s);
    }

    /// <summary>
    /// A registry with every core mapping declared (<see cref="KeyCatalog"/>). Per-platform
    /// defaults are resolved against <paramref name="platformName"/> (null → the live one).
    /// </summary>
    public static KeyMappingRegistry WithCatalog(ISettingsStore store, IInputState input,
        Func<string, string>? translate = null, string? platformName = null)
    {
        KeyMappingRegistry registry = new(store, input, translate);
        // A null platform name resolves defaults against the live platform.
        KeyCatalog.Current.RegisterInto(registry, platformName);
        return registry;
    }

    // --- Groups and the mapping table -------------------------------------------------------

    /// <summary>Every group, in registration order — what the Keys tab sections by.</summary>
    public IReadOnlyList<KeyGroup> Groups => _groups;

    /// <summary>Every registered mapping of one group, in registration order. Empty for a group
    /// nothing belongs to.</summary>
    public IReadOnlyList<KeyMapping> MappingsInGroup(string groupId)
        => _mappings.Where(m => m.GroupId == groupId).ToList();

    /// <summary>Every registered mapping whose group is not a registered group — the Keys tab's
    /// trailing section, so a typo or a mod invention is still visible and rebindable.</summary>
    public IReadOnlyList<KeyMapping> Ungrouped()
        => _mappings.Where(m => FindGroup(m.GroupId) is null).ToList();

    /// <summary>The mapping behind an action id. Unknown id → null.</summary>
    public KeyMapping? Mapping(string actionId) => _byId.TryGetValue(actionId, out var found) ? found : null;

    /// <summary>The translated display name of the group registered under
    /// <paramref name="groupId"/>, or null for an unknown group.</summary>
    public string? GroupName(string groupId)
    {
        KeyGroup? group = FindGroup(groupId);
        // Translation happens on each call, so a language change shows without re-registering.
        return group != null ? _tr(group.DisplayName) : null;
    }

    /// <summary>Every user-facing string this registry's data renders: group, mapping (label +
    /// description), then the mouse-button / sided-modifier / modifier / none-label /
    /// pad-prefix tables the tab shows. Key labels are left out (OS-localized).
    /// Distinct, ordered, for the localization coverage gate.</summary>
    public IEnumerable<string> ExtractStrings()
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<string> order = [];
        // Null and empty strings are dropped. Duplicates keep their first position, compared
        // ordinally.
        void Add(string? s) { if (!string.IsNullOrEmpty(s) && seen.Add(s)) order.Add(s); }
        foreach (KeyGroup g in _groups)
        {
            Add(g.DisplayName);
        }
        foreach (KeyMapping m in _mappings) { Add(m.DisplayName); Add(m.Description); }
        // Both tables are sorted before they are added, so the output order does not depend on
        // dictionary enumeration.
        foreach (KeyValuePair<MouseButton, string> kv in MouseLabels.OrderBy(kv => kv.Key)) Add(kv.Value);
        foreach (KeyValuePair<(Key, KeyLocation), string> kv in SidedLabels.OrderBy(kv => kv.Value, StringComparer.Ordinal)) Add(kv.Value);
        foreach (KeyModifiers m in InputBinding.ModifierOrder) Add(ModifierLabel(m));
        // These are added in their untranslated form, as the keys the localizer receives.
        Add(NoKeyLabel);
        Add(PadPrefix);
        return order;
    }

    private KeyGroup? FindGroup(string groupId)
    {
        // An empty id never names a group; RegisterGroup rejects one anyway.
        if (string.IsNullOrEmpty(groupId)) return null;
        foreach (KeyGroup group in _groups)
        {
            if (group.Id == groupId) return group;
        }
        return null;
    }

    /// <summary>
    /// Registers one mapping. Re-registering a known id replaces it.
    ///
    /// A mapping that named no group is stamped with the mod of an active
    /// <see cref="EnterModContext"/> scope, whose group is registered on the way. Outside any
    /// context such a mapping keeps an empty group and renders under <see cref="Ungrouped"/>.
    /// </summary>
    public void Register(KeyMapping mapping)
    {
        if (string.IsNullOrEmpty(mapping.Id))
        {
            throw new ArgumentException("key mapping needs an id", nameof(mapping));
        }
        // Removing first drops the old entry from both the list and the id map, so an id is never
        // listed twice. A replaced mapping moves to the end of the registration order.
        Unregister(mapping.Id);
        if (string.IsNullOrEmpty(mapping.GroupId))
        {
            ModContext? context = _modContext;
            if (context != null)
            {
                // RegisterGroup keeps the first group with this id. So the first scope's mod name
                // wins, and a mod id equal to a core group id files the mapping under that core
                // section.
                RegisterGroup(new KeyGroup(context.ModId, context.ModName));
                mapping = mapping with { GroupId = context.ModId };
            }
            else if (mapping.GroupId == null)
            {
                mapping = mapping with { GroupId = "" };
            }
        }
        _mappings.Add(mapping);
        _byId[mapping.Id] = mapping;
    }


    public void Unregister(string actionId)
    {
        if (!_byId.Remove(actionId, out KeyMapping? removed))
        {
            return;
        }
        _mappings.Remove(removed);
    }

    /// <summary>
    /// Registers one group — a titled section of the Keys tab ("Move Up" under "Camera").
    /// Registration order is the section order. Re-registering a known id is a no-op that keeps
    /// the first registration, so a mod can never repaint core's section.
    /// </summary>
    public void RegisterGroup(KeyGroup group)
    {
        if (string.IsNullOrEmpty(group.Id))
        {
            throw new ArgumentException("key group needs an id", nameof(group));
        }
        // The first registration wins, and its position fixes the section order.
        if (FindGroup(group.Id) is null)
        {
            _groups.Add(group);
        }
    }

    /// <summary>
    /// Attributes the enclosing block's <see cref="Register"/> calls that name no group to the
    /// named mod's section. Dispose the returned scope to restore the context that was active
    /// before — nesting-safe.
    /// </summary>
    public IDisposable EnterModContext(string modId, string modName)
    {
        ModContext context = new(this, modId, modName, _modContext);
        _modContext = context;
        return context;
    }

    /// <summary>One active <see cref="EnterModContext"/> scope. On dispose, if it is still the
    /// active one, the registry falls back to the nearest enclosing scope that is not disposed
    /// yet; a scope that is no longer the active one leaves the current context alone.</summary>
    private sealed class ModContext : IDisposable
    {
        private readonly KeyMappingRegistry _owner;
        private readonly ModContext? _previous;
        private bool _disposed;

        public string ModId { get; }

        public string ModName { get; }

        public ModContext(KeyMappingRegistry owner, string modId, string modName, ModContext? previous)
        {
            _owner = owner;
            ModId = modId;
            ModName = modName;
            _previous = previous;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            // A scope disposed out of order is only marked here, and the current context stays as
            // it is. Example: enter A, then B, then dispose A; B stays active. When B is disposed,
            // the walk below skips A and restores A's predecessor.
            if (_owner._modContext != this)
            {
                return;
            }
            ModContext? restored = _previous;
            // Skips scopes that were disposed early, so an already-closed mod never becomes the
            // context again.
            while (restored != null && restored._disposed)
            {
                restored = restored._previous;
            }
            _owner._modContext = restored;
        }
    }

    public InputBinding Binding(string actionId)
    {
        KeyMapping? mapping = Mapping(actionId);
        if (mapping is null)
        {
            return InputBinding.NoKey;
        }
        // Overrides are read only for rebindable mappings. A stored override for a mapping that is
        // not rebindable is ignored but stays in the store.
        if (mapping.Rebindable && _store.Current.KeyOverrides.TryGetValue(actionId, out InputBinding bound))
        {
            return bound;
        }
        return mapping.DefaultBinding;
    }

    /// <summary>
    /// Fixed and pad slots are never overridden; they always come from the mapping.
    /// </summary>
    public InputBinding FixedBinding(string actionId) => Mapping(actionId)?.FixedBinding ?? InputBinding.NoKey;

    public InputBinding PadBinding(string actionId) => Mapping(actionId)?.PadBinding ?? InputBinding.NoKey;

    /// <summary>
    /// Machine-managed: the settings tab's rebind capture is the one caller.
    ///
    /// Setting a mapping's own default is not an override — it is the same as no entry at all,
    /// so it clears one (<see cref="ResetToDefault"/>) rather than writing an entry that
    /// duplicates the default. A mapping that is not rebindable is left untouched.
    /// </summary>
    public void SetOverride(string actionId, InputBinding binding)
    {
        KeyMapping? mapping = Mapping(actionId);
        // A null mapping (an unknown id) passes both checks, and its override is still written.
        // Binding ignores it until a rebindable mapping with this id is registered.
        if (mapping != null && !mapping.Rebindable)
        {
            return;
        }
        if (mapping != null && binding == mapping.DefaultBinding)
        {
            ResetToDefault(actionId);
            return;
        }
        // Writing the same value again is skipped, so the store sees no update that changes
        // nothing.
        if (_store.Current.KeyOverrides.TryGetValue(actionId, out InputBinding existing) && existing == binding)
        {
            return;
        }
        _store.Update(s => s with
        {
            KeyOverrides = new Dictionary<string, InputBinding>(s.KeyOverrides, StringComparer.Ordinal) { [actionId] = binding },
        });
    }

    public void ResetToDefault(string actionId)
    {
        // No entry means nothing to remove, and no store update is issued.
        if (!_store.Current.KeyOverrides.ContainsKey(actionId))
        {
            return;
        }
        _store.Update(s =>
        {
            Dictionary<string, InputBinding> overrides = new(s.KeyOverrides, StringComparer.Ordinal);
            overrides.Remove(actionId);
            return s with { KeyOverrides = overrides };
        });
    }

    /// <summary>
    /// True while any of these mappings' bindings is held. Checks the live binding (override
    /// or default), the fixed slot and the pad slot of each.
    ///
    /// A chord additionally looks for each otherwise-unbound modifier action currently held and
    /// tries that augmented chord; an augmented chord bound to its own action belongs to that
    /// action and never fires here (<see cref="ChordFires"/>).
    /// </summary>
    public bool IsHeld(params string[] actionIds) => AnyFires(actionIds, _input.Held);

    public bool IsDown(params string[] actionIds) => AnyFires(actionIds, _input.Down);

    public bool IsUp(params string[] actionIds) => AnyFires(actionIds, _input.Up);

    private bool AnyFires(string[] actionIds, Func<InputBinding, bool> query)
    {
        foreach (string actionId in actionIds)
        {
            // Checks the live, fixed and pad slots in that order and stops at the first that
            // fires, across all ids.
            if (Fires(Binding(actionId), query) || Fires(FixedBinding(actionId), query) || Fires(PadBinding(actionId), query))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// One binding, fired: a chord goes through <see cref="ChordFires"/>; a plain key fires
    /// only while no chord built on that same key is firing, so a chord wins over the plain key
    /// it is built on.
    /// </summary>
    private bool Fires(InputBinding binding, Func<InputBinding, bool> query)
    {
        if (binding.IsChord)
        {
            return ChordFires(binding, query);
        }
        // A plain key yields to any bound chord on the same key that is firing now. Each such
        // check walks every binding again, through ChordFires and IsBoundExactly.
        return query(binding) && !ClaimedByChord(binding, query);
    }

    /// <summary>
    /// A chord fires when its own key+modifiers query fires outright, or when it is extended by
    /// held modifier actions and that augmented chord fires while not itself bound to any action
    /// (<see cref="IsBoundExactly"/>).
    /// </summary>
    private bool ChordFires(InputBinding chord, Func<InputBinding, bool> query)
    {
        if (query(chord))
        {
            return true;
        }
        // The augment set is every modifier that some action binds as a bare key and that is held
        // now, minus those the chord already has. For example, with Ctrl+R bound and Shift bound
        // as its own action and held, this tries Ctrl+Shift+R, so holding Shift does not block
        // Ctrl+R.
        KeyModifiers extra = HeldActionModifiers() & ~chord.Modifiers;
        foreach (KeyModifiers subset in NonEmptySubsets(extra))
        {
            InputBinding augmented = chord with { Modifiers = chord.Modifiers | subset };
            // An augmented chord that some action owns, through its live, fixed or pad slot, is
            // left to that action. This stops Ctrl+R from also firing when Ctrl+Shift+R is bound
            // elsewhere.
            if (query(augmented) && !IsBoundExactly(augmented))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Every modifier that some action is bound to as a plain modifier key and that is held
    /// right now — the augment set for a chord.
    /// </summary>
    private KeyModifiers HeldActionModifiers()
    {
        KeyModifiers held = KeyModifiers.None;
        foreach (InputBinding binding in AllBindings())
        {
            if (IsHeldModifierAction(binding))
            {
                held |= InputBinding.ModifierOf(binding.Key);
            }
        }
        return held;
    }

    private bool IsHeldModifierAction(InputBinding binding)
    {
        if (binding.Kind != BindingKind.Key)
        {
            return false;
        }
        if (binding.IsChord)
        {
            // A chord's trigger is a key + modifiers, never a bare modifier action.
            return false;
        }
        // Only a bare key that maps to a modifier flag counts as a modifier action.
        if (InputBinding.ModifierOf(binding.Key) == KeyModifiers.None)
        {
            return false;
        }
        return _input.Held(binding);
    }

    /// <summary>
    /// True when this exact combination overlaps some action's own bound binding —
    /// an augmented chord found this way belongs to that action.
    /// </summary>
    private bool IsBoundExactly(InputBinding chord)
    {
        foreach (InputBinding binding in AllBindings())
        {
            if (Overlaps(binding, chord))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when two bindings trigger on the same input: same kind (and not none), then the
    /// same mouse button, pad button, pad axis and sign, or key (location-aware, see
    /// <see cref="SameKey"/>) with the same modifiers.
    /// </summary>
    public static bool Overlaps(InputBinding a, InputBinding b)
    {
        // A None binding overlaps nothing, not even another None. Bindings of different kinds
        // never overlap.
        if (a.Kind == BindingKind.None || a.Kind != b.Kind)
        {
            return false;
        }
        if (a.Kind == BindingKind.MouseButton)
        {
            return a.Button == b.Button;
        }
        if (a.Kind == BindingKind.PadButton)
        {
            return a.Pad == b.Pad;
        }
        if (a.Kind == BindingKind.PadAxis)
        {
            return a.Axis == b.Axis && a.AxisSign == b.AxisSign;
        }
        return SameKey(a, b) && a.Modifiers == b.Modifiers;
    }

    /// <summary>Same key, where an unspecified location on either side matches any side.</summary>
    private static bool SameKey(InputBinding first, InputBinding second)
    {
        if (first.Key != second.Key)
        {
            return false;
        }
        // Unspecified matches either side, so overlap is not transitive. Left Ctrl and Right Ctrl
        // each overlap an unspecified Ctrl, but they do not overlap each other.
        if (first.Location == KeyLocation.Unspecified)
        {
            return true;
        }
        if (second.Location == KeyLocation.Unspecified)
        {
            return true;
        }
        return first.Location == second.Location;
    }

    private static IEnumerable<KeyModifiers> NonEmptySubsets(KeyModifiers set)
    {
        // Walks the submasks of the set directly, building no list.
        for (int mask = 1; mask <= (int)set; mask++)
        {
            if ((mask & ~(int)set) == 0)
            {
                yield return (KeyModifiers)mask;
            }
        }
    }

    private IEnumerable<InputBinding> AllBindings()
    {
        foreach (KeyMapping mapping in _mappings)
        {
            // This is the resolved binding, so overrides count. Slots of kind None are yielded
            // too, and callers filter them out.
            yield return Binding(mapping.Id);
            yield return mapping.FixedBinding;
            yield return mapping.PadBinding;
        }
    }

    /// <summary>
    /// True when a chord some action is bound to uses this plain key as its base and that
    /// chord is currently firing: a chord wins over the plain key it is built on.
    /// </summary>
    private bool ClaimedByChord(InputBinding plain, Func<InputBinding, bool> query)
    {
        if (plain.Kind != BindingKind.Key)
        {
            return false;
        }
        foreach (InputBinding binding in AllBindings())
        {
            if (ChordFiresOnKey(binding, plain, query))
            {
                return true;
            }
        }
        return false;
    }

    private bool ChordFiresOnKey(InputBinding chord, InputBinding plain, Func<InputBinding, bool> query)
    {
        if (!chord.IsChord)
        {
            return false;
        }
        if (!SameKey(chord, plain))
        {
            return false;
        }
        return ChordFires(chord, query);
    }

    /// <summary>
    /// +1 while the positive action's bindings are held and the negative one is not,
    /// -1 for the reverse and 0 for both-or-neither — digital axis composition on top of
    /// IsHeld.
    /// </summary>
    public int Axis(string negativeActionId, string positiveActionId)
        => (IsHeld(negativeActionId) ? -1 : 0) + (IsHeld(positiveActionId) ? 1 : 0);

    /// <summary>The action's translated display name. Unknown id → the id itself, so a missing
    /// mapping shows something greppable rather than blank.</summary>
    public string ActionDisplayName(string actionId)
    {
        KeyMapping? mapping = Mapping(actionId);
        // An unknown id comes back untranslated, as the id itself.
        return mapping is null ? actionId : _tr(mapping.DisplayName);
    }

    /// <summary>Display names of the mouse buttons that have their own label.</summary>
    private static readonly Dictionary<MouseButton, string> MouseLabels = new()
    {
        [MouseButton.Left] = "Left Mouse Button",
        [MouseButton.Right] = "Right Mouse Button",
        [MouseButton.Middle] = "Middle Mouse Button",
    };

    /// <summary>
    /// Game-owned labels for the four modifiers whose left and right halves are told apart,
    /// so the same modifier reads differently depending on which side was bound.
    /// </summary>
    private static readonly Dictionary<(Key, KeyLocation), string> SidedLabels = new()
    {
        [(Key.Ctrl, KeyLocation.Left)] = "Left Control",
        [(Key.Ctrl, KeyLocation.Right)] = "Right Control",
        [(Key.Shift, KeyLocation.Left)] = "Left Shift",
        [(Key.Shift, KeyLocation.Right)] = "Right Shift",
        [(Key.Alt, KeyLocation.Left)] = "Left Alt",
        [(Key.Alt, KeyLocation.Right)] = "Right Alt",
        [(Key.Meta, KeyLocation.Left)] = "Left Meta",
        [(Key.Meta, KeyLocation.Right)] = "Right Meta",
    };

    /// <summary>
    /// Display servers whose <see cref="DisplayServer.KeyboardGetKeycodeFromPhysical(Key)"/>
    /// translates through the active keyboard layout. Everywhere else the physical key is
    /// used as is.
    /// </summary>
    private static readonly HashSet<string> LayoutAwareServers = new(StringComparer.Ordinal)
    {
        "X11", "Wayland", "Windows", "macOS",
    };

    private static bool? _layoutAware;

    /// <summary>
    /// <see cref="KeyLabelSource"/>'s default: on a layout-aware display server the keycode a
    /// physical key produces under the active layout (falling back to the physical key when
    /// none is reported); on any other server the physical key verbatim. Whether the server is
    /// layout-aware is looked up once and cached.
    /// </summary>
    public static Key LayoutKeyLabel(Key physical)
    {
        // The result is cached in a static field, shared by every registry. The display server
        // name is read once per process.
        _layoutAware ??= LayoutAwareServers.Contains(DisplayServer.GetName());
        if (!_layoutAware.Value)
        {
            return physical;
        }
        Key produced = DisplayServer.KeyboardGetKeycodeFromPhysical(physical);
        // Key.None means the layout reported no keycode, so the physical key labels itself.
        return produced != Key.None ? produced : physical;
    }

    /// <summary>
    /// An action's own current binding rendered for display — "Left Control", "Ctrl+Shift+R",
    /// "Left Mouse Button", "Pad ..." — rather than the binding's raw token. Unknown id →
    /// localized none label, same as <see cref="InputBinding.NoKey"/>.
    /// </summary>
    public string KeyDisplayName(string actionId) => KeyDisplayName(Binding(actionId));

    public string KeyDisplayName(InputBinding binding) => binding.Kind switch
    {
        BindingKind.MouseButton => MouseLabels.TryGetValue(binding.Button, out string? name) ? _tr(name) : SplitWords(binding.Button.ToString()),
        BindingKind.Key => ModifierLabels(binding.Modifiers) + KeyLabel(binding),
        BindingKind.PadButton => $"{_tr(PadPrefix)} {SplitWords(binding.Pad.ToString())}",
        BindingKind.PadAxis => $"{_tr(PadPrefix)} {SplitWords(binding.Axis.ToString())}{(binding.AxisSign < 0 ? " -" : " +")}",
        _ => _tr(NoKeyLabel),
    };

    /// <summary>
    /// OS-localized key label, or — for the sided modifiers <see cref="SidedLabels"/> covers —
    /// one of the game-owned translatable labels instead.
    /// </summary>
    private string KeyLabel(InputBinding binding)
    {
        // The sided lookup comes first. A modifier with an unspecified location misses it and
        // falls through to the OS label.
        if (SidedLabels.TryGetValue((binding.Key, binding.Location), out string? sided))
        {
            return _tr(sided);
        }
        string name = OS.GetKeycodeString(KeyLabelSource(binding.Key));
        // An empty OS label falls back to the enum name, so a key never renders blank.
        if (string.IsNullOrEmpty(name))
        {
            name = binding.Key.ToString();
        }
        return SplitWords(name);
    }

    private string ModifierLabels(KeyModifiers modifiers)
        => string.Concat(InputBinding.ModifiersInOrder(modifiers).Select(modifier => _tr(ModifierLabel(modifier)) + "+"));

    /// <summary>The untranslated name a modifier renders under.</summary>
    public static string ModifierLabel(KeyModifiers modifier) => modifier.ToString();

    /// <summary>Splits Pascal/camel words so "MouseWheelUp" reads "Mouse Wheel Up" and an
    /// upper-case run stays together before the next word ("KPEnter" reads "KP Enter").</summary>
    public static string SplitWords(string name)
    {
        System.Text.StringBuilder builder = new(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (i > 0 && char.IsUpper(c))
            {
                char prev = name[i - 1];
                bool nextLower = i + 1 < name.Length && char.IsLower(name[i + 1]);
                // A space goes before an upper-case letter that follows a lower-case one, or that
                // follows another capital and starts a lower-case word. For example, "KPEnter"
                // splits only before "E". Digits never split, so "F12" stays whole.
                if (char.IsLower(prev) || (char.IsUpper(prev) && nextLower))
                {
                    builder.Append(' ');
                }
            }
            builder.Append(c);
        }
        return builder.ToString();
    }
}
