using ProgressBoard.Domain.Common;

namespace ProgressBoard.Domain.Migration;

/// <summary>
/// 移行取消結果を表すドメイン結果です。
/// </summary>
public sealed record MigrationCancelled(
    string MigrationRunId,
    EntityVersion EntityVersion,
    MigrationFailureDetail Failure)
    : MigrationCommandResult(MigrationRunId, EntityVersion, CommandOutcome.Cancelled);
