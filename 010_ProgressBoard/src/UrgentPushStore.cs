using System.Text.Encodings.Web;
using System.Text.Json;

namespace ProgressBoard;

/// <summary>
/// 緊急・プッシュの一件。緊急は出した日（Date）を持ち、プッシュは回数（Number）を持つ（Date は空）。
/// 取り下げると 生きている が false になり、いつ・だれが取り下げたかを残す。
/// </summary>
public sealed class UrgentPushRecord
{
    public string Sender { get; set; } = "";
    public string Recipient { get; set; } = "";
    public string Project { get; set; } = "";
    public string Task { get; set; } = "";
    public string TaskId { get; set; } = "";
    public string Date { get; set; } = "";
    public string DateTimeText { get; set; } = "";
    public int Number { get; set; }
    public string DueDate { get; set; } = "";
    public string Reply { get; set; } = "";
    public string RepliedAt { get; set; } = "";
    public bool 生きている { get; set; } = true;
    public string ReleasedAt { get; set; } = "";
    public string ReleasedBy { get; set; } = "";
}

/// <summary>緊急・プッシュの台帳（JSON 一つ）。</summary>
public sealed class UrgentPushData
{
    public List<UrgentPushRecord> Urgent { get; set; } = new();
    public List<UrgentPushRecord> Push { get; set; } = new();
}

/// <summary>
/// 緊急・プッシュを出す・答える・取り下げる。緊急は同じ相手へ 1 日 1 回、
/// プッシュは 1 つのタスクに 2 回まで・期日の 3 日前から。相手が抱えすぎていたらどちらも出せない。
/// </summary>
public sealed class UrgentPushStore
{
    public const string FileName = "緊急とプッシュ.json";
    public const int PushLimit = 2;
    public const int PushDaysBefore = 3;
    /// <summary>返事を待っている緊急・プッシュがこの数になったら、その人はもう抱えすぎ。</summary>
    public const int 抱えすぎの数 = 3;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly string? path;
    private readonly Func<DateTime> clock;

    public UrgentPushStore(string? path = null, Func<DateTime>? clock = null)
    {
        this.path = path;
        this.clock = clock ?? (() => DateTime.Now);
    }

    private string FilePath => path ?? Path.Combine(Path.GetDirectoryName(MainWindow.FindDataPath()) ?? ".", FileName);

    public UrgentPushData Load()
    {
        var file = FilePath;
        if (!File.Exists(file)) return new UrgentPushData();
        var data = JsonSerializer.Deserialize<UrgentPushData>(File.ReadAllText(file), Json) ?? new UrgentPushData();
        data.Urgent ??= new();
        data.Push ??= new();
        return data;
    }

    private void Save(UrgentPushData data)
    {
        var file = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(data, Json));
        File.Move(temp, file, true);
    }

    public void EnsureFile()
    {
        if (!File.Exists(FilePath)) Save(new UrgentPushData());
    }

    private static bool Same(string? a, string? b) =>
        string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);

    private static IEnumerable<UrgentPushRecord> All(UrgentPushData data) => data.Urgent.Concat(data.Push);

    public int 抱えている数(string recipient) =>
        All(Load()).Count(x => x.生きている && Same(x.Recipient, recipient) && string.IsNullOrWhiteSpace(x.Reply));

    public bool 抱えすぎ(string recipient) => 抱えている数(recipient) >= 抱えすぎの数;

    public int UrgentRemaining(string me, string recipient, DateTime today) =>
        Math.Max(0, 1 - Load().Urgent.Count(x => Same(x.Sender, me) && Same(x.Recipient, recipient) && x.Date == today.ToString("yyyy-MM-dd")));

    public bool CanUrgent(string me, string recipient, DateTime today) =>
        !string.IsNullOrWhiteSpace(recipient) && !抱えすぎ(recipient) && UrgentRemaining(me, recipient, today) > 0;

    public UrgentPushRecord AddUrgent(string sender, string recipient, string project, string taskId, string task)
    {
        var now = clock();
        if (!CanUrgent(sender, recipient, now.Date))
            throw new InvalidOperationException(抱えすぎ(recipient) ? recipient + " さんは緊急・プッシュを抱えすぎています。" : "同じ相手への緊急は今日使いました。");
        var data = Load();
        var record = new UrgentPushRecord
        {
            Sender = sender, Recipient = recipient, Project = project, TaskId = taskId, Task = task,
            Date = now.ToString("yyyy-MM-dd"), DateTimeText = now.ToString("yyyy-MM-dd HH:mm")
        };
        data.Urgent.Add(record);
        Save(data);
        return record;
    }

    public int PushUsed(string taskId, string me, string recipient) =>
        Load().Push.Count(x => Same(x.TaskId, taskId) && Same(x.Sender, me) && Same(x.Recipient, recipient));

    public static bool IsOverdue(string? dueDate, DateTime today) =>
        DateTime.TryParse(dueDate, out var due) && due.Date < today.Date;

    public static bool 期日間際(string? dueDate, DateTime today) =>
        DateTime.TryParse(dueDate, out var due) && (due.Date - today.Date).Days is >= 0 and <= PushDaysBefore;

    public bool CanPush(string taskId, string me, string recipient, string? dueDate, DateTime today) =>
        !string.IsNullOrWhiteSpace(recipient) && !抱えすぎ(recipient) && PushUsed(taskId, me, recipient) < PushLimit
        && (期日間際(dueDate, today) || IsOverdue(dueDate, today));

    public UrgentPushRecord AddPush(string sender, string recipient, string project, string taskId, string task, string dueDate)
    {
        var now = clock();
        if (!CanPush(taskId, sender, recipient, dueDate, now.Date))
            throw new InvalidOperationException(抱えすぎ(recipient) ? recipient + " さんは緊急・プッシュを抱えすぎています。"
                : PushUsed(taskId, sender, recipient) >= PushLimit ? "プッシュは 1 つのタスクに 2 回までです。"
                : "プッシュは期日の 3 日前から使えます。");
        var data = Load();
        var record = new UrgentPushRecord
        {
            Sender = sender, Recipient = recipient, Project = project, TaskId = taskId, Task = task, DueDate = dueDate ?? "",
            Number = PushUsed(taskId, sender, recipient) + 1, DateTimeText = now.ToString("yyyy-MM-dd HH:mm")
        };
        data.Push.Add(record);
        Save(data);
        return record;
    }

    public IReadOnlyList<UrgentPushRecord> ForTask(string taskId) =>
        All(Load()).Where(x => Same(x.TaskId, taskId)).OrderBy(x => x.DateTimeText, StringComparer.Ordinal).ToList();

    public IReadOnlyList<UrgentPushRecord> 生きているもの(string taskId) =>
        All(Load()).Where(x => x.生きている && Same(x.TaskId, taskId)).ToList();

    public bool CanRelease(string taskId, string sender) => 生きているもの(taskId).Any(x => Same(x.Sender, sender));

    /// <summary>自分が出した、まだ生きている緊急・プッシュを取り下げる。取り下げたものが無ければ false。</summary>
    public bool Release(string taskId, string sender)
    {
        var data = Load();
        var mine = All(data).Where(x => x.生きている && Same(x.TaskId, taskId) && Same(x.Sender, sender)).ToList();
        if (mine.Count == 0) return false;
        var now = clock().ToString("yyyy-MM-dd HH:mm");
        foreach (var x in mine) { x.生きている = false; x.ReleasedAt = now; x.ReleasedBy = sender; }
        Save(data);
        return true;
    }

    /// <summary>自分あての、まだ答えていない緊急・プッシュに答える。答えたものが無ければ false。</summary>
    public bool Reply(string taskId, string me, string text)
    {
        var data = Load();
        var open = All(data).Where(x => x.生きている && Same(x.TaskId, taskId) && Same(x.Recipient, me) && string.IsNullOrWhiteSpace(x.Reply)).ToList();
        if (open.Count == 0) return false;
        var now = clock().ToString("yyyy-MM-dd HH:mm");
        foreach (var x in open) { x.Reply = text ?? ""; x.RepliedAt = now; }
        Save(data);
        return true;
    }

    /// <summary>自分あてで答えを待っているものの種類（緊急が先）。無ければ なし。</summary>
    public TaskNoticeKind ReplyMode(string taskId, string me)
    {
        var data = Load();
        bool Open(UrgentPushRecord x) => x.生きている && Same(x.TaskId, taskId) && Same(x.Recipient, me) && string.IsNullOrWhiteSpace(x.Reply);
        return data.Urgent.Any(Open) ? TaskNoticeKind.緊急 : data.Push.Any(Open) ? TaskNoticeKind.プッシュ : TaskNoticeKind.なし;
    }

    /// <summary>タスクの並びに使う知らせの種類：生きている緊急、プッシュ、期限超過、通常の順。</summary>
    public TaskNoticeKind KindOf(string taskId, string? dueDate, DateTime today)
    {
        var data = Load();
        if (data.Urgent.Any(x => x.生きている && Same(x.TaskId, taskId))) return TaskNoticeKind.緊急;
        if (data.Push.Any(x => x.生きている && Same(x.TaskId, taskId))) return TaskNoticeKind.プッシュ;
        return IsOverdue(dueDate, today) ? TaskNoticeKind.期限超過 : TaskNoticeKind.通常;
    }

    /// <summary>監査の一覧（新しい順）。period が「今日」なら今日出したものだけ、ほかは全部。</summary>
    public IReadOnlyList<UrgentPushRecord> History(bool urgent, string period, DateTime today)
    {
        var data = Load();
        var rows = (urgent ? data.Urgent : data.Push).AsEnumerable();
        if (period == "今日") rows = rows.Where(x => x.DateTimeText.StartsWith(today.ToString("yyyy-MM-dd"), StringComparison.Ordinal));
        return rows.OrderByDescending(x => x.DateTimeText, StringComparer.Ordinal).ToList();
    }
}
