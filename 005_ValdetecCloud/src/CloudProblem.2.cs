namespace Valdetec.Cloud;

/// <summary>
/// What went wrong with a cloud request, in a form the caller can act on or explain.
/// </summary>
internal enum CloudProblem
{
	/// <summary>
	/// None is first, so a default CloudProblem value is None.
	/// </summary>
	None,
	SessionNotAccepted,
	Busy,
	Refused,
	NotSetUp,
	StillIndexing,
	NoAnswer,
	Gone,
	Unexpected,
}
