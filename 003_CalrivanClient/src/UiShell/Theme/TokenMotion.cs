/*
 * Eight motion tokens; Fast is zero and so the default value.
 */
namespace Calrivan.Client.UiShell.Theme;

public enum TokenMotion
{
    Fast,
    Base,
    Celebrate,
    Exit,
    Popup,
    CountUp,
    PanMin,
    PanMax
}
