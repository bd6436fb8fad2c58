/*
 * Lifecycle states of an operation, from running through three end states.
 */
namespace Valdetec.Desktop.Services;

public enum OperationState
{
    Running,
    Waiting,
    Cancelling,
    Completed,
    Failed,
    Cancelled,
}
