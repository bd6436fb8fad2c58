using System.Buffers;
using System.Data.Common;
using Valdetec.Core.AppData;
using Valdetec.Core.Discovery;
using Valdetec.Core.Filesystem;
using Valdetec.Core.Manifest;
using Valdetec.Core.Password;
using Valdetec.Core.Persistence;
using Valdetec.Core.Search;
using Valdetec.Core.Security;
using Valdetec.Core.Snapshots;
using Plist;

namespace Valdetec.Core.Sessions;

/// <summary>
/// Ready has the highest value, so any numeric comparison of phases depends on this member order.
/// </summary>
public enum OpenPhase
{
    ReadingMetadata,
    DerivingKey,
    DecryptingManifest,
    VerifyingManifest,
    LoadingIndex,
    BuildingIndex,
    ReadingApps,
    Ready
}

public enum PreparationPart
{
    FileList,
    FileIndex
}

public interface IBackupReadStep : IDisposable
{
    void Report(long done);
}
