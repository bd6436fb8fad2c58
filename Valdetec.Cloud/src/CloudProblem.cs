namespace Valdetec.Cloud;

///<summary>What went wrong when iCloud was asked, as far as its answer tells.</summary>
internal enum CloudProblem
{
	/// <summary>
	/// None is first, so a default CloudProblem value is None.
	/// </summary>
	None,
	///<summary>Not an answer that could be understood: the answer was not readable, or iCloud answered in a way that is not known. What happened is recorded in the detail.</summary>
	Unexpected,
	///<summary>iCloud no longer accepts the sign-in.</summary>
	SessionNotAccepted,
	///<summary>iCloud wants the request to wait a while before it is asked again.</summary>
	Busy,
	///<summary>iCloud refused to give this account's photos. Advanced Data Protection for Photos without its web access is the reason that turns out to be; so is iCloud asking to be left alone for a while.</summary>
	Refused,
	///<summary>iCloud Photos is not set up for the account, or its library is not up yet.</summary>
	NotSetUp,
	///<summary>The library is set up, but its indexing has not finished.</summary>
	StillIndexing,
	///<summary>iCloud did not answer at all.</summary>
	NoAnswer,
	///<summary>What was asked for is no longer there.</summary>
	Gone,
}
