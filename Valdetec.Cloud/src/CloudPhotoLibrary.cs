using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valdetec.Cloud;

/// <summary>
/// What iCloud said about one page of the library.
/// <para><see cref="Listed"/> is how many records the page carried.</para>
/// </summary>
internal sealed record CloudPage(System.Collections.Generic.IReadOnlyList<CloudPhoto> Photos, CloudFailure? Failure, int Listed = 0);

/// <summary>
/// What iCloud said about some of the library's photos. Names that were not found, or were found deleted, are listed in <see cref="NotFound"/>.
/// </summary>
internal sealed record CloudFound(
	System.Collections.Generic.IReadOnlyDictionary<string, CloudPhoto> Photos,
	System.Collections.Generic.IReadOnlyList<string> NotFound,
	CloudFailure? Failure);

/// <summary>
/// An opened iCloud photo library, whose indexing has finished.
/// <para>Reads only. Nothing here changes the library.</para>
/// </summary>
internal sealed class CloudPhotoLibrary
{
	///<summary>How many names one lookup carries.</summary>
	public const int NamesPerLookup = 100;

	private readonly CloudLibrary _requests;
	private bool _plainLookups;

	private CloudPhotoLibrary(CloudLibrary requests, long? count, System.Collections.Generic.IReadOnlyList<string> flags)
	{
		_requests = requests;
		Count = count;
		Flags = flags;
	}

	///<summary>How many photos iCloud says the library holds, if it said.</summary>
	public long? Count { get; }

	///<summary>The flags the sign-in check reported for the account.</summary>
	public System.Collections.Generic.IReadOnlyList<string> Flags { get; }

	///<summary>Whether the lookups had to leave out the key list. Once seen, the library is asked that way rather than asked first and failed afterwards.</summary>
	public bool UsesPlainLookups => _plainLookups;

	/// <summary>
	/// Checks the sign-in and opens the library: the sign-in check's answer first, for where the library is, and only then is the library itself asked whether indexing has ended and how many photos it holds.
	/// </summary>
	public static async System.Threading.Tasks.Task<(CloudPhotoLibrary? Library, CloudFailure? Failure)> OpenAsync(CloudClient client, System.Threading.CancellationToken cancellationToken)
	{
		System.ArgumentNullException.ThrowIfNull(client);

		// One id is made per opening and serves the sign-in check and every later request of this
		// library.
		string id = System.Guid.NewGuid().ToString("D");
		CloudAnswer validation = await CloudLibrary.ValidateAsync(client, id, cancellationToken).ConfigureAwait(false);
		if (!validation.Succeeded)
		{
			return (null, Failure(validation));
		}
		CloudAccount account = CloudLibrary.Account(validation.Body);
		if (account.AccountId is null || account.PhotoService is null)
		{
			return (null, new CloudFailure(CloudProblem.Unexpected, "the sign-in check did not say where the photo library is"));
		}
		// The address comes from iCloud's answer, so it is checked before any request is sent to
		// it.
		if (!CloudHosts.MayAsk(account.PhotoService))
		{
			return (null, new CloudFailure(CloudProblem.Unexpected, "the photo library's address is not on one of Apple's sites"));
		}

		CloudLibrary requests = new(client, account.PhotoService, account.AccountId, id);
		CloudAnswer indexing = await requests.IndexingStateAsync(cancellationToken).ConfigureAwait(false);
		if (!indexing.Succeeded)
		{
			return (null, Failure(indexing));
		}
		// Any other state, including a missing one, is treated as still indexing.
		if (CloudLibrary.IndexingState(indexing.Body) != "FINISHED")
		{
			return (null, new CloudFailure(CloudProblem.StillIndexing, "indexing has not finished"));
		}

		// A failed count does not stop the opening; Count is then null.
		CloudAnswer count = await requests.CountAsync(cancellationToken).ConfigureAwait(false);
		return (new CloudPhotoLibrary(requests, count.Succeeded ? CloudLibrary.Count(count.Body) : null, account.Flags), null);
	}

	/// <summary>Up to <paramref name="pageSize"/> photos from <paramref name="offset"/>: a page of the library.</summary>
	public async System.Threading.Tasks.Task<CloudPage> PageAsync(int offset, int pageSize, System.Threading.CancellationToken cancellationToken)
	{
		CloudAnswer answer = await _requests.PageAsync(offset, pageSize, cancellationToken).ConfigureAwait(false);
		// Listed counts the page's CPLAsset records, separately from how many photos were built
		// from them.
		return answer.Succeeded
			? new CloudPage(CloudLibrary.Photos(answer.Body), null, CloudLibrary.Records(answer.Body, "CPLAsset").Count)
			: new CloudPage(System.Array.Empty<CloudPhoto>(), Failure(answer));
	}

	/// <summary>Looks up photos by name, which is how iCloud names them. What it does not find, or finds deleted, is listed rather than reported.</summary>
	public async System.Threading.Tasks.Task<CloudFound> FindAsync(System.Collections.Generic.IReadOnlyList<string> itemNames, System.Threading.CancellationToken cancellationToken)
	{
		System.ArgumentNullException.ThrowIfNull(itemNames);

		Dictionary<string, CloudPhoto> photos = new(System.StringComparer.OrdinalIgnoreCase);
		List<string> notFound = [];
		// An empty list sends no request and returns nothing found, with no failure.
		for (int start = 0; start < itemNames.Count; start += NamesPerLookup)
		{
			cancellationToken.ThrowIfCancellationRequested();
			// Duplicates are dropped only within one batch of up to 100 names, so a name repeated
			// across batches is asked again and can appear in NotFound more than once.
			string[] names = [.. itemNames.Skip(start).Take(NamesPerLookup).Distinct(System.StringComparer.OrdinalIgnoreCase)];

			(JsonNode? body, CloudFailure? failure) = await LookupAsync(names, CloudLibrary.ItemKeys, cancellationToken).ConfigureAwait(false);
			if (failure is not null)
			{
				// Batches already answered are kept and returned together with the failure.
				return new CloudFound(photos, notFound, failure);
			}
			System.Collections.Generic.IReadOnlyDictionary<string, JsonObject> found = CloudLibrary.Records(body, "CPLAsset");

			string[] masters = [.. CloudLibrary.MasterNames(body!).Distinct(System.StringComparer.Ordinal)];
			JsonNode? masterAnswer = null;
			// The second lookup for the masters is sent only when the found records name any.
			if (masters.Length > 0)
			{
				(masterAnswer, failure) = await LookupAsync(masters, CloudLibrary.OriginalKeys, cancellationToken).ConfigureAwait(false);
				if (failure is not null)
				{
					return new CloudFound(photos, notFound, failure);
				}
			}

			Dictionary<string, CloudPhoto> byName = new(System.StringComparer.OrdinalIgnoreCase);
			foreach (CloudPhoto photo in CloudLibrary.Photos(found.Values, CloudLibrary.Records(masterAnswer, "CPLMaster").Values))
			{
				byName[photo.AssetName] = photo;
			}
			// Going by the names asked, each one ends up either in photos or in notFound, and
			// records that were not asked for are ignored.
			foreach (string asked in names)
			{
				if (byName.TryGetValue(asked, out CloudPhoto? photo) && !photo.IsDeleted)
				{
					photos[asked] = photo;
				}
				else
				{
					notFound.Add(asked);
				}
			}
		}
		return new CloudFound(photos, notFound, null);
	}

	private static CloudFailure Failure(CloudAnswer answer)
		=> new(answer.Problem == CloudProblem.Unexpected ? CloudProblem.Unexpected : answer.Problem, answer.Summary);

	/// <summary>
	/// Asks iCloud about names, with the key list and, if that answer is not understood, without it.
	/// <para>Once a keyed lookup has failed that way, the list is dropped and stays dropped for the library's own lifetime.</para>
	/// </summary>
	private async System.Threading.Tasks.Task<(JsonNode?, CloudFailure?)> LookupAsync(System.Collections.Generic.IReadOnlyList<string> names, System.Collections.Generic.IReadOnlyList<string>? keys, System.Threading.CancellationToken cancellationToken)
	{
		if (!_plainLookups)
		{
			CloudAnswer keyed = await _requests.LookupAsync(names, cancellationToken, keys).ConfigureAwait(false);
			if (keyed.Succeeded)
			{
				return (keyed.Body, null);
			}
			// Only an answer that was not understood leads to a retry without keys; every other
			// problem is returned as it is.
			if (keyed.Problem != CloudProblem.Unexpected)
			{
				return (null, Failure(keyed));
			}
			// This is set before the plain retry, so later item and master lookups skip the keyed
			// attempt even if this retry fails.
			_plainLookups = true;
		}

		CloudAnswer plain = await _requests.LookupAsync(names, cancellationToken, null).ConfigureAwait(false);
		return plain.Succeeded ? (plain.Body, null) : (null, Failure(plain));
	}
}
