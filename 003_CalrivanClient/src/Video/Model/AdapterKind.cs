/*
 * Graphics adapter kinds; Other is zero, the default for an unset value.
 */
namespace Calrivan.Client.Video.Model;

public enum AdapterKind
{
    Other,
    Integrated,
    Discrete,
    Virtual,
    Cpu
}
