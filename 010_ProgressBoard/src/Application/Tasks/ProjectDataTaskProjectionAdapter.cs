/*
 * Checks a task projection request against a ProjectData snapshot, then returns one of three
 * results: a denial with a reason code, a replay of an identical existing task, or a deep copy of
 * the project with the new task appended. The checks run in a fixed order: the request fields, the
 * hierarchy JSON stored in the project's additional data, a unique middle ID, a unique assignee
 * member, and finally any existing tasks with the same ID. The source object is never modified.
 */
using System.Text.Json;
namespace ProgressBoard.Application.Tasks;
/// <summary>Pure exact ProjectData Task projection; malformed input, an unreadable hierarchy or conflicts return a denied result. No IO or side effects.</summary>
public sealed class TaskProjectionToProjectDataAdapter
{
    public TaskProjectionResult Project(ProjectData source, TaskProjectionRequest request)
    {
        // Subject and Summary are limited to 200 characters after trimming, which is the same
        // trimmed text that is later stored and compared.
        if (source is null || request.ProjectId == Guid.Empty || source.ProjectId != request.ProjectId || request.TaskId == Guid.Empty || request.MiddleId == Guid.Empty || request.AssigneeCommonUserId <= 0 || string.IsNullOrWhiteSpace(request.IntentFingerprint) || string.IsNullOrWhiteSpace(request.Subject) || request.Subject.Trim().Length > 200 || string.IsNullOrWhiteSpace(request.Summary) || request.Summary.Trim().Length > 200 || string.IsNullOrWhiteSpace(request.ArtifactReference)) return Deny("invalid");
        // A null AdditionalData gives a null hierarchy, which is reported as middle-mismatch; any
        // exception thrown while reading the entry or deserializing it becomes
        // hierarchy-unavailable instead.
        ProjectHierarchyState? hierarchy; try { hierarchy = source.AdditionalData is null ? null : JsonSerializer.Deserialize<ProjectHierarchyState>(source.AdditionalData["NWS階層_v1"]); } catch { return Deny("hierarchy-unavailable"); }
        // The middle ID must appear exactly once across all majors, so both zero matches and
        // duplicate matches are denied.
        if (hierarchy is null || hierarchy.Majors.SelectMany(x => x.Middles).Count(x => x.MiddleId == request.MiddleId) != 1) return Deny("middle-mismatch");
        var member = source.Members.FirstOrDefault(x => x.CommonUserId == request.AssigneeCommonUserId); if (member is null || source.Members.Count(x => x.CommonUserId == request.AssigneeCommonUserId) != 1) return Deny("assignee-mismatch");
        // Existing task IDs are matched case-insensitively against the hyphenated "D" format of
        // the GUID.
        var id = request.TaskId.ToString("D"); var same = source.Tasks.Where(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)).ToArray();
        // A single existing task counts as a replay only if its stored intent fingerprint and
        // every projected field match; the untouched source is then returned with IsReplay true.
        if (same.Length > 1) return Deny("duplicate-task"); if (same.Length == 1) return Get(same[0], "NWS正式TaskIntent") == request.IntentFingerprint && Exact(same[0], request, member.DisplayName) ? new TaskProjectionResult(true, true, source, "") : Deny("intent-conflict");
        // The serialize and deserialize round trip makes a deep copy, so adding the task does not
        // change the caller's source.
        var copy = JsonSerializer.Deserialize<ProjectData>(JsonSerializer.Serialize(source))!;
        copy.Tasks.Add(new TaskData { Id = id, Subject = request.Subject.Trim(), Detail = request.Summary.Trim(), Status = request.IsCompleted ? "完了" : "未着手", Assignee = member.DisplayName, StepId = request.MiddleId.ToString("D"), CreatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"), UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm"), AdditionalData = new() { ["NWS正式TaskIntent"] = JsonSerializer.SerializeToElement(request.IntentFingerprint), ["NWS成果物参照"] = JsonSerializer.SerializeToElement(request.ArtifactReference) } });
        return new TaskProjectionResult(true, false, copy, "");
    }
    private static bool Exact(TaskData t, TaskProjectionRequest r, string assignee) => t.Subject == r.Subject.Trim() && t.Detail == r.Summary.Trim() && t.Status == (r.IsCompleted ? "完了" : "未着手") && t.Assignee == assignee && t.StepId == r.MiddleId.ToString("D") && Get(t, "NWS成果物参照") == r.ArtifactReference;
    /// <summary>
    /// A missing dictionary, a missing key or a non-string value all read as an empty string.
    /// </summary>
    private static string Get(TaskData t, string key) => t.AdditionalData is not null && t.AdditionalData.TryGetValue(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static TaskProjectionResult Deny(string reason) => new(false, false, null, reason);
}
public sealed record TaskProjectionRequest(Guid ProjectId, Guid TaskId, Guid MiddleId, int AssigneeCommonUserId, string Subject, string Summary, bool IsCompleted, string ArtifactReference, string IntentFingerprint);
public sealed record TaskProjectionResult(bool IsReady, bool IsReplay, ProjectData? Project, string Reason);
