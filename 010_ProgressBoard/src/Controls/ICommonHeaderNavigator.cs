/*
 * Names the header destinations and lets a caller open one over a WPF owner Window.
 */
using System.Windows;

namespace ProgressBoard.Controls;

public enum CommonHeaderTarget
{
    MemberSchedule,
    MonthlySchedule,
    EmployeeDailyReport,
    DailyReportList,
    Secretary,
    Help,
    Master,
    Admin,
    AiNotesReview,
}

public interface ICommonHeaderNavigator
{
    void Open(CommonHeaderTarget target, Window owner);
}
