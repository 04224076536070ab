/*
 * Two static helpers for a task board. TaskInputDraft keeps half-typed task input as JSON files in
 * a `下書き` folder under each task's folder. It saves them through a temp file, lists one person's
 * drafts newest first, and moves a draft away through ProjectTrash instead of deleting it.
 * TaskLimit counts a requester's unfinished tasks to one assignee against limits read from
 * TaskRuleMaster, and builds the on-screen notices. It also runs the over-limit flow: AskAdmin
 * flags a task and sets it to waiting, then Approve or Reject settles it; Approve parks a
 * different open task in exchange.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard;

/// <summary>
/// タスクの入力途中メモ。タスクの箱フォルダの中の `下書き` に、PC ごとの名前で置く。
///
/// *取りのける*。下書きは消さずに、ごみ箱（\下書き\）へ動かす。
/// </summary>
public static class TaskInputDraft
{
  /// <summary>
  /// The same name is passed to ProjectTrash.TryMove in TryTake, so a draft taken away is filed
  /// under this name there too.
  /// </summary>
  public const string FolderName = "下書き";       // 箱フォルダの中（Root）の下に置く。PC 名はファイル名に持つから下書きどうしで取りあわない

  // ───────────────────────────────────── 置き場

  /// <summary>このパソコンの下書きを置く箱フォルダ（タスク ごと）。</summary>
  static string Root(string dataFolder, ProjectData project, bool create)
  {
    // With create false nothing is made in this method, so ListMine can look without side effects;
    // CreateDirectory does nothing when the folder already exists.
    var path = Path.Combine(TaskPresence.Root(dataFolder, project, create), FolderName);
    if (create) Directory.CreateDirectory(path);
    return path;
  }

  /// <summary>ファイル名に使えない文字を直す。日付は入れない——置いた日はファイルの時刻が覚えている。</summary>
  static string Safe(string text) =>
    string.Concat(System.Linq.Enumerable.Select(text ?? "", c => System.Linq.Enumerable.Contains(Path.GetInvalidFileNameChars(), c) || c == '_' ? '-' : c));

  /// <summary>ファイル名は <see cref="Draft.TaskId"/> 32 字（ハイフンなし）が*先頭*、あと「_」区切りでだれの・どのパソコンの・どの起動の下書きか。</summary>
  static string FileNameOf(Draft d) => $"{d.TaskId:N}_{Safe(d.ByKey)}_{Safe(d.Machine)}_{Safe(d.Session)}.json";   // _ は区切りに使うので、中身の「_」は「-」に直す

  /// <summary>下書きを1件書く。PC ごとに 1 つ（同じパソコンで置き直したら上書き）。
  /// 失敗したら窓は閉じない。入力した文を、置けないからといって消してはいけない。</summary>
  public static bool TrySave(string dataFolder, ProjectData project, Draft d, out string error)
  {
    try
    {
      // The file name comes from task id, person key, machine and session, so saving again with
      // all four equal lands on the same path.
      var path = Path.Combine(Root(dataFolder, project, create: true), FileNameOf(d));
      // The JSON is written to a side file first and then moved over the real name, so a reader
      // never picks up a half-written draft; a leftover side file does not end in .json and is not
      // matched by ListMine.
      var tmp = path + ".書き込み中";
      // UTF-8 without a byte order mark.
      File.WriteAllText(tmp, JsonSerializer.Serialize(d, Json), new System.Text.UTF8Encoding(false));
      File.Move(tmp, path, overwrite: true);
      // Path is set only after the move succeeds; TryTake later moves the file found at this path.
      d.Path = path;
      // Callers can show error without a null check, because it is always set, empty on success.
      error = "";
      return true;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
    {
      // Only IO, permission and argument errors are caught here; other exceptions reach the
      // caller.
      error = "入力の下書きを書けませんでした（つながっていないか、空きが無いか、権限がありません）。窓は閉じずに入力を残しています。";
      return false;
    }
  }

  /// <summary>このタスクに残っている、この人の下書き。いちばん新しいのを先に。
  /// 拾うのはファイル名の先頭がハイフンなしの Task Id のもので、中身の TaskId と ByKey も一致するものだけ。</summary>
  public static IReadOnlyList<Draft> ListMine(string dataFolder, ProjectData project, Guid taskId, string byKey)
  {
    var result = new List<Draft>();
    string dir;
    // A folder path that cannot be worked out is treated the same as having no drafts.
    try { dir = Root(dataFolder, project, false); }
    catch (Exception) { return result; }
    if (!Directory.Exists(dir)) return result;
    try
    {
      // Guid "N" format is 32 hex digits with no hyphens, and Safe turns every '_' inside the
      // other parts into '-'. The first '_' therefore always ends the task id, and this pattern
      // only matches that task's files.
      foreach (var f in Directory.EnumerateFiles(dir, taskId.ToString("N") + "_*.json"))   // _ は Safe で潰すので先頭が GUID
      {
        try
        {
          // The file name alone is not trusted; the content must name the same task and the same
          // ByKey, compared exactly (ordinal).
          var d = JsonSerializer.Deserialize<Draft>(File.ReadAllText(f));
          if (d == null || d.TaskId != taskId || !string.Equals(d.ByKey, byKey, StringComparison.Ordinal)) continue;
          // Path is not stored in the JSON, so it is filled from the file actually read.
          d.Path = f;
          result.Add(d);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { /* とれなくても残りとは別 */ }
      }
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* 一覧が読めなくても、出せること自体は止めない */ }
    // Sorted by SavedAt descending, e.g. drafts saved at 9:00 and 10:30 come back as 10:30 first.
    return [.. result.OrderByDescending(x => x.SavedAt)];
  }

  /// <summary>案内に出す 1 件の言い方。*場所は言わない*。</summary>
  public static string Describe(Draft d) =>
    $"{d.SavedAt:yyyy/M/d H:mm} に {(d.Machine.Length == 0 ? "どこかのパソコン" : d.Machine)} で残した入力";

  /// <summary>下書きを 1 件取りのける。箱フォルダの 下書き\ へ動かす（<see cref="ProjectTrash.MoveResult"/>）。</summary>
  public static ProjectTrash.MoveResult TryTake(string dataFolder, ProjectData project, Draft d, string by, DateTime now) =>
    ProjectTrash.TryMove(dataFolder, project, d.Path, FolderName, d.TaskId, d.By, by, now, false,
      d.Level + "「" + d.TaskName + "」の入力",
      "入力の下書き（" + Describe(d) + "）", null);

  static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

  /// <summary>
  /// One draft as stored on disk; every property except Path is serialized.
  /// </summary>
  public sealed class Draft
  {
    public Guid TaskId { get; set; }
    public string Level { get; set; } = "";                    // 何のタスクへの入力か（案内の言い方に使う）
    public string TaskName { get; set; } = "";
    public string By { get; set; } = "";                       // 表示する名（略式も可）
    public string ByKey { get; set; } = "";                     // だれのものかをこれで見分ける
    public string Machine { get; set; } = "";                   // どのパソコンで入れていたか
    public string Session { get; set; } = "";                   // このパソコンで起動するたびに変わる印（同じパソコンで続けているか）
    public Dictionary<string, string> Fields { get; set; } = new(StringComparer.Ordinal);                // フィールド名 → 入力していた文
    /// <summary>
    /// This class does not set it; the caller fills it before saving, and it drives both the
    /// ordering in ListMine and the time shown by Describe.
    /// </summary>
    public DateTime SavedAt { get; set; }
    [JsonIgnore] public string Path { get; set; } = "";          // 上書き／消しに使う。中身には入れない
  }
}

/// <summary>
/// 頼む人から相手の人へ出している、片付いていないタスクの件数の上限。
/// 上限に当たったときは、管理者の判断で 1件 通し、かわりに 1件 止める。
/// </summary>
public static class TaskLimit
{
  /// <summary>
  /// Contains "承認待ち", so IsParked treats a task in this state as parked and it is not counted by
  /// OpenBetween.
  /// </summary>
  public const string WaitingStatus = "管理者の承認待ち";
  /// <summary>
  /// Set on the task given up in Approve and on the rejected task in Reject; IsParked and
  /// UrgentCount both skip it.
  /// </summary>
  public const string DroppedStatus = "取り下げ";
  /// <summary>
  /// Kind sent to RequestLogic.Create in AskAdmin.
  /// </summary>
  public const string OverLimitKind = "上限超えの緊急";

  /// <summary>片付いていないタスクの件数の「上限」。TaskRuleMaster から読む。</summary>
  public static int Limit => TaskRuleMaster.Current.PerPersonLimit;

  /// <summary>me が other に頼んでいて、片付いていないタスク。止めたもの・上限超えの緊急は数えない。</summary>
  public static IReadOnlyList<TaskData> OpenBetween(BoardData data, string me, string other, ProjectData project = null)
  {
    // 渡したプロジェクトがあれば それだけを見る
    if (TaskRuleMaster.Current.CountPerProject && project != null) data = new BoardData { Projects = new List<ProjectData> { project } };
    // When per-project counting is on and a project is given, a board holding only that project is
    // built, so the count covers it alone; otherwise every project counts.
    return OpenBetweenCore(data, me, other);
  }
  static IReadOnlyList<TaskData> OpenBetweenCore(BoardData data, string me, string other)
  {
    // Both names and each task's names go through the same Normalize before the ordinal
    // comparison, so spellings it folds together match.
    var cul = AltaRo.NwsNames.Current("プロジェクト管理");
    var a = cul.Normalize(me?.Trim() ?? "");
    var b = cul.Normalize(other?.Trim() ?? "");
    var list = new List<TaskData>();
    // A blank or null name on either side gives an empty list, i.e. a count of 0.
    if (a.Length == 0 || b.Length == 0) return list;

    foreach (var p in data?.Projects ?? new List<ProjectData>())
      foreach (var t in p.Tasks ?? new List<TaskData>())
      {
        if (t.IsDone || IsParked(t)) continue;                 // 片付いた・止めた（取り下げ・承認待ち）は埒外
        if (t.OverLimitUrgent) continue;                       // もう上限を超えて出ている1件。二重に数えない
        // Direction matters: RequestedBy must match me and Assignee must match other, so tasks the
        // other person asked of me are not counted.
        if (!Same(cul.Normalize(t.RequestedBy ?? ""), a) || !Same(cul.Normalize(t.Assignee ?? ""), b)) continue;
        list.Add(t);
      }
    return list;
  }

  public static int CountBetween(BoardData data, string me, string other, ProjectData project = null) =>
    OpenBetween(data, me, other, project).Count;

  /// <summary>
  /// With no limit this is always true; with Limit 10, 9 open tasks allow one more and 10 do not.
  /// </summary>
  public static bool CanAdd(BoardData data, string me, string other, ProjectData project = null) =>
    !TaskRuleMaster.Current.HasLimit || CountBetween(data, me, other, project) < Limit;

  /// <summary>件名へ入れる前に、書いた文が足りているかを調べる。</summary>
  public static List<string> CheckBeforeAdd(string subject, string rank, string due)
  {
    var probs = new List<string>();
    var rule = TaskRuleMaster.Current;
    if (string.IsNullOrWhiteSpace(subject)) probs.Add("★何を頼むかを書いてください。");
    if (rule.RankRequired && string.IsNullOrWhiteSpace(rank))
      probs.Add("★区分（S1・A2 など）を決めてください。頼む人が決めます。");
    // When a due date is required and blank, only that message is added; otherwise any non-empty
    // due must parse with DateTime.TryParse.
    if (rule.DueRequired && string.IsNullOrWhiteSpace(due))
      probs.Add("★いつまでかを決めてください。期限のない頼みは、いつまでも動きません。");
    else if (due.Length > 0 && !DateTime.TryParse(due, out _))
      probs.Add("★期限は 2026-08-20 のような形で入れてください。");
    return probs;
  }

  /// <summary>上限に当たって頼めないとき、画面に出す文。上限に当たっていなければ null。</summary>
  public static string WhyBlocked(BoardData data, string me, string other, ProjectData project = null)
  {
    // Returns null exactly when CanAdd would be true, using the same count and limit.
    if (!TaskRuleMaster.Current.HasLimit) return null;
    var n = CountBetween(data, me, other, project);
    if (n < Limit) return null;
    // The wording follows the same rule OpenBetween uses to narrow the count.
    var scope = TaskRuleMaster.Current.CountPerProject && project != null ? $"「{project.Name}」の中で" : "全プロジェクトで";
    // The third choice appears only when asking the admin is allowed.
    return $"★{scope}、{other} さんとの間に片付いていないタスクが {n} 件あります" +
           $"（上限 {Limit} 件）。\n\n" +
           $"\u3000① いまの分を片付ける\u3000… 1件でも「完了」にすれば、ふつうに作れます\n" +
           $"\u3000② ★書いた内容を【下書き】に残す\u3000… 片付いたら、そのまま出せます\n" +
           (TaskRuleMaster.Current.CanAskAdmin ? "\u3000③ どうしても今すぐ\u3000… ★管理者の判断を待ちます。通すときは、かわりに1件を止めます\n" : "");
  }

  /// <summary>案内や本文に出す、判断する人の呼び名。</summary>
  public static string AdminName() => AltaRo.NwsNames.Current("プロジェクト管理").Apply("{決める人}");

  /// <summary>上限を超えて出す緊急は、管理者の判断を待つ。requests があれば判断の依頼も作る。</summary>
  public static ScheduleRequest AskAdmin(BoardData data, TaskData task, string me, string other, RequestLogic requests = null)
  {
    var admin = AdminName();
    // Counted over all projects, since no project is passed, and taken before the task is flagged,
    // so the number in the message is the existing backlog.
    var before = CountBetween(data, me, other);
    task.OverLimitUrgent = true;
    task.Status = WaitingStatus;
    task.Watchers ??= new List<string>();
    // The admin is added once only, however many times this runs.
    if (!task.Watchers.Contains(admin, StringComparer.Ordinal)) task.Watchers.Add(admin);
    var msg = ChatMessage.New(me, $"★上限を超えたので、{admin}の判断を待っています。{other} さんとは、すでに {before} 件（上限 {Limit} 件）たまっています。");
    // Approve and Reject both call QuickReply.MarkReplied with the admin, which answers this
    // request for a reply.
    msg.NeedsReply = true; msg.ReplyFrom = admin;
    task.Chat.Add(msg);
    task.Touch();

    // Without a RequestLogic no request is made and null is returned; the task changes above are
    // applied either way.
    return requests?.Create(OverLimitKind, me, admin, "task:" + task.Id, task.DueDate,
      "", $"上限を超えて頼みたいです（{other} さんと {before} 件）。やらせるかご判断ください");
  }

  /// <summary>許可 = 1件通し、かわりに片付いていない1件を止める。</summary>
  public static void Approve(BoardData data, TaskData task, TaskData drop, string me, string other)
  {
    var admin = AdminName();
    // Checks run in order: a task to drop must be chosen, it cannot be the urgent task itself, and
    // it must be open between the two people.
    if (drop == null) throw new InvalidOperationException("★1件を外さないと通せません。" + other + " さんとの間で、いま止めてよい1件を選んでください。");
    if (drop == task) throw new InvalidOperationException("★いま作ろうとしているものは、外す1件に選べません。");
    if (!OpenBetween(data, me, other).Any(t => t == drop)) throw new InvalidOperationException("★外せるのは、" + other + " さんとの間で片付いていない1件だけです。");

    // The dropped status makes IsParked true, so the dropped task leaves the normal count, e.g. 10
    // of 10 becomes 9.
    drop.Status = DroppedStatus;
    var notice = ChatMessage.New(admin,
      $"★{admin}の判断で、いったん止めます（「{task.Subject}」を先に進めるため）。" +
      "★記録は残ります。あとで戻せます。");
    drop.Chat.Add(notice);
    drop.Touch();

    // OverLimitUrgent stays true, so the approved task stays out of the normal count and is
    // counted by UrgentCount instead.
    task.Status = "未着手";
    task.Rank = "S1";
    var joined = ChatMessage.New(admin, $"★{admin}が緊急として通しました。かわりに「{drop.Subject}」をいったん止めています。");
    task.Chat.Add(joined);
    QuickReply.MarkReplied(task, admin);
    task.Touch();
  }

  /// <summary>見送り。タスクは取り下げにして、理由があれば本文に添える。</summary>
  public static void Reject(TaskData task, string reason)
  {
    var admin = AdminName();
    // The status no longer equals WaitingStatus, so WaitingForAdmin stops listing it, and
    // UrgentCount skips it as dropped.
    task.Status = DroppedStatus;
    var msg = ChatMessage.New(admin, "★" + admin + "の判断で、いまは見送ります。" +
      (string.IsNullOrWhiteSpace(reason) ? "" : "（" + reason.Trim() + "）") +
      "\u3000★記録は残ります。片付いてから、あらためて頼んでください。");
    task.Chat.Add(msg);
    QuickReply.MarkReplied(task, admin);
    task.Touch();
  }

  /// <summary>
  /// 管理者の判断を待っているタスク（上限を超えて出しており、まだ通されていないもの）。
  /// </summary>
  public static IReadOnlyList<(ProjectData Project, TaskData Task)> WaitingForAdmin(BoardData data)
  {
    // Both the flag and the exact waiting status are required; an approved task keeps the flag but
    // has another status.
    var list = new List<(ProjectData, TaskData)>();
    foreach (var p in data?.Projects ?? new List<ProjectData>())
      foreach (var t in p.Tasks ?? new List<TaskData>())
        if (t.OverLimitUrgent && string.Equals(t.Status, WaitingStatus, StringComparison.Ordinal))
          list.Add((p, t));
    return list;
  }

  /// <summary>上限を超えて出た緊急タスク（片付いていないもの）。</summary>
  public static IReadOnlyList<(ProjectData Project, TaskData Task)> UrgentOnes(BoardData data)
  {
    var list = new List<(ProjectData, TaskData)>();
    foreach (var p in data?.Projects ?? new List<ProjectData>())
      foreach (var t in p.Tasks ?? new List<TaskData>())
        if (t.OverLimitUrgent && !t.IsDone) list.Add((p, t));
    return list;
  }

  /// <summary>この人が相手さんへ出した上限超えの緊急タスクが、いま何件か（片付いた・取り下げたものは数えない）。</summary>
  public static int UrgentCount(BoardData data, string me, string other, ProjectData project = null)
  {
    var cul = AltaRo.NwsNames.Current("プロジェクト管理");
    var a = cul.Normalize(me?.Trim() ?? "");
    var b = cul.Normalize(other?.Trim() ?? "");
    if (a.Length == 0 || b.Length == 0) return 0;

    // Unlike OpenBetween, a given project always narrows the count, whatever CountPerProject says.
    var one = project == null ? (data?.Projects ?? new List<ProjectData>()) : new List<ProjectData> { project };
    var n = 0;
    foreach (var p in one)
      foreach (var t in p.Tasks ?? new List<TaskData>())
      {
        // Rejected tasks still carry the flag, so the dropped status is checked here as well.
        if (!t.OverLimitUrgent || t.IsDone || string.Equals(t.Status, DroppedStatus, StringComparison.Ordinal)) continue;
        if (!Same(cul.Normalize(t.RequestedBy ?? ""), a) || !Same(cul.Normalize(t.Assignee ?? ""), b)) continue;
        n++;
      }
    return n;
  }

  /// <summary>緊急タスクの上限（UrgentLimit が 0 以下なら上限なし）に当たっていないか。</summary>
  public static bool CanAskUrgent(BoardData data, string me, string other, ProjectData project = null)
  {
    var limit = TaskRuleMaster.Current.UrgentLimit;
    // With UrgentLimit 2, one open urgent task still allows another and two do not.
    return limit <= 0 || UrgentCount(data, me, other, project) < limit;
  }

  /// <summary>これ以上 緊急を出せないときの案内。出せるなら null。</summary>
  public static string WhyNoUrgent(BoardData data, string me, string other, ProjectData project = null)
  {
    var limit = TaskRuleMaster.Current.UrgentLimit;
    if (limit <= 0) return null;
    var n = UrgentCount(data, me, other, project);
    if (n < limit) return null;
    // Without a project the sentence starts straight with the person's name.
    var scope = project != null ? $"「{project.Name}」の中で" : "";
    return $"★{scope}{other} さんへ出した緊急タスクが、いま {n} 件あります（上限 {limit} 件）。\n" +
           $"これ以上は、管理者にも頼めません。\n\n" +
           $"\u3000① いまの緊急タスクを片付ける\n" +
           $"\u3000② ★書いた内容を【下書き】に残す\u3000… 片付いたら、そのまま出せます";
  }

  /// <summary>欄の下に出す、緊急タスクの件数の一段。上限なし・相手なしなら空。</summary>
  public static string UrgentLine(BoardData data, string me, string other, ProjectData project = null)
  {
    var limit = TaskRuleMaster.Current.UrgentLimit;
    if (limit <= 0 || string.IsNullOrWhiteSpace(other)) return "";
    var n = UrgentCount(data, me, other, project);
    // With limit 3 and one urgent task this reads 1 / 3 with 2 left; at 3 or more it switches to
    // the warning.
    var left = limit - n;
    if (left > 0) return $"{other} さんへの緊急タスクは {n} / {limit} 件（あと {left} 件）。";
    return $"★{other} さんへの緊急タスクが {n} 件あります。これ以上は出せません。";
  }

  public static string StatusLine(BoardData data, string me, string other, ProjectData project = null)
  {
    if (string.IsNullOrWhiteSpace(other)) return "相手を決めると、あと何件頼めるかが出ます。";
    var n = CountBetween(data, me, other, project);
    // Computed even when there is no limit, but only used when HasLimit is true.
    var left = Limit - n;
    // Thresholds: no room left shows the full message, 1 to 3 left shows a warning, more shows the
    // plain count; with Limit 10 and 8 open, left is 2 and the warning is shown.
    var head = !TaskRuleMaster.Current.HasLimit
      ? $"{other} さんへ {n} 件（上限なし）"
      : left <= 0
        ? $"★{other} さんへ {n} 件。通常の枠は、いっぱいです"
        : left <= 3
          ? $"★{other} さんへ {n} 件。あと {left} 件しか頼めません"
          : $"{other} さんへ {n} 件（あと {left} 件まで）";
    var url = UrgentLine(data, me, other, project);
    // The urgent line is empty when there is no urgent limit, and then only the head is shown.
    return url.Length > 0 ? head + "　／　" + url : head;
  }

  /// <summary>担当者ごとの片付いていないタスクの件数。多い順。</summary>
  public static IReadOnlyList<(string Person, int Count)> Loads(BoardData data)
  {
    var cul = AltaRo.NwsNames.Current("プロジェクト管理");
    var map = new Dictionary<string, int>(StringComparer.Ordinal);
    foreach (var p in data?.Projects ?? new List<ProjectData>())
      foreach (var t in p.Tasks ?? new List<TaskData>())
      {
        if (t.IsDone) continue;
        var who = cul.Normalize(t.Assignee ?? "");
        if (who.Length == 0) continue;
        // The first task for a person starts from 0; parked tasks are counted here too, since only
        // IsDone is checked.
        map[who] = map.GetValueOrDefault(who) + 1;
      }
    // Sorted by count, highest first.
    return map.OrderByDescending(x => x.Value).Select(x => (x.Key, x.Value)).ToList();
  }

  /// <summary>
  /// Exact ordinal match; callers normalize both sides first.
  /// </summary>
  static bool Same(string a, string b) => string.Equals(a, b, StringComparison.Ordinal);

  /// <summary>止めているタスク（取り下げ・承認待ち・判断待ち・保留）か。</summary>
  public static bool IsParked(TaskData task)
  {
    var s = task?.Status ?? "";
    // A null task or a blank status is never parked.
    if (string.IsNullOrWhiteSpace(s)) return false;
    // Substring matches, so any status containing one of these words counts, e.g. WaitingStatus
    // contains "承認待ち".
    return s.Contains(DroppedStatus, StringComparison.Ordinal)
        || s.Contains("承認待ち", StringComparison.Ordinal)
        || s.Contains("判断待ち", StringComparison.Ordinal)
        || s.Contains("保留", StringComparison.Ordinal);
  }
}
