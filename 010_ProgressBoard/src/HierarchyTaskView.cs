using System;
using System.Collections.Generic;
using System.Linq;

namespace ProgressBoard
{
    public sealed record HierarchyTaskDraft(
        string Name,
        string Summary,
        string Importance,
        int Priority,
        IReadOnlyList<string> Participants,
        string DueDate,
        string PlannedStart = "");

    public sealed record HierarchyTaskItem(
        ProjectData Project,
        string Level,
        Guid Id,
        IProjectTaskEntry Entry,
        string DueDate,
        string Summary,
        bool Resolved)
    {
        public string Name => Entry.Name;
        public string Responsible => Entry.Responsible ?? "";
        public IReadOnlyList<string> Participants => Entry.Participants ?? new List<string>();
        /// <summary>
        /// The Guid is written in "D" form, for example
        /// hierarchy:xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx, with hyphens and no braces.
        /// </summary>
        public string TargetId => $"hierarchy:{Id:D}";

        public bool IsOverdue(DateTime today) =>
            !Resolved && CalendarLogic.TryDate(DueDate, out var due) && due.Date < today.Date;

        /// <summary>
        /// This does not check Resolved, and it goes negative when the due date lies ahead: due Mar
        /// 10 and today Mar 7 gives -3. It returns 0 only when the date does not parse.
        /// </summary>
        public int OverdueDays(DateTime today) =>
            CalendarLogic.TryDate(DueDate, out var due) ? (today.Date - due.Date).Days : 0;
    }

    public static class HierarchyTaskView
    {
        public static IReadOnlyList<HierarchyTaskItem> All(ProjectData project)
        {
            // Projects without the hierarchy key yield no rows, and a hierarchy that fails to read
            // is treated the same way, so the board never fails because of one project.
            if (project == null || project.AdditionalData?.ContainsKey("NWS階層_v1") != true)
                return Array.Empty<HierarchyTaskItem>();
            ProjectHierarchyState hierarchy;
            try { hierarchy = ProjectHierarchyCompatibility.Read(project, ProgressStepSettings.Default()); }
            catch (Exception) { return Array.Empty<HierarchyTaskItem>(); }
            var rows = new List<HierarchyTaskItem>();
            foreach (var major in hierarchy.Majors ?? new List<ProjectMajorEntry>())
            {
                var majorDone = IsDone(major.State);
                rows.Add(new HierarchyTaskItem(
                    project, "L", major.MajorId, major,
                    major.DueDate, major.ProblemSummary, majorDone));
                foreach (var middle in major.Middles ?? new List<ProjectMiddleEntry>())
                {
                    // A finished or withdrawn major closes its whole subtree, so middles and
                    // smalls under it count as resolved whatever their own state.
                    var middleDone = majorDone || IsDone(middle.State);
                    rows.Add(new HierarchyTaskItem(
                        project, "M", middle.MiddleId, middle,
                        middle.DueDate, middle.ProblemSummary, middleDone));
                    foreach (var small in middle.SmallTasks ?? new List<ProjectSmallTaskEntry>())
                        rows.Add(new HierarchyTaskItem(
                            project, "S", small.SmallTaskId, small,
                            small.DueDate, small.ProblemSummary,
                            middleDone || IsDone(small.State)));
                }
            }
            return rows;
        }

        public static IEnumerable<HierarchyTaskItem> All(BoardData data) =>
            (data?.Projects ?? new List<ProjectData>()).SelectMany(All);

        /// <summary>完了または取下げ（＝気にしなくてよい）。</summary>
        private static bool IsDone(ProjectTaskStateInfo state) =>
            state != null && (state.Completed || state.ForceCompleted);

        /// <summary>
        /// Plain tasks count as open unless their status contains 完了. Every unresolved hierarchy
        /// row is added to that, so one major with two open middles adds 3.
        /// </summary>
        public static int OpenTaskCount(ProjectData project) =>
            (project.Tasks ?? new List<TaskData>()).Count(task => !(task.Status ?? "").Contains("完了", StringComparison.Ordinal))
            + All(project).Count(x => !x.Resolved);

        public static bool Matches(ProjectData project, Func<string, bool> contains) =>
            All(project).Any(x => contains(x.Name) || contains(x.Summary));

        /// <summary>
        /// Items with no responsible person contribute an empty string, so callers see "" among the
        /// members.
        /// </summary>
        public static IEnumerable<string> Members(ProjectData project) =>
            All(project).SelectMany(x => new[] { x.Responsible }.Concat(x.Participants));
    }
}
