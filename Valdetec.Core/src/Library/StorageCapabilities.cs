using System;

namespace Valdetec.Core.Library;

/// <summary>Measured filesystem behavior used to mark a library unsafe.</summary>
/// <param name="IsAvailable">The volume is currently reachable.</param>
/// <param name="IsWritable">The store can create its required files.</param>
/// <param name="SupportsAtomicRename">Same-directory atomic replacement passed.</param>
/// <param name="SupportsHardLinks">Hard-link preflight passed.</param>
/// <param name="IsNetwork">True when the OS identifies the volume as remote.</param>
/// <param name="FileSystem">Provider-reported file-system name, when available.</param>
/// <param name="AvailableBytes">Bytes available to the user, when measurable.</param>
/// <param name="ProbeLatency">Total directory durability probe latency, when measurable.</param>
/// <param name="Limitation">User-facing safety limitation, if any.</param>
public sealed record StorageCapabilities(
    bool IsAvailable,
    bool IsWritable,
    bool SupportsAtomicRename,
    bool SupportsHardLinks,
    bool IsNetwork,
    string? FileSystem,
    long? AvailableBytes,
    TimeSpan? ProbeLatency,
    string? Limitation);
