/*
 * Two tooltip styles; Default is zero, so an unset value reads Default.
 */
namespace Calrivan.Client.UiShell.Contracts;

public enum TooltipStyle
{
    Default,
    Error
}
