/*
 * States an activity source can report, from Waiting to Failed.
 */
namespace Valdetec.Core.Activity;

public enum ActivitySourceState
{
    Waiting,

    Reading,

    Read,

    Unavailable,

    Failed,
}
