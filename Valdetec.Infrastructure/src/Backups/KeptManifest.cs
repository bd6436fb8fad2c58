using System;

namespace Valdetec.Infrastructure.Backups;

/// <summary>Where a kept original backup lies and when it was kept.</summary>
public sealed record KeptManifest(
    string Path,
    DateTimeOffset KeptAtUtc);
