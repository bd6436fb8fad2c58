namespace Valdetec.Core.TypedStream;

#pragma warning disable CA1720 // mirrors the archived NSString API vocabulary

/// <summary>An Objective-C class reference inside an archive.</summary>
public sealed record TypedStreamClass(string Name, ulong Version);

#pragma warning restore CA1720
