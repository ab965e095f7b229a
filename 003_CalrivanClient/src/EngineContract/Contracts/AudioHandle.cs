/*
 * Wraps a voice id; the default value, id zero, means no voice.
 */
namespace Calrivan.Client.EngineContract.Contracts;

public readonly record struct AudioHandle(long Id)
{
    public bool IsValid => Id != 0;
}
