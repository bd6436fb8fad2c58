namespace Valdetec.Core.Plist;

/// <summary>
/// Raised when a property list cannot be decoded within the configured limits.
/// </summary>
/// <remarks>
/// Kept distinct from <see cref="IOException"/> and <see cref="UnauthorizedAccessException"/> so
/// scanners can tell "unsupported record shape" apart from "could not read" without matching on
/// message text.
/// </remarks>
public sealed class PlistFormatException : Exception
{
    /// <summary>
    /// BinaryPlistReader uses only the message form. The other two constructors complete the usual
    /// exception pattern.
    /// </summary>
    public PlistFormatException()
    {
    }

    public PlistFormatException(string message)
        : base(message)
    {
    }

    public PlistFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
