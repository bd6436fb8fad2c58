using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Valdetec.Core.Sessions;

/// <summary>
/// Runs a batch of best-effort resource releases without losing any of them.
/// Letting the first failure escape would leave the other resources behind,
/// and swallowing every failure would hide ones the caller needs to know
/// about. Runs every step, then reports the failures in the order the steps
/// ran: one failure is rethrown as-is, more than one is gathered.
/// </summary>
public static class AsyncCleanup
{
	public static async ValueTask RunAsync(params Func<ValueTask>[] steps)
	{
		// An empty array runs nothing and throws nothing.
		ArgumentNullException.ThrowIfNull(steps);
		List<Exception>? failures = null;
		foreach (Func<ValueTask> step in steps)
		{
			try
			{
				// The call and the await both sit inside the try, so a step that throws before
				// returning its task is recorded like a faulted one. A null step is recorded the
				// same way.
				await step().ConfigureAwait(false);
			}
			catch (Exception exception)
			{
				(failures ??= []).Add(exception);
			}
		}

		// One failure passes through untouched, so a caller that catches a
		// specific exception type keeps working and its stack trace stays intact.
		if (failures is { Count: 1 })
		{
			// Capture keeps the original stack trace and adds this rethrow point.
			ExceptionDispatchInfo.Capture(failures[0]).Throw();
		}
		else if (failures is { Count: > 1 })
		{
			throw new AggregateException("Multiple resources failed during cleanup.", failures);
		}
	}
}
