namespace ProgressBoard.Application.Migration;

/// <summary>
/// 레거시 이관 원자적 커밋 영수증.
/// </summary>
/// <param name="CommitId">커밋 ID.</param>
/// <param name="CommitVersion">커밋 버전.</param>
/// <param name="CommitFingerprint">커밋 fingerprint.</param>
/// <param name="MigrationRunId">이관 실행 ID.</param>
/// <param name="ExecutionOperationId">이관 실행 operation ID.</param>
/// <param name="ProjectVersion">프로젝트 버전.</param>
/// <param name="HierarchyVersion">계층 버전.</param>
/// <param name="MigrationLedgerVersion">이관 원장 버전.</param>
/// <param name="SourceCount">원본 개수.</param>
/// <param name="MappedCount">매핑 개수.</param>
/// <param name="EntityCount">엔티티 개수.</param>
/// <param name="MappingCount">매핑 참조 개수.</param>
/// <param name="MaterializedValueCount">물질화 값 개수.</param>
public sealed record LegacyMigrationAtomicCommitReceipt(
    Guid CommitId,
    long CommitVersion,
    string CommitFingerprint,
    string MigrationRunId,
    ProgressBoard.Domain.Common.OperationId ExecutionOperationId,
    long ProjectVersion,
    long HierarchyVersion,
    long MigrationLedgerVersion,
    int SourceCount,
    int MappedCount,
    int EntityCount,
    int MappingCount,
    int MaterializedValueCount = 0);
