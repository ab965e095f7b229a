/*
 * Lists the entry steps from Idle (0) through Done (7) by fixed value.
 */
namespace Calrivan.Client.Instance;

public enum EntryStep
{
    Idle = 0,
    Decode = 1,
    Teardown = 2,
    Graybox = 3,
    Art = 4,
    Objects = 5,
    Warm = 6,
    Done = 7,
}
