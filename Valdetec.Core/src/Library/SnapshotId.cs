using System;

namespace Valdetec.Core.Library;

/// <summary>A stable identifier for a library snapshot.</summary>
public readonly record struct SnapshotId
{
    /// <summary>Creates an identifier from <paramref name="value"/>.</summary>
    public SnapshotId(Guid value)
    {
        // Guid.Empty is refused, so every constructed, parsed or new identifier is non-empty.
        // default(SnapshotId) skips this constructor.
        if (value == Guid.Empty)
        {
            throw new ArgumentException("A snapshot identifier cannot be empty.", nameof(value));
        }

        Value = value;
    }

    /// <summary>Underlying immutable value.</summary>
    public Guid Value { get; }

    /// <summary>Creates a new unique snapshot identifier.</summary>
    public static SnapshotId New() => new(Guid.NewGuid());

    /// <summary>Parses a snapshot identifier.</summary>
    public static SnapshotId Parse(string value) => new(Guid.Parse(value));

    /// <summary>Returns the 32-digit hexadecimal representation.</summary>
    public override string ToString() => Value.ToString("N");
}
