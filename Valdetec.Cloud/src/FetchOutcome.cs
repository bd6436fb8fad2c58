namespace Valdetec.Cloud;

/// <summary>
/// How the cloud answered about one photo.
/// </summary>
internal enum FetchOutcome
{
	/// <summary>Downloaded and saved.</summary>
	Saved,

	/// <summary>Already at the destination.</summary>
	AlreadyThere,

	/// <summary>Not held in the cloud.</summary>
	NotInCloud,

	/// <summary>Over the size limit.</summary>
	TooLarge,

	/// <summary>The fetch did not finish.</summary>
	Failed,
}
