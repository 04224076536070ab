using System;

namespace ProgressBoard.Views.Hierarchy;

/// <summary>
/// 階層表示用 中工程1件ぶんの進捗。
/// </summary>
public sealed record HierarchyMiddleStatus(
    Guid MiddleId,
    string Name,
    int ProgressPercent,
    string DueDate,
    string Responsible,
    int SmallTaskCount,
    DateTime? Start,
    DateTime? End,
    TaskOversight.Kind? Alert = null,
    string Note = "");
