/*
 * Gives the loader four states, Idle through FadeIn, fixed at 0 to 3.
 */
namespace Calrivan.Client.Instance;

public enum LoaderState
{
    Idle = 0,
    FadeOut = 1,
    Loading = 2,
    FadeIn = 3,
}
