/*
 * Builds an isolated ledger of test-only sample projects, each tagged with a TEST_ONLY entry and
 * two members. Four stages times three samples gives 12 projects. Create loops over the stages,
 * and Project fills each one with deeper task levels as the stage rises. Id derives every GUID
 * from a hash of a text key, so repeated runs produce identical ids. The task hierarchy is stored
 * as JSON under the NWS階層_v1 key of AdditionalData.
 */
using System.Text.Json;

namespace ProgressBoard;

/// <summary>Markdown F11-F26 の固定条件を満たす、本番データと隔離した上長別人確認用台帳。</summary>
public static class BossReviewSampleDataFactory
{
    public const string Marker = "TEST-ONLY / F11-F26 / 本番利用禁止";

    public static BoardData Create(DateOnly today, string currentUser)
    {
        // A blank or whitespace name falls back to a fixed placeholder. Otherwise the trimmed name
        // becomes creator, first member and default responsible.
        currentUser = string.IsNullOrWhiteSpace(currentUser) ? "確認担当" : currentUser.Trim();
        var board = new BoardData { DataVersion = "", MinimumApp = "" };
        var names = new[] { "基本情報", "Lタスクまで", "Mタスクまで", "Sタスク・横断確認" };
        for (var stage = 0; stage < names.Length; stage++)
            for (var sample = 1; sample <= 3; sample++)
                board.Projects.Add(Project(stage, sample, names[stage], today, currentUser));
        return board;
    }

    private static ProjectData Project(int stage, int sample, string stageName, DateOnly today, string currentUser)
    {
        // Keys include stage and sample, so each project gets a distinct but stable id; for
        // example, stage 1 sample 2 gives key project-1-2 and number TEST-02-02.
        var id = Id($"project-{stage}-{sample}");
        var project = new ProjectData
        {
            ProjectId = id, ProjectNumber = $"TEST-{stage + 1:D2}-{sample:D2}",
            Name = $"【TEST-ONLY】{stageName} {sample}", Status = "確認用", Creator = currentUser,
            Members = [new() { CommonUserId = 91001, DisplayName = currentUser }, new() { CommonUserId = 91002, DisplayName = "確認用 他担当" }],
            EndDate = today.AddDays(30).ToString("yyyy-MM-dd"),
            CreatedAt = "2026-09-08 00:00:00", UpdatedAt = "2026-09-08 00:00:00",
            AdditionalData = new(StringComparer.Ordinal) { ["TEST_ONLY"] = JsonSerializer.SerializeToElement(Marker) },
            BasicInfo = new() { BasicInfoId = Id($"basic-{stage}-{sample}"), ProjectId = id, CreatorUserId = 91001 }
        };
        // Stage 0 stops at basic info, and no hierarchy state is written.
        if (stage == 0) return project;

        var state = new ProjectHierarchyState();
        // Stage 3 gets six labelled cases, while stages 1 and 2 get three entries named 確認1 to 確認3
        // from the index.
        var deadlines = stage == 3 ? new[] { "未来期日", "当日期日", "期限切れ", "完了済み", "本人未対応", "他担当" } : new[] { "1", "2", "3" };
        for (var i = 0; i < deadlines.Length; i++)
        {
            var text = stage == 3 ? deadlines[i] : $"確認{i + 1}";
            // Only the overdue and same-day labels pin fixed dates; all others fall due today plus
            // i+2, so i=0 gives today+2 and 他担当 at i=5 gives today+7.
            var due = text switch { "期限切れ" => today.AddDays(-3), "当日期日" => today, _ => today.AddDays(i + 2) };
            var completed = text == "完了済み";
            var responsible = text == "他担当" ? "確認用 他担当" : currentUser;
            // Progress is i*10 unless completed, so stage 3's 完了済み entry at i=3 shows 100 and 完了,
            // while its neighbours at i=2 and i=4 show 20 and 40.
            var major = new ProjectMajorEntry { MajorId = Id($"major-{stage}-{sample}-{i}"), Name = "Lタスク " + text, DisplayOrder = i + 1, Responsible = responsible, Participants = [responsible], DueDate = due.ToString("yyyy-MM-dd"), Status = completed ? "完了" : "未着手", ProgressPercent = completed ? 100 : i * 10 };
            // Stage 2 adds one middle per major; stage 3 also adds a small task, a schedule and a
            // matching task row.
            if (stage >= 2)
            {
                var middle = new ProjectMiddleEntry { MiddleId = Id($"middle-{stage}-{sample}-{i}"), Name = "Mタスク " + text, DisplayOrder = 1, Responsible = responsible, Participants = [responsible], DueDate = due.ToString("yyyy-MM-dd"), Status = completed ? "完了" : "未着手", ProgressPercent = completed ? 100 : i * 10 };
                if (stage >= 3)
                {
                    var small = new ProjectSmallTaskEntry { SmallTaskId = Id($"small-{stage}-{sample}-{i}"), Name = "Sタスク " + text, DisplayOrder = 1, Responsible = responsible, Participants = [responsible], DueDate = due.ToString("yyyy-MM-dd"), Status = completed ? "完了" : "未着手", ProgressPercent = completed ? 100 : i * 10 };
                    middle.SmallTasks.Add(small);
                    // The schedule runs 09:00–10:00 on the due date in the local time zone, and
                    // MemberUserId is 91001 only when the responsible person is the current user.
                    state.Schedules.Add(new() { ScheduleId = Id($"schedule-{stage}-{sample}-{i}"), TaskId = small.SmallTaskId, Title = "工程 " + text, Start = due.ToDateTime(new TimeOnly(9, 0)), End = due.ToDateTime(new TimeOnly(10, 0)), Member = responsible, MemberUserId = responsible == currentUser ? 91001 : 91002, ScopeType = ProjectScheduleScopeType.SmallTask.ToString(), ScopeProjectId = id, ScopeMajorId = major.MajorId, ScopeMiddleId = middle.MiddleId, ScopeTaskId = small.SmallTaskId, TimeZoneId = TimeZoneInfo.Local.Id, OperationId = Id($"operation-{stage}-{sample}-{i}"), EntityVersion = project.UpdatedAt });
                    // The task row reuses the small task's GUID in D format as its Id, matching
                    // the schedule's TaskId.
                    project.Tasks.Add(new() { Id = small.SmallTaskId.ToString("D"), Subject = small.Name, Status = completed ? "完了" : "未対応", Assignee = responsible, RequestedBy = "確認依頼者", DueDate = due.ToString("yyyy-MM-dd"), StartDate = today.AddDays(-1).ToString("yyyy-MM-dd"), Detail = Marker });
                }
                major.Middles.Add(middle);
            }
            state.Majors.Add(major);
        }
        project.AdditionalData["NWS階層_v1"] = JsonSerializer.SerializeToElement(state);
        return project;
    }

    private static Guid Id(string key)
    {
        // The same key always hashes to the same bytes, which keeps sample ids stable across runs.
        var source = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("nws/boss-review/f11-f26/v1|" + key));
        Span<byte> b = stackalloc byte[16]; source.AsSpan(0, 16).CopyTo(b);
        // Sets the UUID version nibble to 4 and the RFC 4122 variant bits so the hashed bytes form
        // a well-formed GUID.
        b[7] = (byte)((b[7] & 0x0f) | 0x40); b[8] = (byte)((b[8] & 0x3f) | 0x80);
        return new Guid(b);
    }
}
