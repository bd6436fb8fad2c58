using System.Net;
using System.Net.Http;

namespace Valdetec.Desktop.Services.DeviceSupport;

/// <summary>
/// Why a direct download could not finish. The message is written for the wizard's warning band,
/// not for a log reader — callers still log the exception itself.
/// </summary>
public sealed class AppleDownloadException : HttpRequestException
{
    /// <inheritdoc />
    public AppleDownloadException(string reason) : base(reason) { }
}

/// <summary>
/// Downloads Apple's iTunes installer, following at most five redirects and refusing a download
/// that ends outside apple.com, and bounding the size and the silence.
///
/// The client does not request automatic decompression, so what the stream carries is exactly
/// the bytes the server sent; a file that is not an Apple PE is the signature verifier's problem,
/// not this class's.
/// </summary>
public sealed class AppleInstallerDownloader : IAppleInstallerDownloader
{
    /// <summary>Quiet time accepted between reads before the download is abandoned.</summary>
    public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(60);

    /// <summary>The bundle is about 200 MB; anything several times that is not Apple's installer.</summary>
    public const long MaximumBytes = 1024L * 1024 * 1024;

    private readonly HttpMessageHandler? _handler;
    private readonly TimeSpan _stall;

    /// <summary>Creates the downloader; <paramref name="handler"/> is only the tests' network stand-in.</summary>
    public AppleInstallerDownloader(HttpMessageHandler? handler = null, TimeSpan? stallTimeout = null)
    {
        _handler = handler;
        _stall = stallTimeout ?? DefaultStallTimeout;
    }

    /// <inheritdoc />
    public async Task<DownloadedFile> DownloadAsync(
        Uri source,
        string destination,
        IProgress<(long Received, long? Total)> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(progress);

        using var client = _handler is null
            ? new HttpClient(new SocketsHttpHandler
                {
                    AllowAutoRedirect = true,
                    MaxAutomaticRedirections = 5,
                    AutomaticDecompression = DecompressionMethods.None,
                    ConnectTimeout = TimeSpan.FromSeconds(30),
                })
            : new HttpClient(_handler, disposeHandler: false);
        client.Timeout = Timeout.InfiniteTimeSpan;   // The bundle needs minutes; the stall handler below watches silence instead.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Valdetec/1.0");

        // The stall token cancels on either the caller's cancellation or a timeout, and the
        // timeout also bounds the wait for the response headers.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            stall.CancelAfter(_stall);
            using HttpResponseMessage response = await client.GetAsync(
                source, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false);

            // After redirects, RequestMessage.RequestUri holds the last address requested, which
            // is the one checked.
            Uri final = response.RequestMessage?.RequestUri ?? source;
            // The host is checked before the status, so a redirect away from Apple is reported as
            // such even when it also returned an error.
            if (!AppleDirectDownloadProvider.IsAppleHost(final))
            {
                throw new AppleDownloadException("the link was redirected to " + final.Host);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new AppleDownloadException("apple.com did not send the installer");
            }

            long? total = response.Content.Headers.ContentLength;
            // ContentLength is null when the header is absent, and a null comparison is false. The
            // running count below is the limit that always applies.
            if (total > MaximumBytes) throw new AppleDownloadException("the file is far larger than Apple's installer");

            long received = 0;
            await using (Stream body = await response.Content.ReadAsStreamAsync(stall.Token).ConfigureAwait(false))
            await using (FileStream file = new(
                destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                byte[] buffer = new byte[64 * 1024];
                long lastReport = 0;
                while (true)
                {
                    stall.CancelAfter(_stall);   // Silence, not wall-clock time, is what a stall looks like.
                    int read = await body.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                    if (read == 0) break;

                    received += read;
                    if (received > MaximumBytes) throw new AppleDownloadException("the file is far larger than Apple's installer");

                    // The write uses only the caller's token, so a slow disk is never mistaken for
                    // a network stall.
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Progress is reported about once per MiB, so a 200 MB bundle gives roughly
                    // 200 reports. The report after the loop always carries the exact final count.
                    if (received - lastReport >= 1024 * 1024)
                    {
                        lastReport = received;
                        progress.Report((received, total));
                    }
                }
            }
            progress.Report((received, total));
            return new DownloadedFile(destination, final, received);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AppleDownloadException("no data arrived from apple.com for a minute");
        }
    }
}
