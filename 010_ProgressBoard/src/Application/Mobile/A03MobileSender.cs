/*
 * Turns project chats, project schedule entries and free calendar events into MobileSendQueue
 * items and places them in the send queue. Each Enqueue method first checks MobileSettingGate,
 * then builds a thread or schedule through ThreadOf, ScheduleOf or CalendarScheduleOf. It queues
 * the result under a key derived from the item: the operation id for chats, the schedule id plus
 * revision for schedules, and the schedule id plus a content hash for calendar events. Items that
 * came from a device are filtered out so they are not sent back. IO, access and argument
 * exceptions during enqueue yield an empty list.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AltaRo;
using ProgressBoard.Views.Hierarchy;

namespace ProgressBoard.Application.Mobile;

/// <summary>端末へ送る材料の切り出し（テスト可能な静的）。
/// 話の題名は「件名＋顧客名の頭１字＋納期」で作る。</summary>
public static class A03MobileSender
{
    /// <summary>
    /// Builds the trimmed name, then the first character of the trimmed customer, then a space and
    /// the end date when one is present. For example, name " Pump " and customer "Kato" with no end
    /// date give "PumpK".
    /// </summary>
    public static string TitleOf(ProjectData project)
    {
        string customer = (project.Customer ?? "").Trim();
        string end = (project.EffectiveEndDate ?? "").Trim();
        return project.Name.Trim() + (customer.Length > 0 ? customer[..1] : "") + (end.Length > 0 ? " " + end : "");
    }

    /// <summary>
    /// Takes the Unix seconds of the last chat mode change and folds them into int range with a
    /// remainder; for example, 3,000,000,000 seconds becomes 852,516,353. A time without an offset
    /// is read as UTC, and a missing or unparsable time gives 0.
    /// </summary>
    public static int ModeEpochOf(ProjectHierarchyState state)
    {
        return DateTimeOffset.TryParse(
            state.ChatModeChangedAtUtc,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out DateTimeOffset changed)
            ? (int)(changed.ToUnixTimeSeconds() % int.MaxValue)
            : 0;
    }

    public static MobileSendQueue.Thread? ThreadOf(
        ProjectData project,
        ProgressStepSettings steps,
        ProjectTaskRef? task,
        CompanyPeople people,
        Func<ProjectChatMessage, ProjectChatAttachment, byte[]?>? readBody = null)
    {
        // Whole-chat mode takes its participants from the whole project. Otherwise they come from
        // the task's members, or from the project's people when no task is given.
        ProjectHierarchyState state = ProjectHierarchyCompatibility.Read(project, steps);
        bool whole = ProjectHierarchyCompatibility.IsWholeChat(state);
        // 参加者は話の範囲のメンバーのうち、ユーザー番号が引ける人だけ。
        List<Guid> people_ = (whole
                ? ProjectHierarchyCompatibility.WholeChatPeople(project, steps)
                : task == null
                    ? MemberChatUi.ProjectPeople(project)
                    : MemberChatUi.TaskPeople(ProjectHierarchyCompatibility.EntryOf(project, steps, task)))
            .Select(people.UserIdOf).Where(x => x.HasValue).Select(x => x!.Value).Distinct().ToList();
        // The project creator is preferred. If that name has no user id, the first participant
        // stands in.
        Guid? creatorId = people.UserIdOf(project.Creator) ?? people_.Cast<Guid?>().FirstOrDefault();
        // Without any participant that resolves to a user id, no thread is built and the caller
        // queues nothing.
        if (people_.Count == 0 || creatorId == null)
        {
            return null;
        }
        List<MobileSendQueue.Message> messages = new();
        // Only the last ten messages that did not come from a device are sent, so device posts are
        // not echoed back.
        foreach (ProjectChatMessage message in ProjectHierarchyCompatibility.ChatOf(project, steps, task)
                    .Where(x => x.Origin != "mobile").TakeLast(10))
        {
            // A GUID stored on the message wins; otherwise the display name is looked up. Messages
            // that resolve to neither, or that have an empty id, are dropped.
            Guid? senderId = Guid.TryParse(message.SenderUserId, out Guid parsed) ? parsed : people.UserIdOf(message.By);
            if (!senderId.HasValue || message.MessageId == Guid.Empty)
            {
                continue;
            }
            // Message times are read as local time and converted to UTC. A time that cannot be
            // parsed falls back to the current UTC time.
            DateTime at = DateTime.TryParse(message.At, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime local)
                ? local.ToUniversalTime() : DateTime.UtcNow;
            // 添付は読めて縮小できたものだけ送る。
            List<MobileSendQueue.Attachment> attachments = new();
            // Without a reader callback, no attachments are read at all.
            if (readBody != null)
            {
                foreach (ProjectChatAttachment item in message.Attachments ?? new())
                {
                    byte[]? body = readBody(message, item);
                    // An attachment that cannot be read or shrunk is left out, while the message
                    // itself is still sent.
                    MobilePhotoShrink.Prepared? small = body == null ? null : MobilePhotoShrink.Prepare(body, item.Name);
                    if (small != null)
                    {
                        attachments.Add(new(item.AttachmentId, small.FileName, small.Data));
                    }
                }
            }
            messages.Add(new(message.MessageId, senderId.Value, message.Text, at, attachments));
        }
        // The thread id is computed by A03MobileApplyTarget.ThreadIdOf from the project and the
        // task. The mode is sent as Whole or Individual.
        return new(
            A03MobileApplyTarget.ThreadIdOf(project, task),
            project.ProjectId,
            ModeEpochOf(state),
            whole ? "Whole" : "Individual",
            TitleOf(project),
            creatorId.Value,
            people_,
            (project.Customer ?? "").Trim(),
            (project.EffectiveEndDate ?? "").Trim(),
            (project.Importance ?? "").Trim(),
            messages);
    }

    /// <summary>工程を担当者の日ごとの回に展開する（最大 62 日）。
    /// 初日と最終日は工程の時刻、途中の日は 00:00–23:59。</summary>
    public static MobileSendQueue.Schedule? ScheduleOf(ProjectData project, ProjectScheduleEntry entry, CompanyPeople people)
    {
        // An empty schedule id, or an end before the start, also gives null.
        if (entry.Origin == "mobile" || entry.ScheduleId == Guid.Empty || entry.End < entry.Start)
        {
            return null; // 端末で作った分は送り返さない。
        }
        Guid? target = people.UserIdOf(entry.Member);
        if (target == null)
        {
            return null;
        }
        // The creator falls back to the assigned member when the project creator has no user id.
        Guid creator = people.UserIdOf(project.Creator) ?? target.Value;
        List<MobileSendQueue.Occurrence> days = new();
        // Produces one occurrence per calendar day and stops after 62. For example, day 1 09:00 to
        // day 3 17:00 gives 09:00–23:59, 00:00–23:59 and 00:00–17:00. A same-day entry gives one
        // occurrence with both of its own times.
        for (DateTime day = entry.Start.Date; day <= entry.End.Date && days.Count < 62; day = day.AddDays(1))
        {
            string startTime = day == entry.Start.Date ? entry.Start.ToString("HH:mm", CultureInfo.InvariantCulture) : "00:00";
            string endTime = day == entry.End.Date ? entry.End.ToString("HH:mm", CultureInfo.InvariantCulture) : "23:59";
            // The project name leads the note. The entry note follows after a full-width space
            // when it is not blank.
            string note = project.Name.Trim() + (entry.Note.Trim().Length > 0 ? "　" + entry.Note.Trim() : "");
            days.Add(new(OccurrenceIdOf(entry.ScheduleId, day), target.Value, day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                startTime, endTime, entry.Title.Trim(), note, false));
        }
        // A revision of 0 or below is sent as 1.
        return new(entry.ScheduleId, Math.Max(1, entry.Revision), creator, false, days, true);
    }

    /// <summary>カレンダー機能の予定（案件に結びつかず、端末で作っていないもの）を 1 件の予定として送る。</summary>
    public static MobileSendQueue.Schedule? CalendarScheduleOf(IReadOnlyList<CalendarEvent> rows, CompanyPeople people)
    {
        // Only rows that have a schedule id, have no project link and did not come from a device
        // are used.
        List<CalendarEvent> mine = rows
            .Where(x => x.ScheduleId != Guid.Empty && x.ProjectId == Guid.Empty && x.Origin != "mobile").ToList();
        if (mine.Count == 0)
        {
            return null;
        }
        List<MobileSendQueue.Occurrence> days = new();
        foreach (CalendarEvent one in mine)
        {
            // The single owner is preferred, otherwise the first name in the owners list. Rows
            // whose owner has no user id, or whose date cannot be parsed, are skipped.
            Guid? target = people.UserIdOf(one.Owner.Trim().Length > 0 ? one.Owner : one.Owners.FirstOrDefault());
            if (target == null || !DateTime.TryParse(one.Date, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day))
            {
                continue;
            }
            // All-day events and blank times span 00:00 to 23:59.
            string startTime = one.IsAllDay || one.StartTime.Trim().Length == 0 ? "00:00" : one.StartTime.Trim();
            string endTime = one.IsAllDay || one.EndTime.Trim().Length == 0 ? "23:59" : one.EndTime.Trim();
            // A stored occurrence id is kept. Otherwise one is derived from the schedule id and
            // the date, the same way project schedules derive theirs.
            days.Add(new(one.OccurrenceId != Guid.Empty ? one.OccurrenceId : OccurrenceIdOf(one.ScheduleId, day), target.Value,
                day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), startTime, endTime,
                one.Title.Trim(), one.Note.Trim(), one.IsCancelled));
        }
        if (days.Count == 0)
        {
            return null;
        }
        // The schedule id and the creator come from the first matching row, and the revision is
        // the highest among the rows. The schedule counts as cancelled only when every occurrence
        // is cancelled.
        Guid creator = people.UserIdOf(mine[0].CreatorName) ?? days[0].TargetUserId;
        return new(mine[0].ScheduleId, Math.Max(1, mine.Max(x => x.Revision)), creator,
            days.All(o => o.Cancelled), days, false);
    }

    public static IReadOnlyList<string> EnqueueCalendar(string placeRoot, Guid tenantId, IReadOnlyList<CalendarEvent> rows,
        CompanyPeople people, DateTime nowUtc)
    {
        try
        {
            if (!MobileSettingGate.Evaluate(placeRoot, tenantId).Open)
            {
                return Array.Empty<string>();
            }
            MobileSendQueue.Schedule? notice = CalendarScheduleOf(rows, people);
            if (notice == null)
            {
                return Array.Empty<string>();
            }
            // 通し番号だけのキーでは中身の変更が区別できないので、中身の要約をキーに足す。
            string content = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                JsonSerializer.Serialize(notice)))).Substring(0, 12);
            // The content part is the first 12 hex characters of a SHA-256 over the serialized
            // schedule, so identical schedules give the same key and an edited one gives a new
            // key.
            return MobileSendQueue.Enqueue(placeRoot, tenantId, $"a03-calendar-{notice.ScheduleId:N}-{content}",
                [notice], Array.Empty<MobileSendQueue.Thread>(), nowUtc);
        }
        catch (Exception explanation) when (explanation is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Only IO, access and argument exceptions are absorbed here; other exception types
            // reach the caller.
            _ = explanation;
            return Array.Empty<string>();
        }
    }

    /// <summary>予定番号と日付から決まる回の番号（版 5 形式の Guid）。</summary>
    public static Guid OccurrenceIdOf(Guid scheduleId, DateTime day)
    {
        // Hashing a fixed prefix together with the schedule id and the day makes the id
        // repeatable: the same schedule and date always give the same Guid.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"nws/mobile-occurrence/v1|{scheduleId:D}|{day:yyyy-MM-dd}"));
        Span<byte> bytes = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(bytes);
        // In this constructor's byte order, byte 7 is the high byte of the third Guid field, so
        // setting its top nibble to 5 marks version 5. Setting the top bits of byte 8 to 10 marks
        // the standard variant.
        bytes[7] = (byte)((bytes[7] & 0x0F) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
        return new Guid(bytes);
    }

    public static IReadOnlyList<string> EnqueueSchedule(string placeRoot, Guid tenantId, ProjectData project,
        ProgressStepSettings steps, Guid scheduleId, CompanyPeople people, DateTime nowUtc)
    {
        try
        {
            if (!MobileSettingGate.Evaluate(placeRoot, tenantId).Open)
            {
                return Array.Empty<string>();
            }
            // The entry is looked up by id in the hierarchy state. A missing entry, or one that
            // ScheduleOf rejects, queues nothing.
            ProjectScheduleEntry? entry = ProjectHierarchyCompatibility.Read(project, steps).Schedules
                .FirstOrDefault(x => x.ScheduleId == scheduleId);
            MobileSendQueue.Schedule? notice = entry == null ? null : ScheduleOf(project, entry, people);
            if (notice == null)
            {
                return Array.Empty<string>();
            }
            // The revision in the key tells successive edits of the same schedule apart.
            return MobileSendQueue.Enqueue(placeRoot, tenantId, $"a03-schedule-{scheduleId:N}-r{entry!.Revision}",
                [notice], Array.Empty<MobileSendQueue.Thread>(), nowUtc);
        }
        catch (Exception explanation) when (explanation is IOException or UnauthorizedAccessException or ArgumentException)
        {
            _ = explanation;
            return Array.Empty<string>();
        }
    }

    /// <summary>話の直近の投稿を送り待ちへ置く。送りの設定が閉じていれば何もしない。</summary>
    public static IReadOnlyList<string> EnqueueChat(
        string placeRoot,
        Guid tenantId,
        ProjectData project,
        ProgressStepSettings steps,
        ProjectTaskRef? task,
        CompanyPeople people,
        Guid operationId,
        DateTime nowUtc,
        Func<ProjectChatMessage, ProjectChatAttachment, byte[]?>? readBody = null)
    {
        try
        {
            if (!MobileSettingGate.Evaluate(placeRoot, tenantId).Open)
            {
                return Array.Empty<string>();
            }
            // readBody is passed through so that ThreadOf can attach shrunk photos.
            MobileSendQueue.Thread? messages = ThreadOf(project, steps, task, people, readBody);
            // The key is built from the operation id, so each save is queued under its own key.
            return messages == null ? Array.Empty<string>()
                : MobileSendQueue.Enqueue(placeRoot, tenantId, "a03-chat-" + operationId.ToString("N"),
                    Array.Empty<MobileSendQueue.Schedule>(), [messages], nowUtc);
        }
        catch (Exception explanation) when (explanation is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // 置けなくても窓の保存は妨げない。
            _ = explanation;
            return Array.Empty<string>();
        }
    }
}
