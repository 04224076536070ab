using System;
using System.Collections.Generic;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// 階層表示用 大工程1件ぶんの進捗。
/// </summary>
public sealed record HierarchyMajorStatus(
    Guid MajorId,
    string Name,
    int ProgressPercent,
    string DueDate,
    string Responsible,
    bool NeedsAttention,
    DateTime? Start,
    DateTime? End,
    IReadOnlyList<HierarchyMiddleStatus> Middles,
    TaskOversight.Kind? Alert = null,
    string Note = "");
