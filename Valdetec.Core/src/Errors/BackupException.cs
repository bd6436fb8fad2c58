/*
 * Defines a base domain exception that carries a BackupErrorCode and an optional subject, plus
 * four sealed subclasses for format, crypto, unsafe-path and I/O failures. Every class offers the
 * same four constructors, and the subclasses forward each one unchanged to the base.
 * BackupError.From matches any of these types first and copies Code, Message and Subject as they
 * stand, so whatever code is set here is the code the UI shows.
 */
namespace Valdetec.Core.Errors;

using System;

/// <summary>Base typed domain exception. Carries a <see cref="BackupErrorCode"/> and optional subject.</summary>
public class BackupException : Exception
{
    /// <summary>
    /// This constructor and the two message-only ones below leave Code at default(BackupErrorCode)
    /// and Subject null, so BackupError.From reports that default code, not Internal.
    /// </summary>
    public BackupException()
    {
    }

    public BackupException(string message)
        : base(message)
    {
    }

    public BackupException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// Code and Subject are get-only, so this constructor is the only place they are set;
    /// innerException is passed to Exception so the cause stays in the chain.
    /// </summary>
    public BackupException(BackupErrorCode code, string message, string? subject = null, Exception? innerException = null)
        : base(message, innerException)
    {
        this.Code = code;
        this.Subject = subject;
    }

    public BackupErrorCode Code { get; }

    /// <summary>
    /// Null unless passed to the four-argument constructor; BackupError.From copies it into
    /// BackupError.Subject.
    /// </summary>
    public string? Subject { get; }
}

/// <summary>Manifest/keybag/container structure or encoding errors.</summary>
public sealed class BackupFormatException : BackupException
{
    public BackupFormatException()
    {
    }

    public BackupFormatException(string message)
        : base(message)
    {
    }

    public BackupFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public BackupFormatException(BackupErrorCode code, string message, string? subject = null, Exception? innerException = null)
        : base(code, message, subject, innerException)
    {
    }
}

/// <summary>Cryptographic failure (wrong password class is signalled by <see cref="BackupErrorCode.InvalidPassword"/>).</summary>
public sealed class BackupCryptoException : BackupException
{
    public BackupCryptoException()
    {
    }

    public BackupCryptoException(string message)
        : base(message)
    {
    }

    public BackupCryptoException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public BackupCryptoException(BackupErrorCode code, string message, string? subject = null, Exception? innerException = null)
        : base(code, message, subject, innerException)
    {
    }
}

/// <summary>Unsafe path, symlink or path traversal rejected.</summary>
public sealed class UnsafePathException : BackupException
{
    public UnsafePathException()
    {
    }

    public UnsafePathException(string message)
        : base(message)
    {
    }

    public UnsafePathException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    public UnsafePathException(BackupErrorCode code, string message, string? subject = null, Exception? innerException = null)
        : base(code, message, subject, innerException)
    {
    }
}

/// <summary>
/// An I/O (storage) failure distinguishable from decode/crypto errors. Maps to
/// <see cref="BackupErrorCode.IoFailure"/> or, when the underlying cause is a full disk to
/// <see cref="BackupErrorCode.DiskFull"/>.
/// </summary>
public sealed class BackupIoException : BackupException
{
    public BackupIoException()
    {
    }

    public BackupIoException(string message)
        : base(message)
    {
    }

    public BackupIoException(string message, Exception innerException)
        : base(message, innerException)
    {
    }

    /// <summary>
    /// For a full disk the caller must pass DiskFull here, because BackupError.From takes a typed
    /// exception's code as given and never checks its inner exception's HResult.
    /// </summary>
    public BackupIoException(BackupErrorCode code, string message, string? subject = null, Exception? innerException = null)
        : base(code, message, subject, innerException)
    {
    }
}
