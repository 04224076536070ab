using System.Globalization;

namespace ProgressBoard.Application.Mobile;

/// <summary>
/// スマホからの予定の変更（schedule.*）を、板のプロジェクトの予定へ入れる。
/// 直し方・取り消し方と、直せる人の決まりは板と同じ <see cref="ProjectScheduleChangeUseCase"/> に任せます。
/// </summary>
public sealed partial class A03MobileApplyTarget
{
    MobileApplyResult ApplySchedule(MobilePending change)
    {
        // Both the id and the revision are required, since the revision is compared with the
        // board's below.
        if (!Guid.TryParse(change.ScheduleId, out var scheduleId) || change.Revision is not { } revision)
            return MobileApplyResult.Rejected("予定の番号か版がありません");
        if (!Guid.TryParse(MobilePending.Str(change.Payload, "senderUserId"), out var senderUserId))
            return MobileApplyResult.Rejected("送った人の番号がありません");
        // チャットと同じく、送った人は社員の番号で辿り、止めている社員からは受けません。
        var sender = _people.NameOf(senderUserId);
        // An unknown or stopped sender is a Conflict, so the file is set aside, not retried.
        if (sender is null || _people.People.Any(x => x.UserId == senderUserId && x.Stopped))
            return MobileApplyResult.Conflict("送った人が社員の一覧にないか、止めている社員です（入れずに止めました）");

        var store = new ProgressDataService();
        BoardData data;
        // Read failures are Retry, so the change stays in the box for the next run.
        try { data = store.Load(_dataPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return MobileApplyResult.Retry("プロジェクト管理のデータを開けませんでした"); }

        // Every project is searched for the schedule id, and the first project holding it is used.
        var project = data.Projects.FirstOrDefault(p => ProjectHierarchyCompatibility.ScheduleOf(p, _steps, scheduleId) is not null);
        var entry = project is null ? null : ProjectHierarchyCompatibility.ScheduleOf(project, _steps, scheduleId);
        if (project is null || entry is null) return MobileApplyResult.Rejected("予定が見つかりません");
        // The phone sends the revision it made. One no newer than the board's means the board
        // changed the schedule after it was sent to the phone.
        if (revision <= entry.Revision) return MobileApplyResult.Conflict("板の予定の方が先に変わっています");

        // 直す人は、送った人の名前のプロジェクトのメンバー。管理者としては扱いません。
        var actor = project.Members.FirstOrDefault(m => SameName(ProjectManagementUsers.CleanName(m.DisplayName), sender))?.CommonUserId ?? 0;
        // With no member matching the sender, actor is 0. Fields missing from the payload keep the
        // board's values, while EndImplied and Resources always come from the board. Only
        // "schedule.cancel" cancels.
        var request = new ProjectScheduleChangeRequest(project.ProjectId, scheduleId, change.Kind == "schedule.cancel",
            MobilePending.Str(change.Payload, "title") ?? entry.Title,
            TimeOf(change.Payload, "start") ?? entry.Start, TimeOf(change.Payload, "end") ?? entry.End,
            entry.EndImplied, MobilePending.Str(change.Payload, "note") ?? entry.Note,
            entry.Resources ?? [], actor, sender, false, MobilePending.Str(change.Payload, "reason") ?? "");
        // The change time is this PC's local time as "yyyy-MM-dd HH:mm".
        var (ok, message) = ProjectScheduleChangeUseCase.Apply(project, _steps, request, DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
        // A refusal by the schedule rules is Rejected, not Retry, so it is not attempted again.
        if (!ok) return MobileApplyResult.Rejected(message);

        // Only this project is written back. Other projects keep what is on disk.
        try { store.SaveProjectPreservingOthers(_dataPath, project.ProjectId, project); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        { return MobileApplyResult.Retry("プロジェクト管理のデータに書けませんでした"); }
        return MobileApplyResult.Applied();
    }

    /// <summary>日時の欄を板の時刻（この PC の時刻）で読む。無い・読めないときは null。</summary>
    static DateTimeOffset? TimeOf(System.Text.Json.JsonElement payload, string name)
        => DateTimeOffset.TryParse(MobilePending.Str(payload, name), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var at) ? at.ToLocalTime() : null;
}
