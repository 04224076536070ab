using System;

namespace ProgressBoard;

/// <summary>
/// 対象作業の実績(進捗・状態・期限・詰まり)を動かす命令契約です。
/// </summary>
public sealed record ProjectWorkStateCommand(
    ProjectScheduleScope Scope,
    int ProgressPercent,
    string Status,
    string DueDate,
    string ProblemSummary,
    Guid OperationId,
    string EntityVersion);
