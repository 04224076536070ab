/*
 * Holds one project as JSON with Japanese keys, including per-step progress, notes, ranks, owners,
 * dates and the project's tasks. Per-step values live in dictionaries keyed by step ID. The
 * getters return 0 or "" for steps with no entry, so callers need not check for keys. Which steps
 * count is taken from ProgressStepIds when it has any entry; otherwise the caller's fallback list
 * is used, and the overall averages build on that choice. Task helpers filter Tasks by StepId and
 * cap each step at MaxTasksPerStep.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

public sealed class ProjectData
{
    [JsonPropertyName("プロジェクトID")]
    public Guid ProjectId { get; set; }

    [JsonPropertyName("基本情報")]
    public BasicInfoData BasicInfo { get; set; }

    [JsonPropertyName("優先度")]
    public int Priority { get; set; }

    [JsonPropertyName("NotebookLM登録者ID")]
    public int NotebookLmLinkedByUserId { get; set; }

    /// <summary>
    /// A blank or whitespace-only FinalEndDate counts as unset, so the planned EndDate is used
    /// instead.
    /// </summary>
    [JsonIgnore]
    public string EffectiveEndDate =>
        string.IsNullOrWhiteSpace(FinalEndDate) ? EndDate : FinalEndDate;

    [JsonIgnore]
    public bool HasFinalEndDate => !string.IsNullOrWhiteSpace(FinalEndDate);

    // 担当者
    public string OwnerOf(string stepId) =>
        StepOwners.TryGetValue(stepId, out var v) ? v ?? "" : "";

    // 開始日
    public string StartOf(string stepId) =>
        StepStarts.TryGetValue(stepId, out var v) ? v ?? "" : "";

    // 期限
    public string DueOf(string stepId) =>
        StepDues.TryGetValue(stepId, out var v) ? v ?? "" : "";

    // 区分（大文字に揃える）
    public string RankOf(string stepId) =>
        StepRanks.TryGetValue(stepId, out var v) ? (v ?? "").Trim().ToUpperInvariant() : "";

    /// <summary>
    /// A blank step ID is ignored, so no empty key reaches StepRanks. The code is stored trimmed
    /// and upper-cased, in the same form RankOf returns; for example " a " is stored as "A", and
    /// null becomes "".
    /// </summary>
    public void SetRank(string stepId, string code)
    {
        if (string.IsNullOrWhiteSpace(stepId)) return;
        StepRanks[stepId] = (code ?? "").Trim().ToUpperInvariant();
    }

    // メモ
    public string NoteOf(string stepId) =>
        ProgressNotes.TryGetValue(stepId, out var v) ? v ?? "" : "";

    /// <summary>
    /// As with SetRank, a blank step ID is ignored. A null text is stored as "" rather than
    /// removing the entry.
    /// </summary>
    public void SetNote(string stepId, string text)
    {
        if (string.IsNullOrWhiteSpace(stepId)) return;
        ProgressNotes[stepId] = text ?? "";
    }

    // 知らない欄はここに保ち、保存するときにそのまま書き戻します。
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    [JsonPropertyName("プロジェクト番号")]
    public string ProjectNumber { get; set; } = "";

    [JsonPropertyName("名前")]
    public string Name { get; set; } = "";

    [JsonPropertyName("フォルダ")]
    public string Folder { get; set; } = "";

    [JsonPropertyName("状態")]
    public string Status { get; set; } = "";

    [JsonPropertyName("顧客名")]
    public string Customer { get; set; } = "";

    [JsonPropertyName("取引先コード")]
    public string PartnerCode { get; set; } = "";

    [JsonPropertyName("支店")]
    public string BranchName { get; set; } = "";

    [JsonPropertyName("窓口の担当者")]
    public string ContactName { get; set; } = "";

    [JsonPropertyName("外注")]
    public List<string> SupplierCodes { get; set; } = new();

    [JsonPropertyName("属性")]
    public string Kind { get; set; } = "";

    [JsonPropertyName("重要度")]
    public string Importance { get; set; } = "";

    [JsonPropertyName("作った人")]
    public string Creator { get; set; } = "";

    [JsonPropertyName("NotebookLMノートURL")]
    public string NotebookLmUrl { get; set; } = "";

    [JsonPropertyName("NotebookLMノートID")]
    public string NotebookLmNotebookId { get; set; } = "";

    [JsonPropertyName("メンバー")]
    public List<ProjectMember> Members { get; set; } = new();

    [JsonPropertyName("終了予定日")]
    public string EndDate { get; set; } = "";

    [JsonPropertyName("最終終了日")]
    public string FinalEndDate { get; set; } = "";

    [JsonPropertyName("作成日時")]
    public string CreatedAt { get; set; } = "";

    [JsonPropertyName("更新日時")]
    public string UpdatedAt { get; set; } = "";

    // 優先度の理由
    [JsonPropertyName("優先度の理由")]
    public string PriorityReason { get; set; } = "";

    [JsonPropertyName("仕様")]
    public List<string> Specifications { get; set; } = new();

    // 1項目あたりの残件の上限です。
    public const int MaxTasksPerStep = 20;

    // 残件
    [JsonPropertyName("残件")]
    public List<TaskData> Tasks { get; set; } = new();

    // 項目ごとの進捗率 0〜100
    [JsonPropertyName("進捗")]
    public Dictionary<string, int> Progress { get; set; } = new();

    // このプロジェクトで使う進捗項目です。
    // 空のときは既定の項目で進捗を見ます。
    [JsonPropertyName("進捗項目")]
    public List<string> ProgressStepIds { get; set; } = new();

    /// <summary>
    /// The project's own list wins whenever it has at least one entry, even if the fallback is
    /// longer. The list itself is returned, not a copy.
    /// </summary>
    public IReadOnlyList<string> StepIdsOrDefault(IReadOnlyList<string> fallback) =>
        ProgressStepIds.Count > 0 ? ProgressStepIds : fallback;

    // 項目ごとの進捗メモ
    [JsonPropertyName("進捗メモ")]
    public Dictionary<string, string> ProgressNotes { get; set; } = new();

    // 項目ごとの区分
    [JsonPropertyName("項目の区分")]
    public Dictionary<string, string> StepRanks { get; set; } = new();

    // 項目ごとの担当者
    [JsonPropertyName("項目の担当")]
    public Dictionary<string, string> StepOwners { get; set; } = new();

    // 項目ごとの開始日
    [JsonPropertyName("項目の開始日")]
    public Dictionary<string, string> StepStarts { get; set; } = new();

    // 項目ごとの期限
    [JsonPropertyName("項目の期限")]
    public Dictionary<string, string> StepDues { get; set; } = new();

    /// <summary>
    /// A step with no entry reads as 0. Stored values outside the range are clamped on read, so 130
    /// reads as 100 and -5 as 0.
    /// </summary>
    public int ProgressOf(string stepId) =>
        Progress.TryGetValue(stepId, out var v) ? Math.Clamp(v, 0, 100) : 0;

    /// <summary>
    /// Values are clamped before storing; for example, SetProgress("x", 150) stores 100. A blank
    /// step ID is ignored.
    /// </summary>
    public void SetProgress(string stepId, int value)
    {
        if (string.IsNullOrWhiteSpace(stepId)) return;
        Progress[stepId] = Math.Clamp(value, 0, 100);
    }

    /// <summary>
    /// Averages ProgressOf over the chosen step list. Math.Round defaults to rounding halves to
    /// even, so steps at 50 and 75 give 62.5, which becomes 62. An empty list gives 0 instead of
    /// dividing by zero.
    /// </summary>
    public int OverallProgress(IReadOnlyList<string> stepIds)
    {
        var ids = StepIdsOrDefault(stepIds);
        return ids.Count == 0 ? 0
            : (int)Math.Round(ids.Sum(ProgressOf) / (double)ids.Count);
    }

    // 進捗に数えない項目は全体の計算から外します。
    public int OverallProgress(IReadOnlyList<string> stepIds, ProgressStepSettings settings)
    {
        // Steps for which settings.CountsToProgress returns false are dropped before averaging.
        // For example, steps at 100, 0 and 50 with the 0 step excluded give 75. If nothing is
        // left, the result is 0.
        var counted = StepIdsOrDefault(stepIds).Where(settings.CountsToProgress).ToList();
        return counted.Count == 0 ? 0
            : (int)Math.Round(counted.Sum(ProgressOf) / (double)counted.Count);
    }

    /// <summary>
    /// Checks every stored entry, including steps not in the current step list, and uses the raw
    /// values before clamping.
    /// </summary>
    [JsonIgnore]
    public bool HasProgress => Progress.Values.Any(v => v > 0);

    /// <summary>
    /// Step IDs here match ignoring case, unlike the per-step dictionaries, which use the default
    /// case-sensitive comparer. A null Tasks list gives an empty result.
    /// </summary>
    public List<TaskData> TasksOf(string stepId)
    {
        return (Tasks ?? new List<TaskData>())
            .Where(t => string.Equals(t.StepId, stepId, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    // 項目に付いていない残件。
    public List<TaskData> TasksWithoutStep()
    {
        // A StepId that is empty or only whitespace counts as not attached to any step.
        return (Tasks ?? new List<TaskData>())
            .Where(t => string.IsNullOrWhiteSpace(t.StepId))
            .ToList();
    }

    /// <summary>
    /// A step that already has 20 tasks gives 0. Counts above the cap are floored at 0 rather than
    /// going negative.
    /// </summary>
    public int RemainingTaskSlots(string stepId) =>
        Math.Max(0, MaxTasksPerStep - TasksOf(stepId).Count);

    public bool CanAddTask(string stepId) => RemainingTaskSlots(stepId) > 0;

    /// <summary>
    /// For example, 3 done out of 5 tasks gives "3 / 5 件 完了". A step with no tasks gives "".
    /// </summary>
    public string TaskProgressText(string stepId)
    {
        var list = TasksOf(stepId);
        if (list.Count == 0) return "";
        int done = list.Count(t => t.IsDone);
        return $"{done} / {list.Count} 件 完了";
    }

    // 残件の完了％ 残件が無ければ示さない
    public int? TaskDonePercent(string stepId)
    {
        // For example, 2 done out of 3 is 66.67, which rounds to 67. Null separates "no tasks"
        // from 0 percent.
        var list = TasksOf(stepId);
        return list.Count == 0 ? null : (int)Math.Round(list.Count(t => t.IsDone) * 100.0 / list.Count);
    }
}
