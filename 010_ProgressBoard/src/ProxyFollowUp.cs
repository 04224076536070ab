/*
 * Finds follow-up work for one person and drafts, posts and records replies made on that person's
 * behalf. Unanswered and OverdueHierarchy select the tasks needing attention, and ShouldOffer
 * decides when to suggest help. Propose drafts reply text with an optional handle date. PostProxy
 * posts it only after an explicit "OK", while DecisionRecord records a decision without posting.
 * LateAfterProxy picks posted tasks that are still open past their due date.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using AltaRo;

namespace ProgressBoard;

public sealed record ProxyProposal(string Text, string HandleDate);

public static class FollowUpLogic {
    public const int UnansweredDays = 3;
    public const int OfferCount = 3;

    public static IReadOnlyList<UnansweredTask> Unanswered(
        BoardData data, string person, DateTime today)
    {
        var names = AltaRo.NwsNames.Current("プロジェクト管理");
        // The person, each assignee and each speaker all go through the same Normalize, so every
        // comparison uses normalized forms.
        person = names.Normalize(person?.Trim() ?? "");
        var list = new List<UnansweredTask>();
        foreach (var project in data.Projects ?? new List<ProjectData>()) {
            foreach (var task in project.Tasks ?? new List<TaskData>()) {
                if (task.IsDone || names.Normalize(task.Assignee) != person) continue;
                // A task with no chat cannot be unanswered; this check also keeps Chat[^1] off an
                // empty list.
                if (task.Chat.Count == 0) continue;
                var last = task.Chat[^1];
                if (names.Normalize(last.Speaker) == person) continue; // 自分の発言は未返答ではない
                // Timestamps that do not parse are skipped. Parsing uses the current culture, so
                // the outcome depends on the machine locale.
                if (!DateTime.TryParse(last.At, CultureInfo.CurrentCulture,
                        DateTimeStyles.None, out var at)) continue;
                // The comparison counts calendar days and ignores time of day: a message three
                // days before today is listed.
                if ((today.Date - at.Date).Days >= UnansweredDays) {
                    list.Add(new UnansweredTask(project, task, last));
                }
            }
        }
        return list;
    }

    public static IReadOnlyList<HierarchyTaskItem> OverdueHierarchy(
        BoardData data, string person, DateTime today)
    {
        var names = AltaRo.NwsNames.Current("プロジェクト管理");
        person = names.Normalize(person?.Trim() ?? "");
        // An empty person returns nothing, so blank responsible or participant entries are never
        // matched.
        if (person.Length == 0) return Array.Empty<HierarchyTaskItem>();
        return HierarchyTaskView.All(data)
            .Where(x => x.IsOverdue(today)
                     && x.Participants.Prepend(x.Responsible)
                         .Any(m => names.Normalize((m ?? "").Trim()) == person))
            .ToList();
    }

    public static bool ShouldOffer(int unansweredCount) => unansweredCount >= OfferCount;

    /// <summary>状況から返答案を作る（納期超過は強い文＋新期限、その他は確認の返答）。</summary>
    public static ProxyProposal Propose(TaskData task, string otherText, DateTime today) {
        // An overdue task is checked first. Its reply promises action within three business days,
        // so a Friday today gives the following Wednesday.
        if (CalendarLogic.TryDate(task.DueDate, out var due) && due.Date < today.Date) {
            var handle = AddBusinessDays(today.Date, UnansweredDays);
            return new ProxyProposal(
                $"遅れています。{handle:M月d日}までに対応します",
                handle.ToString("yyyy-MM-dd"));
        }
        // 相手の発言に日付が出ていれば、その日を対応日の案にする
        var m = Regex.Match(otherText ?? "", @"(?:(?<y>\d{4})[/-])?(?<m>\d{1,2})[/-](?<d>\d{1,2})");
        if (m.Success
            && DateTime.TryParse($"{(m.Groups["y"].Success ? m.Groups["y"].Value : (object)today.Year)}-"
                                 + $"{m.Groups["m"].Value}-{m.Groups["d"].Value}",
                    out var named)) {
            return new ProxyProposal("その日で対応します", named.ToString("yyyy-MM-dd"));
        }
        // The progress question always gets the in-progress reply, but the done question gets it
        // only while the task is open. Neither of these replies, nor the fallback, sets a handle
        // date.
        if ((otherText ?? "").Contains("進んでいますか", StringComparison.Ordinal)
            || ((otherText ?? "").Contains("終わりましたか", StringComparison.Ordinal) && !task.IsDone)) {
            return new ProxyProposal("対応中です", "");
        }
        return new ProxyProposal("確認します", "");
    }

    /// <summary>OKのときだけ掲示欄に投稿し、対応日を入れ、監査記録を返す。</summary>
    public static ProxyRecord PostProxy(
        TaskData task, string user, ProxyProposal proposal, string decision,
        DateTime decidedAt, DateTime postedAt, ProxyRecordStore store = null) {
        // Any decision other than the exact string "OK" throws before the task is changed or a
        // record is made.
        if (decision != "OK") throw new InvalidOperationException("本人のOKが無ければ代行できません。");
        var aiName = AltaRo.NwsNames.Current("プロジェクト管理").Apply("{AI主}");
        var text = $"【{aiName}が代行】{proposal.Text}（本人確認：{decidedAt:yyyy-MM-dd HH:mm}）";
        task.Chat.Add(ChatMessage.New(aiName, text));
        // An empty handle date, which all confirmation replies have, leaves the task's handle
        // dates unchanged.
        if (proposal.HandleDate.Length > 0) task.AddHandleDate(proposal.HandleDate);
        task.Touch();
        var record = new ProxyRecord {
            Id = Guid.NewGuid().ToString("N"),
            TaskId = task.Id,
            User = user,
            OfferedAt = decidedAt.ToString("yyyy-MM-dd HH:mm"),
            Proposal = proposal.Text,
            Decision = decision,
            DecidedAt = decidedAt.ToString("yyyy-MM-dd HH:mm"),
            PostedText = text,
            PostedAt = postedAt.ToString("yyyy-MM-dd HH:mm"),
            DueAtProxy = task.DueDate,
            HandleDateSet = proposal.HandleDate,
        };
        // The record is returned even when no store is given, so the caller can persist it.
        store?.Append(record);
        return record;
    }

    /// <summary>
    /// Holds the same fields as a posted record but has no posted text or time, and it leaves the
    /// task untouched.
    /// </summary>
    public static ProxyRecord DecisionRecord(TaskData task, string user, ProxyProposal proposal,
        string decision, DateTime decidedAt) => new() {
            Id = Guid.NewGuid().ToString("N"), TaskId = task.Id, User = user,
            OfferedAt = decidedAt.ToString("yyyy-MM-dd HH:mm"),
            Proposal = proposal.Text, Decision = decision,
            DecidedAt = decidedAt.ToString("yyyy-MM-dd HH:mm"),
            DueAtProxy = task.DueDate, HandleDateSet = proposal.HandleDate,
        };

    /// <summary>代行掲示を残しても納期内に終わらなかった項目。</summary>
    public static IReadOnlyList<TaskData> LateAfterProxy(
        BoardData data, IEnumerable<ProxyRecord> records, DateTime today) {
        // Only "OK" decisions with a non-blank posted time count, so records that were never
        // posted do not match.
        var postedIds = records.Where(x => x.Decision == "OK" && !string.IsNullOrWhiteSpace(x.PostedAt))
            .Select(x => x.TaskId).ToHashSet(StringComparer.Ordinal);
        return (data.Projects ?? new List<ProjectData>())
            .SelectMany(x => x.Tasks ?? new List<TaskData>())
            .Where(t => postedIds.Contains(t.Id) && !t.IsDone
                        && CalendarLogic.TryDate(t.DueDate, out var due) && due.Date < today.Date)
            .ToList();
    }

    /// <summary>
    /// Counts forward from the next day and skips only Saturday and Sunday. A count of zero returns
    /// the day unchanged.
    /// </summary>
    private static DateTime AddBusinessDays(DateTime day, int count) {
        while (count > 0) {
            day = day.AddDays(1);
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday)) count--;
        }
        return day;
    }
}
