using System;

namespace ProgressBoard;

/// <summary>
/// 指示書08 の表示モデルです。
/// スコープ・進捗・状態・期限・詰まりを一緒に持ちます。
/// </summary>
public sealed record ProjectHierarchyOperationalItem(
    ProjectScheduleScope Scope,
    Guid EntityId,
    string Name,
    int ProgressPercent,
    string Status,
    DateOnly? DueDate,
    string ProblemSummary,
    ProjectHierarchyAttention Attention,
    int DisplayOrder);
