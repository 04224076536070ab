/*
 * Gathers the conversations that are waiting on one person's reply into a single list of rows,
 * tags each row with a kind, and then writes the chosen replies back in one pass. Rows come from
 * two sources. CollectHierarchy reads the hierarchy chats, and Collect reads the v8 board tasks.
 * CollectAll joins the two lists, and Notice and Done turn the row and result counts into heading
 * text. Apply takes Choice objects that wrap those rows and sends each one down one of two paths,
 * depending on whether Item.HierTask is set.
 */
using NwsPermission = ProgressBoard.Permission;

namespace ProgressBoard;

/// <summary>
/// まとめて対応（START2）を束ねる仕組みである。
///
/// <para>いま自分が返事をもらっていないと止まっているやり取りは、案件の中にそのまま
/// 残る（<see cref="QuickReply.Waiting"/>）。START1は案件の中で返している時に、
/// 他の案件にも返事待ちがあるかを画面下に静かに知らせる。START2は、その
/// 「返事待ち」を項目ごとの一覧に束ねて、1つの画面で返していくためのものである。</para>
///
/// <para>START1がまとめ一覧（<see cref="FollowUpLogic.Unanswered"/>）で止まっていたのは、
/// 1件ごとに「案件を開く → 返す」の往復が必要だったためである。この往復企画が解消する
/// 手間は、案件を開く往復であり、返す返事そのものの操作は変わらない。返す返事は本人が
/// 選ぶ。ここでは返事を文として書き込み、モデルを使わない（<see cref="QuickReply.Apply"/>）。</para>
/// </summary>
public static class PileUp
{
    /// <summary>
    /// たまり具合の警告が始まる件数。
    /// これ以上たまっているとき、見出し・通知でそのことを伝える。
    /// 件数はこの1か所で決め、見た目にも文言にも直接書かない。
    /// </summary>
    public const int Limit = 10;

    /// <summary>一覧の行の種類。</summary>
    public const string KindApproval = "承認";
    /// <summary>
    /// Notice counts rows by comparing Kind with these strings, so a row whose Kind is none of the
    /// three adds to the total but to no bracketed part.
    /// </summary>
    public const string KindLate = "負荷";
    public const string KindNoAnswer = "回答なし";

    /// <summary>
    /// 未返信の作業（未回答＝チャットが届いたのにまだ返していないもの）の一覧。
    /// 現行のプログラムの階層から拾う。
    ///
    /// <para>「未回答」の作業のうち、見て済んだ目印（<see cref="ProjectChatReadMarks.SeenOf"/>）
    /// より後に自分へ届いたチャットがあるものだけを取る。日数が負のものは負荷、
    /// それ以外は承認の種類として返す。</para>
    /// </summary>
    public static IReadOnlyList<Item> CollectHierarchy(
        IEnumerable<ProjectData> projects, ProgressStepSettings steps, ReadMarks marks,
        string person, DateTime today)
    {
        List<Item> items = [];
        foreach (MyInboxHierarchy.Item it in MyInboxHierarchy.Collect(projects, steps, marks, person, today))
        {
            // Only hierarchy rows of kind 未回答 that point at a task are considered; rows of any
            // other kind are dropped here.
            if (it.Kind == "未回答" && it.Task is not null)
            {
                IReadOnlyList<ProjectChatMessage> chat =
                    ProjectHierarchyCompatibility.ChatOf(it.Project, steps, it.Task);
                // Without a ReadMarks object the seen mark is null, and PushedToMe is given that
                // null instead of a stored mark.
                string? seenMark = marks is null
                    ? null
                    : ProjectChatReadMarks.SeenOf(marks, ProjectChatReadMarks.Key(it.Project, it.Task));
                // A task yields a row only when at least one message pushed to the person remains;
                // the newest one becomes HierMessage and later names the reply recipient in Apply.
                if (ProjectChatReadMarks.PushedToMe(chat, seenMark, person).LastOrDefault() is { } last)
                {
                    // The TaskData built here is not in any project's task list; its Id is a hier:
                    // prefix plus the task ID formatted with D, and its Subject carries the title
                    // that Apply uses in problem messages.
                    TaskData adapter = new()
                    {
                        Id = "hier:" + TaskSeenMarks.IdOf(it.Task).ToString("D"),
                        Subject = it.Title
                    };
                    // Message stays null for hierarchy rows; a negative Days value such as -2
                    // makes the row 負荷, while zero, positive or null Days gives 承認.
                    items.Add(new Item(
                        it.Project, adapter, null,
                        it.Days is < 0 ? KindLate : KindApproval,
                        it.Task, last));
                }
            }
        }

        return items;
    }

    /// <summary>
    /// 現行のプログラムで作った未返信項目を、旧(v8)リストと合流した一覧にして返す。
    /// まとめて対応で、入口が1つになる。
    /// </summary>
    public static IReadOnlyList<Item> CollectAll(
        BoardData data, string person, DateTime today, ProgressStepSettings steps, ReadMarks marks)
    {
        List<Item> combined = [];
        try
        {
            // Any exception from the hierarchy scan is swallowed, so a failure there leaves only
            // the v8 rows instead of failing the whole list.
            combined.AddRange(CollectHierarchy(
                data?.Projects ?? new List<ProjectData>(), steps ?? ProgressStepSettings.Default(),
                marks, person, today));
        }
        catch (Exception) { }
        // The two sources are simply concatenated, hierarchy rows first; no duplicate check spans
        // them.
        combined.AddRange(Collect(data, person, today));
        return combined;
    }

    public static IReadOnlyList<Item> Collect(BoardData data, string person, DateTime today)
    {
        List<Item> items = [];
        // Keys are task Ids with null mapped to an empty string, so after the first task without
        // an Id every later one is skipped.
        HashSet<string> seen = new(StringComparer.Ordinal);     // 同じ作業を2回並べない

        // 期限日を過ぎたものを先に拾って 🟠負荷の項目として返す。
        foreach ((TaskData at, ChatMessage m) in QuickReply.Overdue(data, person, today))
        {
            // An overdue task whose instance is found in no project is dropped without entering
            // seen, so its Id stays free for the later passes.
            ProjectData? project = FindProject(data, at);
            // Because overdue rows are added first, a task that is also waiting or unanswered
            // keeps the 負荷 kind.
            if (project is not null && seen.Add(at.Id ?? ""))
                items.Add(new Item(project, at, m, KindLate));
        }

        foreach (ProjectData project in data?.Projects ?? new List<ProjectData>())
        {
            foreach (TaskData task in project.Tasks ?? new List<TaskData>())
            {
                // Done tasks are skipped, and only the newest waiting message of each open task is
                // kept.
                if (task.IsDone) continue;
                ChatMessage? m = QuickReply.Waiting(task, person).LastOrDefault();
                if (m is not null && seen.Add(task.Id ?? ""))
                    items.Add(new Item(project, task, m, KindApproval));
            }
        }

        // START1の「案件にまだ返事をしていない作業」。返し忘れて止まった作業を
        // START2の一覧にも出す。
        foreach (UnansweredTask u in FollowUpLogic.Unanswered(data ?? new BoardData(), person ?? "", today))
        {
            // 回答なし rows are added last, so only tasks not already listed by the two earlier passes
            // land here.
            if (seen.Add(u.Task.Id ?? ""))
                items.Add(new Item(u.Project, u.Task, u.LastMessage, KindNoAnswer));
        }

        return items;
    }

    /// <summary>たまり具合の警告を出すか。人数ではなく件数で決める。</summary>
    public static bool ShouldWarn(int count) => count >= Limit;

    /// <summary>通知・見出しに出す文字列。期限切れを先に書く。</summary>
    public static string Notice(IReadOnlyList<Item> items)
    {
        // An empty or null list gives an empty string rather than a heading with zero counts.
        if (items is null || items.Count <= 0) return "";
        int late = items.Count(x => x.Kind == KindLate);
        int approval = items.Count(x => x.Kind == KindApproval);
        int nothing = items.Count(x => x.Kind == KindNoAnswer);
        // With 12 rows, 3 of them 負荷 and 9 承認, the warning head is used and the closing suffix is
        // appended; with 4 rows the plain head is used and no suffix follows.
        string head = ShouldWarn(items.Count)
            ? $"★タスクチャットがたまっています！　{items.Count} 件"
            : $"返事待ちが {items.Count} 件あります";
        List<string> parts = [];
        if (late > 0) parts.Add($"期限切れ {late} 件");
        if (approval > 0) parts.Add($"返事待ち {approval} 件");
        if (nothing > 0) parts.Add($"3日以上そのまま {nothing} 件");
        return head + "　（" + string.Join("／", parts) + "）" +
               (ShouldWarn(items.Count) ? "　まとめて返せます。" : "");
    }

    /// <summary>まとめて対応の1行で選ぶ返し方。種類と、それに付ける書き方。</summary>
    public sealed class Choice
    {
        public required Item Item { get; init; }
        /// <summary>
        /// A null Kind means the row was left unanswered; Apply counts it as skipped.
        /// </summary>
        public QuickReplyKind? Kind { get; set; }
        public string Reason { get; set; } = "";
        public string By { get; set; } = "";
    }

    /// <summary>
    /// Answered and Skipped are counts, and Problems holds one text per choice whose write threw.
    /// </summary>
    public sealed record Result(int Answered, int Skipped, IReadOnlyList<string> Problems);

    /// <summary>
    /// 選んだ行へ返事を書き込む。行ごとに種類を違えてよい。
    /// 返した件数と、返せなかった件数を返す。
    /// </summary>
    public static Result Apply(
        IEnumerable<Choice> choices, string person, DateTime today,
        RequestLogic? requests = null, ProgressStepSettings? steps = null, ReadMarks? marks = null)
    {
        int answered = 0, skipped = 0;
        List<string> problems = [];
        foreach (Choice c in choices ?? Array.Empty<Choice>())
        {
            if (c.Kind is null) { skipped++; continue; }
            // Each choice runs in its own try block, so one failure is recorded and the loop goes
            // on with the next choice.
            try
            {
                ProjectTaskRef? hier = c.Item.HierTask;
                if (hier is not null)
                {
                    ProgressStepSettings st = steps ?? ProgressStepSettings.Default();
                    // The reply is addressed to the sender of the newest pushed message; when
                    // there is none, the recipient list is empty.
                    string to = c.Item.HierMessage?.By ?? "";
                    IProjectTaskEntry? entry = ProjectHierarchyCompatibility.EntryOf(c.Item.Project, st, hier);
                    // Writing is allowed when any one of four checks passes: the general chat
                    // write permission, being among the task's people, being the project creator,
                    // or, in a whole-project chat, being one of its people.
                    bool write = NwsPermission.CanWriteChatNow()
                        || ProgressBoard.Views.Hierarchy.MemberChatUi.TaskPeople(entry).Contains(person, StringComparer.Ordinal)
                        || ProgressBoard.Views.Hierarchy.TaskStateUi.IsProjectCreator(c.Item.Project, person)
                        || (ProjectHierarchyCompatibility.IsWholeChat(c.Item.Project)
                            && ProjectHierarchyCompatibility.WholeChatPeople(c.Item.Project, st).Contains(
                                person, StringComparer.Ordinal));
                    // A failed post is turned into an exception so that it reaches the catch below
                    // and is reported like other failures.
                    if (!ProjectHierarchyCompatibility.TryPostChat(
                            c.Item.Project, st, hier, HierarchyReplyText(c), person,
                            string.IsNullOrEmpty(to) ? Array.Empty<string>() : new[] { to },
                            write, out string cmsg))
                        throw new InvalidOperationException(cmsg);
                    // Read marks are updated only after a successful post, so a failed reply
                    // leaves the row unread.
                    if (marks is not null)
                        ProjectChatReadMarks.MarkRead(c.Item.Project, st, hier, marks);
                    answered++;
                    continue;
                }

                // Non-hierarchy rows pass the Kind together with Reason and By to
                // QuickReply.Apply; Kind is already known to be non-null here.
                QuickReply.Apply(c.Item.Task, (QuickReplyKind)c.Kind, person, today,
                    requests, c.Reason, c.By, "プロジェクト管理");
                answered++;
            }
            catch (Exception ex)
            {
                // The row's Subject labels the problem; for hierarchy rows this is the title
                // copied into the TaskData built by CollectHierarchy.
                problems.Add(c.Item.Task.Subject + "：" + ex.Message);
            }
        }

        return new Result(answered, skipped, problems);
    }

    /// <summary>現行のプログラムのチャットに書く返事の文。</summary>
    public static string HierarchyReplyText(Choice choice) => choice.Kind switch
    {
        QuickReplyKind.受けます => "☑ 受けます",
        QuickReplyKind.迷っています =>
            "☑ できるか迷います" + (choice.By.Length > 0 ? "（" + choice.By + " までに返事します）" : ""),
        QuickReplyKind.できません => "☒ 難しい・できません" + (choice.Reason.Length > 0 ? "：" + choice.Reason : ""),
        _ => (choice.Kind?.ToString() ?? "確認しました") +
             (choice.Reason.Length > 0 ? "：" + choice.Reason : "")
    };

    public static string Done(Result result, int remaining)
    {
        // With 5 answered, 2 skipped, 1 problem and 3 remaining, the text joins 5 件に返しました, 2 件はあとで
        // and ★1 件は返せませんでした, then adds 残り 3 件; a remaining of 0 or less gives the closing message
        // instead.
        List<string> parts = [$"{result.Answered} 件に返しました"];
        if (result.Skipped > 0) parts.Add($"{result.Skipped} 件はあとで");
        if (result.Problems.Count > 0) parts.Add($"★{result.Problems.Count} 件は返せませんでした");
        return string.Join("　／　", parts) +
               (remaining > 0 ? $"　残り {remaining} 件" : "　★返事待ちはもうありません");
    }

    /// <summary>
    /// Matches by reference, not by Id, and returns the first project whose task list holds that
    /// exact instance, or null.
    /// </summary>
    static ProjectData? FindProject(BoardData data, TaskData task) =>
        (data?.Projects ?? new List<ProjectData>())
            .FirstOrDefault(p => (p.Tasks ?? new List<TaskData>()).Any(t => ReferenceEquals(t, task)));

    /// <param name="HierTask">Non-null when this row comes from the current program's hierarchy
    /// (reply is written as a ProjectChatMessage).</param>
    public sealed record Item(
        ProjectData Project, TaskData Task, ChatMessage? Message, string Kind, ProjectTaskRef? HierTask = null, ProjectChatMessage? HierMessage = null)
    {
        /// <summary>
        /// True exactly when HierTask is set, the same test Apply uses to choose the chat-posting
        /// path.
        /// </summary>
        public bool IsHierarchy => HierTask is not null;
    }
}
