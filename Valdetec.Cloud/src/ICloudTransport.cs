using System.Globalization;
using System.Text.Json.Nodes;

namespace Valdetec.Cloud;

/// <param name="Status">The HTTP status, or <c>0</c> if the call never produced one.</param>
/// <param name="Body">The parsed JSON body, or <see langword="null"/> if there was none.</param>
/// <param name="Error">What went wrong, or <see langword="null"/> on success.</param>
internal sealed record CloudAnswer(
    int Status,
    JsonNode? Body,
    string? Error,
    CloudProblem Problem = CloudProblem.None)
{
    /// <summary>
    /// A 2xx reply without a parsed body, such as a 204, counts as failure.
    /// </summary>
    public bool Succeeded =>
        Status is >= 200 and < 300 && Error is null && Body is not null;

    /// <summary>
    /// Status 0 means there is no HTTP status, so only the error is shown.
    /// </summary>
    public string Summary =>
        Error is null
            ? string.Create(CultureInfo.InvariantCulture, $"HTTP {Status}")
            : Status == 0
                ? Error
                : string.Create(CultureInfo.InvariantCulture, $"HTTP {Status}, {Error}");
}

internal sealed record CloudDownload(
    int Status,
    long Bytes,
    string? Error,
    CloudProblem Problem = CloudProblem.None,
    bool Resumed = false)
{
    /// <summary>
    /// Only Error decides success; Status is not checked.
    /// </summary>
    public bool Succeeded => Error is null;
}
