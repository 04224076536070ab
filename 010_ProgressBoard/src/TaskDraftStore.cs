/*
 * Keeps next-task chat drafts per person in a JSON file under a "次回タスクチャット" subfolder; unknown
 * JSON properties are held in extension data. Load returns an empty list when the file is missing
 * or unreadable. Add and Release change the in-memory list and save immediately, undoing the
 * change if saving fails. For and StatusLine filter drafts by project.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>次回タスクチャットの下書き（ドラフト案）</summary>
public sealed class TaskDraftItem
{
    [JsonPropertyName("ID")]
    public string Id { get; set; } = "";

    [JsonPropertyName("プロジェクト")]
    public string ProjectName { get; set; } = "";

    [JsonPropertyName("項目")]
    public string StepId { get; set; } = "";

    [JsonPropertyName("件名")]
    public string Subject { get; set; } = "";

    [JsonPropertyName("内容")]
    public string Detail { get; set; } = "";

    [JsonPropertyName("相手")]
    public string Assignee { get; set; } = "";

    [JsonPropertyName("区分")]
    public string Rank { get; set; } = "";

    [JsonPropertyName("期限")]
    public string DueDate { get; set; } = "";

    [JsonPropertyName("理由")]
    public string Reason { get; set; } = "";

    [JsonPropertyName("書いた日時")]
    public string CreatedAt { get; set; } = "";

    /// <summary>
    /// An empty Rank or DueDate drops its segment together with its full-width space separator.
    /// </summary>
    [JsonIgnore]
    public string Line => Subject + "\u3000→ " + Assignee
        + (Rank.Length > 0 ? "\u3000" + Rank : "")
        + (DueDate.Length > 0 ? "\u3000期限 " + DueDate : "")
        + "\u3000（" + CreatedAt + "）";

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }
}

public sealed class TaskDrafts
{
    [JsonPropertyName("下書き")]
    public List<TaskDraftItem> Items { get; set; } = [];
    /// <summary>
    /// Instances made with the public constructor, which the deserializer uses, keep an empty path,
    /// so TrySave refuses them.
    /// </summary>
    private readonly string path = "";
    public TaskDrafts() { }
    private TaskDrafts(string path) { this.path = path; }

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? AdditionalData { get; set; }

    static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>担当者ごとに別ファイル</summary>
    public static string FileOf(string folder, string person)
    {
        // Every invalid file-name character is replaced with '_', and a null or empty person maps
        // to "既定".
        var safe = string.Concat((person ?? "").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        if (safe.Length == 0) safe = "既定";
        return Path.Combine(folder, "次回タスクチャット", safe + ".json");
    }

    public static TaskDrafts Load(string folder, string person)
    {
        var file = FileOf(folder, person);
        var drafts = new TaskDrafts(file);
        try
        {
            if (File.Exists(file))
            {
                var loaded = JsonSerializer.Deserialize<TaskDrafts>(File.ReadAllText(file));
                // Only the items are copied into the instance that carries the path; a null result
                // keeps the list empty.
                if (loaded is not null) drafts.Items = loaded.Items;
            }
        }
        catch
        {
            // 下書きの読み込みに失敗しても画面は出す
        }
        return drafts;
    }

    /// <summary>書いた下書きを残す。返り値がfalseのとき、呼び出し側は画面を閉じず入力を残す</summary>
    public bool TrySave(out string reason)
    {
        if (path.Length == 0)
        {
            reason = "保存先が決まっていません。入力は残したまま、利用者を選び直してください。";
            return false;
        }
        try
        {
            // The validation callback throws if the written temp file does not parse back into
            // TaskDrafts, and any exception here is turned into the generic failure reason.
            NonDestructiveFile.WriteText(path, JsonSerializer.Serialize(this, Json), "タスク下書き更新前",
                temp =>
                {
                    if (JsonSerializer.Deserialize<TaskDrafts>(File.ReadAllText(temp), Json) is null)
                        throw new InvalidDataException("下書きの内容を確認できません。");
                });
            reason = "";
            return true;
        }
        catch
        {
            reason = "下書きを保存できませんでした。入力は残っています。保存先を確認して、もう一度お試しください。";
            return false;
        }
    }

    public void Save()
    {
        // Throwing form of TrySave, carrying the same user-facing reason.
        if (!TrySave(out var reason)) throw new IOException(reason);
    }

    public TaskDraftItem Add(string projectName, string stepId, string subject, string detail,
        string assignee, string rank, string due, string reason, DateTime when)
    {
        // 同じ時刻に複数作っても区別できるよう、既存の下書きと衝突しないIDにする
        var id = $"D{when:yyyyMMddHHmmss}";
        var n = 2;
        while (Items.Any(x => string.Equals(x.Id, id, StringComparison.Ordinal)))
        {
            id = $"D{when:yyyyMMddHHmmss}_{n}";
            n++;
        }
        var item = new TaskDraftItem
        {
            Id = id,
            ProjectName = projectName,
            StepId = stepId,
            Subject = subject?.Trim() ?? "",
            Detail = detail?.Trim() ?? "",
            Assignee = assignee?.Trim() ?? "",
            Rank = rank?.Trim() ?? "",
            DueDate = due?.Trim() ?? "",
            Reason = reason?.Trim() ?? "",
            CreatedAt = when.ToString("yyyy-MM-dd HH:mm"),
        };
        Items.Add(item);
        // On a failed save the new item is removed again, so the list matches the file before the
        // exception.
        if (!TrySave(out var saveFailure)) { Items.Remove(item); throw new IOException(saveFailure); }
        return item;
    }

    /// <summary>
    /// An empty assignee means everyone. Ordinal ordering on CreatedAt puts the newest first,
    /// because the yyyy-MM-dd HH:mm format is fixed-width.
    /// </summary>
    public IReadOnlyList<TaskDraftItem> For(string projectName, string assignee = "") =>
        Items.Where(x => string.Equals(x.ProjectName, projectName, StringComparison.Ordinal)
            && (assignee.Length == 0 || string.Equals(x.Assignee, assignee, StringComparison.Ordinal)))
            .OrderByDescending(x => x.CreatedAt, StringComparer.Ordinal).ToList();

    /// <summary>出したタスクの下書きを片付ける。戻り値:片付けて保存できたか</summary>
    public bool Release(string id)
    {
        // Every matching position is collected because a loaded file may contain duplicate ids.
        // Removal runs from the highest index down so the lower indexes stay valid, and on a
        // failed save the items are reinserted in ascending order, clamped to the list length.
        var indexes = Items
            .Select((item, index) => (item, index))
            .Where(x => string.Equals(x.item.Id, id, StringComparison.Ordinal))
            .ToList();
        // An unknown id returns false without writing anything.
        if (indexes.Count == 0) return false;
        for (var i = indexes.Count - 1; i >= 0; i--)
            Items.RemoveAt(indexes[i].index);
        if (TrySave(out _)) return true;
        foreach (var (item, index) in indexes)
            Items.Insert(Math.Min(index, Items.Count), item);
        return false;
    }

    /// <summary>このプロジェクトのまだ出していない下書きを、全員分数えて知らせる。ない時は空</summary>
    public string StatusLine(string projectName)
    {
        // Counts the drafts of every assignee, because the assignee filter is empty.
        var count = For(projectName, "").Count;
        return count > 0
            ? $"★このプロジェクトに、まだ出していない下書きが {count} 件あります。"
              + "\u3000片付いたら、そのまま出せます。"
            : "";
    }
}
