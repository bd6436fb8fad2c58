using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

namespace Valdetec.Cloud;

/// <summary>
/// The HTTP side of asking iCloud: every request carries the session's cookies and takes back the
/// ones its reply sets, requests are spaced by a pause, and every answer is read into a
/// <see cref="CloudAnswer"/> or a <see cref="CloudDownload"/> rather than thrown.
/// </summary>
internal sealed class CloudClient : IDisposable
{
    private const string Origin = "https://www.icloud.com";

    private readonly HttpClient _http;
    private readonly CloudCookies _cookies;
    private readonly string _userAgent;
    private readonly long _pause;
    private readonly ILogger? _logger;
    private readonly Lock _gate = new();
    private long _next;

    public CloudClient(HttpMessageHandler handler, CloudCookies cookies, string userAgent, TimeSpan delay, ILogger? logger)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(cookies);
        // The handler belongs to whoever made it: disposing the client leaves it alone.
        _http = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(10) };
        _cookies = cookies;
        _userAgent = userAgent;
        _pause = (long)(delay.TotalSeconds * Stopwatch.Frequency);
        _logger = logger;
    }

    /// <summary>The handler for the real network: redirects are not followed, and cookies are left to <see cref="CloudCookies"/>.</summary>
    public static HttpMessageHandler NetworkHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.All,
    };

    public async Task<CloudAnswer> PostAsync(Uri address, string body, CancellationToken cancellationToken)
    {
        using var request = Request(HttpMethod.Post, address);
        request.Content = new StringContent(body, Encoding.UTF8, "text/plain");
        using var response = await SendAsync(request, HttpCompletionOption.ResponseContentRead, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new CloudAnswer(0, null, "no answer", CloudProblem.NoAnswer);

        var status = (int)response.StatusCode;
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        JsonNode? json = null;
        try
        {
            json = text.Length == 0 ? null : JsonNode.Parse(text);
        }
        catch (JsonException)
        {
        }

        var problem = Problem(status, json);
        if (problem == CloudProblem.None && json is null)
            return new CloudAnswer(status, null, "the answer was not readable", CloudProblem.Unexpected);
        return new CloudAnswer(status, json, problem == CloudProblem.None ? null : Reason(json) ?? response.ReasonPhrase ?? "refused", problem);
    }

    /// <summary>
    /// Downloads <paramref name="address"/> into <paramref name="path"/>. A part already there from
    /// an earlier try is continued when the server allows, and started again when it does not.
    /// </summary>
    public async Task<CloudDownload> DownloadAsync(Uri address, string path, CancellationToken cancellationToken)
    {
        var have = File.Exists(path) ? new FileInfo(path).Length : 0;
        using var request = Request(HttpMethod.Get, address);
        if (have > 0)
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(have, null);
        using var response = await SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (response is null)
            return new CloudDownload(0, 0, "no answer", CloudProblem.NoAnswer);

        var status = (int)response.StatusCode;
        var problem = Problem(status, null);
        if (problem != CloudProblem.None)
            return new CloudDownload(status, 0, response.ReasonPhrase ?? "refused", problem);

        var resumed = status == (int)HttpStatusCode.PartialContent;
        try
        {
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = new FileStream(path, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
            await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
            return new CloudDownload(status, target.Length - (resumed ? have : 0), null, Resumed: resumed);
        }
        catch (Exception error) when (error is HttpRequestException or IOException && !cancellationToken.IsCancellationRequested)
        {
            // What arrived stays in the part, for the next try to continue.
            return new CloudDownload(status, 0, error.Message, CloudProblem.NoAnswer, resumed);
        }
    }

    public void Dispose() => _http.Dispose();

    private HttpRequestMessage Request(HttpMethod method, Uri address)
    {
        var request = new HttpRequestMessage(method, address);
        request.Headers.TryAddWithoutValidation("Origin", Origin);
        if (!string.IsNullOrEmpty(_userAgent))
            request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);
        if (_cookies.HeaderFor(address) is { } cookie)
            request.Headers.TryAddWithoutValidation("Cookie", cookie);
        return request;
    }

    /// <summary>Sends after the pause since the last request, and takes in the cookies the reply sets; null when nothing answered.</summary>
    private async Task<HttpResponseMessage?> SendAsync(HttpRequestMessage request, HttpCompletionOption completion, CancellationToken cancellationToken)
    {
        TimeSpan wait;
        lock (_gate)
        {
            var now = Stopwatch.GetTimestamp();
            var turn = Math.Max(now, _next);
            _next = turn + _pause;
            wait = Stopwatch.GetElapsedTime(now, turn);
        }
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, cancellationToken).ConfigureAwait(false);

        try
        {
            var response = await _http.SendAsync(request, completion, cancellationToken).ConfigureAwait(false);
            if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
                _cookies.Update(request.RequestUri!, cookies);
            return response;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            _logger?.LogDebug(error, "iCloud did not answer {Host}.", request.RequestUri?.Host);
            return null;
        }
    }

    /// <summary>What the status, or the error code the answer names, says went wrong.</summary>
    private static CloudProblem Problem(int status, JsonNode? body)
    {
        var code = body is JsonObject envelope && envelope["serverErrorCode"] is JsonValue value && value.TryGetValue(out string? named) ? named : null;
        return code switch
        {
            "AUTHENTICATION_FAILED" or "AUTHENTICATION_REQUIRED" => CloudProblem.SessionNotAccepted,
            "ACCESS_DENIED" => CloudProblem.Refused,
            "THROTTLED" or "TRY_AGAIN_LATER" => CloudProblem.Busy,
            "ZONE_NOT_FOUND" => CloudProblem.NotSetUp,
            "NOT_FOUND" => CloudProblem.Gone,
            _ => status switch
            {
                >= 200 and < 300 => code is null ? CloudProblem.None : CloudProblem.Unexpected,
                401 or 421 => CloudProblem.SessionNotAccepted,
                403 => CloudProblem.Refused,
                404 or 410 => CloudProblem.Gone,
                429 or 503 => CloudProblem.Busy,
                502 or 504 => CloudProblem.NoAnswer,
                _ => CloudProblem.Unexpected,
            },
        };
    }

    private static string? Reason(JsonNode? body) =>
        body is JsonObject envelope
            ? (envelope["reason"] ?? envelope["error"] ?? envelope["serverErrorCode"]) is JsonValue value && value.TryGetValue(out string? text) ? text : null
            : null;
}
