/*
 * Names the phases of opening a backup and the parts of its preparation, and defines a disposable
 * step that reports how much work is done.
 */
using System.Buffers;
using System.Data.Common;
using Valdetec.Core.Manifest;
using Valdetec.Core.Search;

namespace Valdetec.Core.Sessions;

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
