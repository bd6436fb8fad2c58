using Valdetec.Core.Categories;
using Valdetec.Infrastructure.Sqlite;

namespace Valdetec.Infrastructure.Categories;

/// <summary>
/// 카테고리 저장소 materialize 시도의 결과. Ready만 read-open을 진행하고 나머지는 누출 없는 비치명적 결과다.
/// </summary>
public abstract record MaterializeResult
{
    /// <summary>
    /// The private constructor closes the hierarchy so only the nested Ready and Unavailable
    /// records can derive, and a switch over those two covers every result.
    /// </summary>
    private MaterializeResult()
    {
    }

    /// <summary>
    /// 검증된 runtime private store와 read-only connection factory가 준비됨.
    /// </summary>
    public sealed record Ready(
        ReadOnlyConnectionFactory Connections,
        bool WalRecovered,
        string? Note,
        System.IAsyncDisposable? StorageOwner = null) : MaterializeResult;
    /// <summary>
    /// 저장소를 준비하지 못함. sanitized reason과 재시도 가능 여부를 보관한다.
    /// </summary>
    public sealed record Unavailable(
        CategoryAvailability Availability,
        string? Reason,
        bool Retryable = false) : MaterializeResult;
}
