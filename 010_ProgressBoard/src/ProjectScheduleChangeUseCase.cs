namespace ProgressBoard;

/// <summary>A schedule change or cancellation from the calendar, applied to the project as read from disk.</summary>
public static class ProjectScheduleChangeUseCase
{
    public static (bool Ok, string Message) Apply(ProjectData project, ProgressStepSettings steps, ProjectScheduleChangeRequest request, string now)
    {
        bool ok = request.Cancel
            ? ProjectHierarchyCompatibility.TryCancelSchedule(project, steps, request, now, out string error)
            : ProjectHierarchyCompatibility.TryChangeSchedule(project, steps, request, now, out error);
        return (ok, ok ? (request.Cancel ? "予定を取り消しました。" : "予定を変更しました。") : error);
    }
}
