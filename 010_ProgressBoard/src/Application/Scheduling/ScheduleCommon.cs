using System;
using System.Collections.Generic;

namespace ProgressBoard.Application.Scheduling;

/// <summary>
/// 일정 저장·조회·이동이 한 곳에서 판단하는 사람 값입니다.
///
/// <para>양쪽 모두 PK(UserId)가 있으면 PK가 같을 때 같은 사람으로 보고,
/// 어느 한쪽이라도 UserId가 0 이하이면 이름(DisplayName, 앞뒤 공백 제외)만으로 비교합니다.</para>
/// </summary>
public sealed record ScheduleActor(int UserId, string DisplayName)
{
    /// <summary>같은 사람이면 true — PK가 있으면 PK, 없으면 이름(Ordinal)으로 봅니다.</summary>
    public bool IsSamePerson(int userId, string displayName)
    {
        // The account-number check applies only when both sides have a positive number. If either
        // is zero or negative, matching falls back to the name, so one known number never
        // outweighs a differing name.
        if (UserId > 0 && userId > 0) return UserId == userId;
        // A blank or null own name never matches anything, even another blank name. Two
        // number-less actors without names are therefore always treated as different people.
        string n = (DisplayName ?? "").Trim();
        return n.Length > 0 && string.Equals(n, (displayName ?? "").Trim(), StringComparison.Ordinal);
    }
}

/// <summary>일정 만들기 요청 본문 — 화면이 조립한 날짜·시각·대상을 한 벌로 넘깁니다.</summary>
public sealed record ScheduleDraft(
    string Title,
    string StartTime,
    string EndTime,
    string Note,
    IReadOnlyList<DateTime> Dates,
    IReadOnlyList<ScheduleActor> Targets,
    Guid ProjectId = default,
    string ProjectName = "",
    Guid TaskId = default);

/// <summary>
/// 일정 수정 요청 본문. NewDate는 옮길 날짜입니다.
/// </summary>
public sealed record SchedulePatch(
    string? Title, string? StartTime, string? EndTime, string? Note,
    DateTime? NewDate = null);

/// <summary>일정 쓰기 한 번의 결과. Outcome=Committed면 실제 변경 있음.</summary>
public sealed record ScheduleResult(ScheduleOutcome Outcome, string Message,
    List<CalendarEvent> Events,
    Guid ScheduleId = default,
    IReadOnlyList<CalendarEvent>? Affected = null)
{
    /// <summary>
    /// Any other outcome means nothing was written, regardless of Events or Affected.
    /// </summary>
    public bool Changed => Outcome == ScheduleOutcome.Committed;
}

/// <summary>일정 표시 모양 — 잉크 리소스·할 일 여부·출처 표시·라벨을 한 벌로 담습니다.</summary>
public sealed record ScheduleAppearance(string InkResource, bool IsTask, bool FromOther, bool ShowOtherMark, string Label);
