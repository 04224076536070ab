using System;

namespace ProgressBoard;

/// <summary>
/// WP-D16 プロジェクト起点ガントの保存命令契約です。
/// </summary>
public sealed record ProjectScheduleSaveCommand(
    ProjectScheduleScope Scope,
    Guid TaskId,
    string Title,
    DateTimeOffset Start,
    DateTimeOffset End,
    string MemberDisplay,
    int MemberUserId,
    string Note,
    string TimeZoneId,
    Guid OperationId,
    string EntityVersion,
    System.Collections.Generic.IReadOnlyList<int>? MemberUserIds = null,
    System.Collections.Generic.IReadOnlyList<ProgressBoard.Resources.ScheduleResource>? Resources = null,
    // WP-D21: 終了日が未入力で補われた場合を示します。
    bool EndImplied = false,
    // WP-D22: 作成者の情報です。
    int CreatedByUserId = 0,
    string CreatedByName = "",
    // WP-D42: 外注スロットの契約上の居場所です。
    System.Collections.Generic.IReadOnlyList<ProgressBoard.Outsourcing.ScheduleOutsourcePerson>? Outsourcing = null);
