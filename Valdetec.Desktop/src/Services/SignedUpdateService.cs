/*
 * Checks for and downloads application updates. CheckAsync fetches a JSON manifest and rejects it
 * unless its product, channel, signing key, fields and ECDSA P-256/SHA-256 signature over
 * CanonicalPayload all pass; it reports an update only when the signed version is newer than the
 * running one. DownloadAsync takes the UpdatePackage from a check, streams it into a temporary
 * file while hashing, and moves it to a name built from version and digest only after length and
 * hash match. PruneDownloadCache runs at both points and shares _downloadRoot and _currentVersion
 * with them. Every request goes through EnsureDirectResponse, so any redirect fails the operation.
 */
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Valdetec.Core.Crypto;

namespace Valdetec.Desktop.Services;

/// <summary>
/// Downloads public update metadata and packages directly from their trusted HTTPS hosts. It never
/// sends Valdetec data, update tokens, OS identifiers, or user identifiers to an update service.
/// </summary>
public sealed class SignedUpdateService : IUpdateService, IDisposable
{
	/// <summary>
	/// Upper bound for the manifest body, enforced from Content-Length and again while reading, so
	/// a missing or false header cannot raise it.
	/// </summary>
	internal const int MaximumManifestBytes = 64 * 1024;
	/// <summary>
	/// 2 GiB limit shared by manifest validation, ValidatePackageShape and the streaming loop in
	/// DownloadAsync.
	/// </summary>
	internal const long MaximumPackageBytes = 2L * 1024 * 1024 * 1024;

	/// <summary>
	/// Reads the entry assembly's version of this type, so the result follows the build's assembly
	/// version.
	/// </summary>
	internal static string ApplicationVersion => FormatApplicationVersion(
		typeof(SignedUpdateService).Assembly.GetName().Version);

	internal static string FormatApplicationVersion(Version? version) => version is null
		? "1.0.0"
		: version.ToString(version.Revision > 0 ? 4 : 3);

	/// <summary>
	/// Matches the names DownloadAsync writes (version, 64 hex digest, allowed extension);
	/// VersionOf uses it to tell finished packages apart from other files in the folder.
	/// </summary>
	private static readonly Regex PackageName = new(
		@"^Valdetec-(?<version>\d{1,9}(?:\.\d{1,9}){2,3})-[0-9a-f]{64}\.(?:exe|msi|msix|msixbundle|zip)$",
		RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
	/// <summary>
	/// Matches the temporary names DownloadAsync creates from a GUID in "N" format (32 hex digits).
	/// </summary>
	private static readonly Regex PartialName = new(
		@"^\.download-[0-9a-f]{32}\.tmp$",
		RegexOptions.CultureInvariant | RegexOptions.IgnoreCase, TimeSpan.FromSeconds(1));
	/// <summary>
	/// Extension whitelist checked both on the signed manifest and on any UpdatePackage handed back
	/// to DownloadAsync.
	/// </summary>
	private static readonly HashSet<string> AllowedPackageExtensions = new(
		new[] { ".exe", ".msi", ".msix", ".msixbundle", ".zip" }, StringComparer.OrdinalIgnoreCase);
	private readonly UpdateConfiguration _configuration;
	private readonly string _downloadRoot;
	private readonly HttpClient _client;
	private readonly Version _currentVersion;
	/// <summary>
	/// True only when the constructor built the client itself; Dispose relies on it to leave an
	/// injected client to its owner.
	/// </summary>
	private readonly bool _ownsClient;
	private bool _disposed;

	public SignedUpdateService(
		UpdateConfiguration configuration,
		string downloadRoot,
		HttpClient? client = null,
		string? currentVersion = null)
	{
		ArgumentNullException.ThrowIfNull(configuration);
		ArgumentException.ThrowIfNullOrWhiteSpace(downloadRoot);
		_configuration = configuration;
		// Resolved once against the current directory, so later changes of working directory do
		// not move the cache.
		_downloadRoot = Path.GetFullPath(downloadRoot);
		_ownsClient = client is null;
		_client = client ?? CreateDirectOnlyClient();
		CurrentVersion = currentVersion ?? ApplicationVersion;
		_currentVersion = NormalizeVersion(ParseVersion(CurrentVersion, "The current application version is invalid."));
	}

	public bool IsConfigured => true;

	public string CurrentVersion { get; }

	public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		// Old packages and stale temporary files are cleared on every check, before any network
		// work.
		PruneDownloadCache();
		using var request = new HttpRequestMessage(HttpMethod.Get, _configuration.ManifestUri);
		request.Headers.Accept.ParseAdd("application/json");
		// Asks intermediaries for a fresh copy so a cached manifest cannot hide a newer release.
		request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
		using HttpResponseMessage response = await _client
			.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
			.ConfigureAwait(false);
		// Runs before EnsureSuccessStatusCode so a 3xx response is reported as a redirect rather
		// than a generic status failure.
		EnsureDirectResponse(response, _configuration.ManifestUri, "manifest");
		response.EnsureSuccessStatusCode();
		if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "application/json",
			StringComparison.OrdinalIgnoreCase))
		{
			throw new InvalidDataException("The update manifest did not use application/json.");
		}
		// Early rejection when the server declares a large body; ReadBoundedAsync still enforces
		// the limit when the header is absent.
		if (response.Content.Headers.ContentLength is > MaximumManifestBytes)
		{
			throw new InvalidDataException("The update manifest exceeds the 64 KiB limit.");
		}
		byte[] payload = await ReadBoundedAsync(response.Content, MaximumManifestBytes, cancellationToken)
			.ConfigureAwait(false);
		UpdateManifestFile manifest;
		try
		{
			// A JSON literal null deserializes to null and is turned into the "empty" error;
			// malformed JSON is wrapped so callers see only InvalidDataException.
			manifest = JsonSerializer.Deserialize(payload, UpdateManifestJsonContext.Default.UpdateManifestFile)
				?? throw new InvalidDataException("The update manifest is empty.");
		}
		catch (JsonException ex)
		{
			throw new InvalidDataException("The update manifest is not valid JSON.", ex);
		}
		UpdatePackage package = ValidateManifest(manifest);
		return NormalizeVersion(ParseVersion(package.Version, "The update version is invalid.")) > _currentVersion
			? new UpdateCheckResult(UpdateCheckState.Available, CurrentVersion, package)
			: new UpdateCheckResult(UpdateCheckState.UpToDate, CurrentVersion);
	}

	public async Task<string> DownloadAsync(
		UpdatePackage package,
		IProgress<UpdateDownloadProgress>? progress,
		CancellationToken cancellationToken)
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
		ArgumentNullException.ThrowIfNull(package);
		// Rechecks the package because callers may pass an UpdatePackage that did not come from
		// CheckAsync.
		ValidatePackageShape(package);
		cancellationToken.ThrowIfCancellationRequested();
		Directory.CreateDirectory(_downloadRoot);
		string extension = Path.GetExtension(package.PackageUri.AbsolutePath);
		// The lowercase digest in the file name ties a cached file to one expected hash.
		string digest = Convert.ToHexString(package.Sha256.Span).ToLowerInvariant();
		string finalPath = Path.Combine(_downloadRoot,
			$"Valdetec-{package.Version}-{digest}{extension.ToLowerInvariant()}");
		// A size match alone is not trusted; the full SHA-256 is recomputed before the cached file
		// is reused.
		bool cached = File.Exists(finalPath) && new FileInfo(finalPath).Length == package.SizeBytes;
		if (cached)
		{
			cached = await FileMatchesHashAsync(finalPath, package.Sha256, cancellationToken).ConfigureAwait(false);
		}
		if (cached)
		{
			progress?.Report(new UpdateDownloadProgress(package.SizeBytes, package.SizeBytes));
			return finalPath;
		}

		// A fresh GUID name plus FileMode.CreateNew means concurrent downloads never share or
		// overwrite a partial file.
		string temporaryPath = Path.Combine(_downloadRoot,
			$".download-{Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)}.tmp");
		try
		{
			using var request = new HttpRequestMessage(HttpMethod.Get, package.PackageUri);
			using HttpResponseMessage response = await _client
				.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
				.ConfigureAwait(false);
			EnsureDirectResponse(response, package.PackageUri, "package");
			response.EnsureSuccessStatusCode();
			// A declared length that differs from the signed size fails before any bytes are
			// written; a missing length is handled by the counting loop.
			if (response.Content.Headers.ContentLength is long contentLength
				&& contentLength != package.SizeBytes)
			{
				throw new InvalidDataException("The update download length does not match the signed manifest.");
			}
			await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken)
				.ConfigureAwait(false);
			await using var destination = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write,
				FileShare.None, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
			using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
			byte[] buffer = ArrayPool<byte>.Shared.Rent(128 * 1024);
			long total = 0;
			// Reports roughly every 5%, but not more often than every MiB: 100 MiB gives a 5 MiB
			// step, 4 MiB gives a 1 MiB step.
			long step = Math.Max(package.SizeBytes / 20, 1024 * 1024);
			long nextReport = step;
			try
			{
				while (true)
				{
					int count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
					if (count == 0) break;
					// checked turns a long overflow into an exception instead of a wrapped
					// negative total.
					total = checked(total + count);
					// Checked before hashing or writing, so the temporary file never grows past
					// the signed size.
					if (total > package.SizeBytes || total > MaximumPackageBytes)
					{
						throw new InvalidDataException("The update download exceeds the signed size.");
					}
					hash.AppendData(buffer, 0, count);
					await destination.WriteAsync(buffer.AsMemory(0, count), cancellationToken).ConfigureAwait(false);
					// Intermediate reports stop short of the full size; the 100% report comes only
					// after verification succeeds.
					if (total >= nextReport && total < package.SizeBytes)
					{
						progress?.Report(new UpdateDownloadProgress(total, package.SizeBytes));
						nextReport = total + step;
					}
				}
			}
			finally
			{
				// The pooled buffer is zeroed on return so package bytes do not leak to the next
				// renter.
				ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
			}
			await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
			// A stream that ends early is rejected even though its partial hash would also fail,
			// giving a clearer error.
			if (total != package.SizeBytes)
			{
				throw new InvalidDataException("The update download ended before the signed size was reached.");
			}
			byte[] actual = hash.GetHashAndReset();
			// Fixed-time comparison over the full 32 bytes.
			if (!CryptographicOperations.FixedTimeEquals(actual, package.Sha256.Span))
			{
				throw new InvalidDataException("The downloaded update failed SHA-256 verification.");
			}
			// The stream is opened with FileShare.None and must be closed before the file can be
			// moved; the later await using disposal is then a no-op.
			await destination.DisposeAsync().ConfigureAwait(false);
			// Overwrites a same-named file that failed the cache check, such as one with the wrong
			// length or hash.
			File.Move(temporaryPath, finalPath, overwrite: true);
			PruneDownloadCache(finalPath);
			progress?.Report(new UpdateDownloadProgress(total, package.SizeBytes));
			return finalPath;
		}
		finally
		{
			// Always runs; after a successful move the temporary path no longer exists and
			// deletion has nothing to do, otherwise it removes the partial file.
			try { File.Delete(temporaryPath); }
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
		}
	}

	/// <summary>
	/// keepPath is the package just downloaded: it survives, and other packages with a lower
	/// version than it are deleted. Without keepPath, or if its name does not match PackageName,
	/// only packages at or below the current version are removed.
	/// </summary>
	internal void PruneDownloadCache(string? keepPath = null)
	{
		if (!Directory.Exists(_downloadRoot)) return;
		// Parsed from the file name, so the kept version comes out normalized like every other
		// compared version.
		Version? keepVersion = keepPath is null ? null : VersionOf(Path.GetFileName(keepPath));
		Version? newestDownloadedVersion = keepVersion;
		string[] names;
		try { names = Directory.EnumerateFiles(_downloadRoot).ToArray(); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
		foreach (string path in names)
		{
			string name = Path.GetFileName(path);
			bool remove;
			Version? version = VersionOf(name);
			if (version is not null)
			{
				// With current 1.2.0 and keepPath version 1.4.0, files for 1.1.0, 1.2.0 and 1.3.0
				// are removed and 1.4.0 stays; another file also named 1.4.0 stays too because the
				// check is strictly lower.
				remove = version <= _currentVersion
					|| newestDownloadedVersion is not null
						&& !string.Equals(Path.GetFullPath(path), Path.GetFullPath(keepPath!),
							StringComparison.OrdinalIgnoreCase)
						&& version < newestDownloadedVersion;
			}
			else if (PartialName.IsMatch(name))
			{
				// Tolerate another updater that is still inside its atomic move window.
				remove = File.GetLastWriteTimeUtc(path) < DateTime.UtcNow.AddHours(-24);
			}
			else continue;
			// Cleanup is opportunistic: a locked or unavailable file never prevents update availability.
			if (remove)
			{
				// Only files matching the package or temporary patterns reach here; other files in
				// the folder are never deleted.
				try { File.Delete(path); }
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}
	}

	/// <summary>
	/// Returns null for names outside the PackageName pattern or versions Version cannot parse,
	/// such as a component above int.MaxValue.
	/// </summary>
	private static Version? VersionOf(string name)
	{
		Match match = PackageName.Match(name);
		return match.Success && Version.TryParse(match.Groups["version"].Value, out Version? version)
			? NormalizeVersion(version) : null;
	}

	public void Dispose()
	{
		// Repeated calls are no-ops; only a client created by this instance is disposed.
		if (_disposed) return;
		_disposed = true;
		if (_ownsClient) _client.Dispose();
	}

	/// <summary>
	/// Builds the exact signed text: ten fields joined by '\n', in order schema, product, channel,
	/// version, publish time as Unix seconds, package URL, size, lowercase hash, notes URL or
	/// empty, key id. Parsing first means equivalent spellings, such as uppercase hex or another
	/// time-zone offset, produce the same bytes.
	/// </summary>
	internal static string CanonicalPayload(UpdateManifestFile manifest)
	{
		Version version = ParseVersion(manifest.Version, "The update version is invalid.");
		DateTimeOffset publishedAt = ParsePublishedAt(manifest.PublishedAt);
		Uri package = ParseTrustedUri(manifest.PackageUri, "package");
		Uri? notes = string.IsNullOrWhiteSpace(manifest.ReleaseNotesUri)
			? null : ParseTrustedUri(manifest.ReleaseNotesUri, "release-notes");
		string sha256 = NormalizeSha256(manifest.Sha256);
		string[] fields =
		{
			manifest.SchemaVersion.ToString(CultureInfo.InvariantCulture),
			manifest.Product ?? string.Empty,
			manifest.Channel ?? string.Empty,
			version.ToString(),
			publishedAt.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
			package.AbsoluteUri,
			manifest.SizeBytes.ToString(CultureInfo.InvariantCulture),
			sha256,
			notes?.AbsoluteUri ?? string.Empty,
			manifest.SigningKeyId ?? string.Empty
		};
		return string.Join('\n', fields);
	}

	private UpdatePackage ValidateManifest(UpdateManifestFile manifest)
	{
		if (manifest.SchemaVersion != 1
			|| !string.Equals(manifest.Product, "Valdetec", StringComparison.Ordinal)
			|| !string.Equals(manifest.Channel, _configuration.Channel, StringComparison.Ordinal))
		{
			throw new InvalidDataException("The update manifest product, channel, or schema is not supported.");
		}
		// The key id must have a valid form and be configured; the matching SubjectPublicKeyInfo
		// bytes are the only key this manifest can be checked with.
		string keyId = manifest.SigningKeyId ?? string.Empty;
		if (!UpdateConfiguration.IsKeyId(keyId) || !_configuration.ManifestPublicKeys.TryGetValue(keyId,
			out byte[]? publicKey))
		{
			throw new InvalidDataException("The update manifest uses an untrusted signing key.");
		}
		Version version = ParseVersion(manifest.Version, "The update version is invalid.");
		DateTimeOffset publishedAt = ParsePublishedAt(manifest.PublishedAt);
		Uri package = ParseTrustedUri(manifest.PackageUri, "package");
		Uri? notes = string.IsNullOrWhiteSpace(manifest.ReleaseNotesUri)
			? null : ParseTrustedUri(manifest.ReleaseNotesUri, "release-notes");
		// Rejects zero, negative and over-2 GiB sizes before the package is accepted.
		if (manifest.SizeBytes is <= 0 or > MaximumPackageBytes)
		{
			throw new InvalidDataException("The signed update package size is outside the supported range.");
		}
		string extension = Path.GetExtension(package.AbsolutePath);
		if (!AllowedPackageExtensions.Contains(extension))
			throw new InvalidDataException("The signed update package type is not supported.");
		// Never change this payload without adding a schema version; every client verifies this exact string.
		byte[] sha256 = Convert.FromHexString(NormalizeSha256(manifest.Sha256));
		// P1363 format for P-256 is a fixed 64 bytes (r then s); a base64url value decoding to any
		// other length is rejected.
		byte[] signature = new byte[64];
		if (!System.Buffers.Text.Base64Url.TryDecodeFromChars(manifest.Signature ?? string.Empty, signature, out int signatureLength) || signatureLength != 64)
			throw new InvalidDataException("The update manifest signature is malformed.");
		using ECDsa ecdsa = ECDsa.Create();
		ecdsa.ImportSubjectPublicKeyInfo(publicKey, out int bytesRead);
		// Rejects key material with trailing bytes after the SubjectPublicKeyInfo, so the stored
		// key must be exactly one encoded key.
		if (bytesRead != publicKey.Length
			|| !ecdsa.VerifyData(Encoding.UTF8.GetBytes(CanonicalPayload(manifest)), signature,
				HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
		{
			throw new InvalidDataException("The update manifest signature is invalid.");
		}
		// The version string is kept in its parsed three- or four-part form, which DownloadAsync
		// later puts into the file name.
		return new UpdatePackage(version.ToString(), publishedAt, package, manifest.SizeBytes, sha256, notes);
	}

	private static void ValidatePackageShape(UpdatePackage package)
	{
		// Called only to throw on a bad version; the parsed value is discarded.
		ParseVersion(package.Version, "The update version is invalid.");
		if (!UpdateUriPolicy.IsTrusted(package.PackageUri) || package.SizeBytes is <= 0 or > MaximumPackageBytes
			|| package.Sha256.Length != SHA256.HashSizeInBytes
			|| !AllowedPackageExtensions.Contains(Path.GetExtension(package.PackageUri.AbsolutePath)))
		{
			throw new InvalidDataException("The update package metadata is invalid.");
		}
	}

	/// <summary>
	/// Requires three or four dot-separated ASCII digit groups, at most 32 characters: "1.2.3"
	/// passes, while "1.2", "1.2.3-beta", " 1.2.3" and "1..3" throw.
	/// </summary>
	private static Version ParseVersion(string? value, string message)
	{
		string[] parts = value?.Split('.') ?? Array.Empty<string>();
		if (value is null || value.Length > 32 || parts.Length is < 3 or > 4
			|| parts.Any(part => part.Length == 0 || !part.All(char.IsAsciiDigit))
			|| !Version.TryParse(value, out Version? version) || version.Build < 0)
		{
			throw new InvalidDataException(message);
		}
		return version;
	}

	private static Version NormalizeVersion(Version version) => new(
		version.Major, version.Minor, version.Build, Math.Max(0, version.Revision));

	/// <summary>
	/// Only the round-trip "O" format is accepted; the result is converted to UTC.
	/// </summary>
	private static DateTimeOffset ParsePublishedAt(string value)
	{
		if (!DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture,
			DateTimeStyles.None, out DateTimeOffset result))
		{
			throw new InvalidDataException("The update publication time is invalid.");
		}
		return result.ToUniversalTime();
	}

	private static Uri ParseTrustedUri(string? value, string purpose)
	{
		// Caps URLs at 2048 characters and requires absolute form plus UpdateUriPolicy approval.
		if (value is null || value.Length > 2048
			|| !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
			|| !UpdateUriPolicy.IsTrusted(uri))
		{
			throw new InvalidDataException($"The update {purpose} URL is not trusted.");
		}
		return uri;
	}

	/// <summary>
	/// Requires exactly 64 hex characters; mixed case is accepted and lowercased so signature and
	/// file-name checks see one spelling.
	/// </summary>
	private static string NormalizeSha256(string? value)
	{
		if (value is null || value.Length != SHA256.HashSizeInBytes * 2
			|| value.Any(character => !char.IsAsciiHexDigit(character)))
		{
			throw new InvalidDataException("The update package SHA-256 is malformed.");
		}
		return value.ToLowerInvariant();
	}

	private static async Task<byte[]> ReadBoundedAsync(
		HttpContent content,
		int maximumBytes,
		CancellationToken cancellationToken)
	{
		await using Stream source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
		using var result = new MemoryStream();
		byte[] buffer = ArrayPool<byte>.Shared.Rent(8192);
		try
		{
			while (true)
			{
				int count = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
				if (count == 0) return result.ToArray();
				// Checked before writing, so a body of exactly maximumBytes is accepted and one
				// byte more is rejected.
				if (result.Length + count > maximumBytes)
					throw new InvalidDataException("The update manifest exceeds the 64 KiB limit.");
				result.Write(buffer, 0, count);
			}
		}
		finally
		{
			ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
		}
	}

	/// <summary>
	/// Hashes the whole cached file; used only after the length already matches.
	/// </summary>
	private static async Task<bool> FileMatchesHashAsync(
		string path,
		ReadOnlyMemory<byte> expected,
		CancellationToken cancellationToken)
	{
		await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
			FileShare.Read, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
		byte[] actual = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
		return CryptographicOperations.FixedTimeEquals(actual, expected.Span);
	}

	private static HttpClient CreateDirectOnlyClient()
	{
		// Redirects and cookies are switched off so no state is kept between requests and any 3xx
		// reaches EnsureDirectResponse.
		var client = new HttpClient(new HttpClientHandler
		{
			AllowAutoRedirect = false,
			UseCookies = false
		}) { Timeout = TimeSpan.FromSeconds(20) };
		return client;
	}

	private static void EnsureDirectResponse(HttpResponseMessage response, Uri expectedUri, string purpose)
	{
		// RequestMessage.RequestUri reflects the final URL the handler used, so a redirect
		// followed by an injected client shows up here.
		Uri? responseUri = response.RequestMessage?.RequestUri;
		if (responseUri is null || !UpdateUriPolicy.IsTrusted(responseUri))
			throw new InvalidDataException($"The update {purpose} redirected to an untrusted URL.");
		int statusCode = (int)response.StatusCode;
		// Compares scheme, host, port, path and query; any difference or a 3xx status counts as a
		// redirect.
		if (Uri.Compare(expectedUri, responseUri, UriComponents.HttpRequestUrl, UriFormat.UriEscaped,
			StringComparison.Ordinal) != 0 || statusCode is >= 300 and < 400)
		{
			throw new InvalidDataException($"The update {purpose} request was redirected. Valdetec does not follow redirects.");
		}
	}
}
