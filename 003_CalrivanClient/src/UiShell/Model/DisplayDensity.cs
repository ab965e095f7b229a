namespace Calrivan.Client.UiShell.Model;

/// <summary>
///     What the operating system reports about a display: how large it renders
///     things, and how many units of its resolution fit in one inch today.
///     Neither value needs physical dimensions -- an operating system divides
///     its resolution by a measured physical size, so an *effective* dpi is a
///     quotient the display has already computed. See <see cref="UiScale" />.
/// </summary>
/// <param name="ScreenScale">
///     The multiplier the display applies to every pixel to read as one point.
///     <c> 1 </c> is the common case, <c> 2 </c> is a HiDPI panel.
/// </param>
/// <param name="ReportedDpi">
///     The dpi the platform reports, or any value when <paramref name="DpiIsLogical" />
///     is false.
/// </param>
/// <param name="DpiIsLogical">
///     Whether <paramref name="ReportedDpi" /> is a real figure. Only the display
///     service knows this -- the value alone cannot say which source produced it.
/// </param>
public readonly record struct DisplayDensity(float ScreenScale, float ReportedDpi, bool DpiIsLogical);
