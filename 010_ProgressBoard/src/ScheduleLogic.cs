/*
 * Turns a project's steps and tasks into uniform schedule rows and provides helpers for a timeline
 * view. Rows and Range read dates through Parse, so only yyyy-MM-dd strings count as dates. Move
 * shifts dates for a drag while keeping start no later than due.
 */
using System.Globalization;
namespace ProgressBoard;
public sealed record ScheduleRow(string Kind, string Id, string Name, string Owner, string Start, string Due, string Rank, string Status, string Color, int Progress, bool IsUrgent, bool IsOverdue, TaskData? Task);
public static class ScheduleLogic
{
    public static List<ScheduleRow> Rows(ProjectData project, ProgressStepSettings settings, DateTime now)
    {
        var rows = project.StepIdsOrDefault(settings.ActiveSteps.Select(x => x.Id).ToList()).Select(id => Step(project, settings, id, now)).ToList();
        rows.AddRange((project.Tasks ?? []).Select(t => Task(t, settings, now)));
        // A missing or unparseable due date sorts as DateTime.MaxValue, so those rows come last,
        // and ties are ordered by name.
        return rows.OrderBy(r => Parse(r.Due) ?? DateTime.MaxValue).ThenBy(r => r.Name).ToList();
    }
    public static (DateTime Min, DateTime Max) Range(IEnumerable<ScheduleRow> source, DateTime today)
    {
        var rows = source.ToList();
        var s = rows.Select(r => Parse(r.Start)).OfType<DateTime>().ToList();
        var d = rows.Select(r => Parse(r.Due)).OfType<DateTime>().ToList();
        // With no valid start, the range begins today; with no valid due, it ends 30 days after
        // today.
        return (s.Count == 0 ? today.Date : s.Min(), d.Count == 0 ? today.Date.AddDays(30) : d.Max());
    }
    /// <summary>
    /// Owners are trimmed, and blank owners share one placeholder label; the owners with the most
    /// rows come first.
    /// </summary>
    public static IReadOnlyList<(string Owner,int Total,int Urgent)> OwnerCounts(IEnumerable<ScheduleRow> rows) => rows.GroupBy(r => string.IsNullOrWhiteSpace(r.Owner)?"未定":r.Owner.Trim()).Select(g=>(g.Key,g.Count(),g.Count(r=>r.IsUrgent))).OrderByDescending(x=>x.Item2).ThenBy(x=>x.Key).ToList();
    public static DateTime? Parse(string? value) => DateTime.TryParseExact(value?.Trim(),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d)?d.Date:null;
    /// <summary>
    /// For example, start Jan 10, due Jan 12, mode "start" and shift +5 give Jan 15, which is past
    /// due, so start becomes Jan 12. An unknown mode leaves both dates unchanged.
    /// </summary>
    public static (DateTime Start,DateTime Due) Move(DateTime start,DateTime due,string mode,int shiftDays)=>mode switch
    {
        "move"=>(start.AddDays(shiftDays),due.AddDays(shiftDays)),
        "start"=>(start.AddDays(shiftDays) <= due ? start.AddDays(shiftDays):due,due),
        "due"=>(start,due.AddDays(shiftDays) < start ? start:due.AddDays(shiftDays)),
        _=>(start,due)
    };
    static ScheduleRow Step(ProjectData p,ProgressStepSettings s,string id,DateTime now)=>new("step",id,s.NameOf(id),p.OwnerOf(id),p.StartOf(id),p.DueOf(id),p.RankOf(id),$"{p.ProgressOf(id)}%",s.Find(id)?.Color??"#9AA4B1",p.ProgressOf(id),Rank.IsUrgent(p.RankOf(id)),Rank.IsOverdue(p.DueOf(id),now),null);
    /// <summary>
    /// A finished task gets 100 and an open one 0; a task tied to a step gets the step name in
    /// brackets.
    /// </summary>
    static ScheduleRow Task(TaskData t,ProgressStepSettings settings,DateTime now)=>new("task",t.Id,string.IsNullOrWhiteSpace(t.StepId)?t.Subject:t.Subject+"（"+settings.NameOf(t.StepId)+"）",t.Assignee,t.StartDate,t.DueDate,t.Rank,t.IsDone?"完了":"未完了",t.IsDone?"#EFF1F4":"#A9CFEC",t.IsDone?100:0,Rank.IsUrgent(t.Rank),Rank.IsOverdue(t.DueDate,now),t);
}
