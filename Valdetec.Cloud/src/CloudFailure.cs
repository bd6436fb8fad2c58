namespace Valdetec.Cloud;

/// <summary>
/// Something iCloud would not give, said as far as iCloud's answer allows.
/// </summary>
internal sealed record CloudFailure(CloudProblem Problem, string Detail)
{
	/// <summary>What the user can do about each of these.</summary>
	public string Advice => Problem switch
	{
		CloudProblem.SessionNotAccepted => "iCloud no longer accepts the sign-in. Sign in again.",
		CloudProblem.Busy => "iCloud is asking for requests to slow down. Try again later.",
		CloudProblem.Refused => "iCloud refused to give this account's photos. That happens when Advanced Data Protection is on and access on the web has not been allowed, and also when iCloud wants requests to wait a while.",
		CloudProblem.NotSetUp => "iCloud Photos is not set up for this account, or has not finished setting up.",
		CloudProblem.StillIndexing => "iCloud is still indexing this photo library. Try again later.",
		CloudProblem.NoAnswer => "iCloud did not answer. Check the internet connection and try again.",
		CloudProblem.Gone => "iCloud no longer has what was asked for.",
		_ => "iCloud answered in a way this version of Valdetec does not understand. Apple may have changed how it works.",
	};
}
