/*
 * Validates where a navigation comes from and then returns the schedule editor's screen id. A task
 * edit needs a registered task-context screen and a non-empty task id, and a personal entry needs
 * one of two calendar screens and a chosen date.
 */
namespace ProgressBoard.Application.Shell;

using System;
using System.Collections.Generic;

public static class LatestPmScheduleRoutes
{
    public const string ScheduleEditorScreenId="SCR-012";
    public const string EmployeeCalendarScreenId="SCR-016";
    public const string MonthlyCalendarScreenId="SCR-055";

    /// <summary>
    /// Lookup is ordinal and case-sensitive. The employee calendar id is in this set and is also
    /// accepted by the personal-schedule route.
    /// </summary>
    public static IReadOnlySet<string> TaskContextScreens { get; } = new HashSet<string>(new[]{"SCR-006","SCR-007","SCR-009","SCR-010","SCR-013","SCR-014","SCR-016","SCR-018","SCR-019","SCR-020","SCR-021","SCR-032","SCR-033","SCR-049","SCR-051","SCR-053"},StringComparer.Ordinal);

    public static string TaskProgressDestination(string sourceScreenId,System.Guid taskId)
    {
        // The source is trimmed and null becomes empty before lookup, so " SCR-006 " passes and
        // null throws KeyNotFoundException.
        if(!TaskContextScreens.Contains(sourceScreenId?.Trim()??"")) throw new KeyNotFoundException("日程編集元として登録されていない画面です。");
        if(taskId==System.Guid.Empty) throw new System.ArgumentException("TaskIdが必要です。",nameof(taskId));
        return ScheduleEditorScreenId;
    }
    public static string PersonalScheduleDestination(string sourceScreenId,System.DateTime selectedDate)
    {
        bool calendarSource;
        // Unlike the task route, this is exact equality with no trimming, so a padded or
        // differently cased id is rejected.
        if(sourceScreenId==EmployeeCalendarScreenId || sourceScreenId==MonthlyCalendarScreenId)
        {
            calendarSource=true;
        }
        else
        {
            calendarSource=false;
        }
        if(!calendarSource) throw new KeyNotFoundException("個人予定の登録元は社員または月間カレンダーです。");
        // default(DateTime), midnight of 0001-01-01, counts as no selection.
        if(selectedDate==default) throw new System.ArgumentException("選択日が必要です。",nameof(selectedDate));
        return ScheduleEditorScreenId;
    }
}
