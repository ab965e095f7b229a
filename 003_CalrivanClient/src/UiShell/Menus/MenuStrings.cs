using System;
using System.Collections.Generic;
using Calrivan.Client.Localization.Contracts;
using Calrivan.Client.Settings.Contracts;

namespace Calrivan.Client.UiShell.Menus;

/// <summary>
/// The strings the menu screens own, and the lookups they share.
/// </summary>
/// <remarks>
/// Each constant is a .pot msgid. A screen resolves it through <see cref="Get(string)"/>, which falls back to the
/// string itself where there is no translation. Category labels resolve a catalogue key formed from their id.
/// </remarks>
public sealed class MenuStrings
{
    /// <summary>The pause menu's title.</summary>
    public const string Menu = "Menu";

    public const string Resume = "Resume";
    public const string Settings = "Settings";
    public const string Quit = "Quit";

    /// <summary>
    /// The sentence is its own msgid, so any rewording makes a new key. Existing translations stop
    /// matching, and the English shows until the catalogue is updated.
    /// </summary>
    public const string StillRunning = "The world keeps going while this is open. Monsters can still reach you.";
    public const string QuitConfirm = "Leave the world and quit?";

    public const string Yes = "Yes";
    public const string No = "No";
    public const string Ok = "OK";
    public const string Cancel = "Cancel";
    public const string Close = "Close";
    public const string Rename = "Rename";
    public const string Details = "Details";

    public const string GameTab = "Game";
    public const string ControlsTab = "Controls";

    public const string InterfaceScale = "Interface scale";
    public const string TextSize = "Text size";
    public const string ColourThemeLabel = "Colour theme";
    public const string ThemeDay = "Day";
    public const string ThemeDusk = "Dusk";
    public const string ThemeHighContrast = "High contrast";
    public const string ReduceMotion = "Reduce motion";
    public const string CameraShake = "Camera shake";
    public const string Language = "Language";
    public const string PromptStyleLabel = "Button prompts";
    public const string HeldActions = "Held actions";
    public const string HoldOption = "Hold";
    public const string ToggleOption = "Toggle";
    public const string KeyBindingsLabel = "Key bindings";
    public const string PressAKey = "Press a key...";
    public const string ResetKey = "Reset";
    public const string GamepadOnly = "Gamepad only";
    /// <summary>
    /// These are filled through Get(string, params object[]), and the msgid keeps its placeholders.
    /// </summary>
    public const string AlsoBound = "Also bound to {0}";
    public const string AlreadyBound = "{0} is already bound to {1}.";
    public const string SwapThem = "Swap them";
    public const string KeepOld = "Keep the old binding";

    private readonly ILocalizer _localizer;

    /// <param name="localizer">Where the strings resolve.</param>
    public MenuStrings(ILocalizer localizer) => _localizer = localizer ?? throw new ArgumentNullException(nameof(localizer));

    /// <summary>A label in the active language.</summary>
    public string Get(string text) => _localizer.Get(text);

    /// <summary>A label with arguments baked in.</summary>
    public string Get(string text, params object[] args) => _localizer.Get(text, args);

    /// <summary>The display name of a colour theme.</summary>
    public string ThemeName(ColourTheme theme) => _localizer.Get(theme switch
    {
        ColourTheme.Dusk => ThemeDusk,
        ColourTheme.HighContrast => ThemeHighContrast,
        _ => ThemeDay,
    });

    /// <summary>The display name of a held-action mode.</summary>
    public string HeldName(HeldActionMode mode) => _localizer.Get(mode == HeldActionMode.Toggle ? ToggleOption : HoldOption);

    /// <summary>
    /// The display name of a prompt style, split the way Pascal cased names read: "GamepadE" becomes "Gamepad E".
    /// </summary>
    public static string PromptName(PromptStyle style)
    {
        // This is built from the enum name with no lookup, so the result is never translated.
        var text = style.ToString();
        // The capacity is only a starting guess, and the list grows past it for names with more
        // capitals.
        var spaced = new List<char>(text.Length + 4);
        // Every capital after the first gets a space before it, so a run of capitals splits letter
        // by letter: "GamepadE" gives "Gamepad E".
        for (int i = 0; i < text.Length; i++)
        {
            if (i > 0 && char.IsUpper(text[i]))
                spaced.Add(' ');
            spaced.Add(text[i]);
        }
        return new string(spaced.ToArray());
    }

    /// <summary>A category label in the active language, its catalogue key formed from the category id.</summary>
    public string Category(string id)
    {
        // An empty id stays empty instead of indexing id[0]. Otherwise only the first letter is
        // upper-cased, with the invariant culture: "crafting" resolves "Crafting".
        string key = id.Length == 0 ? id : char.ToUpperInvariant(id[0]) + id[1..];
        return _localizer.Get(key);
    }

    /// <summary>
    /// The literal constants this class declares, for the extractor to merge into the menu catalogue.
    /// </summary>
    /// <remarks>
    /// Reflection rather than a second list to keep in step: adding a constant is then the whole change, and no
    /// string can be missed out of the catalogue.
    /// </remarks>
    public static IEnumerable<ExtractedString> Extract()
    {
        // GetFields() without flags returns public fields only, static and instance alike.
        // IsLiteral then keeps just the consts, so a private const never reaches the catalogue.
        foreach (var field in typeof(MenuStrings).GetFields())
        {
            // Constants that are not strings are skipped, and every entry goes out with a null
            // context.
            if (field.IsLiteral && field.GetRawConstantValue() is string text)
                yield return new ExtractedString(null, text);
        }
    }
}
