namespace ProgressBoard;

/// <summary>
/// 残件の会話で返事を求められた時の、決まった答え（了解・今日やります・できません…）。
/// 答えは会話へ一行書き、待たれていた発言に「返した」印を付ける。
/// </summary>
public static class QuickReply
{
    /// <summary>この人の返事を待っている発言。</summary>
    public static List<ChatMessage> Waiting(TaskData task, string person) =>
        (task?.Chat ?? new()).Where(m => m.WaitingFor(person)).ToList();

    /// <summary>この人が待たれていた発言すべてに、返した印を付ける。</summary>
    public static void MarkReplied(TaskData task, string person)
    {
        var who = (person ?? "").Trim();
        // A blank person marks nothing.
        if (who.Length == 0) return;
        // RepliedBy is created on first use.
        foreach (var m in Waiting(task, who)) (m.RepliedBy ??= new()).Add(who);
    }

    /// <summary>会話に書く文。</summary>
    public static string TextOf(QuickReplyKind kind) => kind.ToString();

    /// <summary>いつまでに答えを出すかを添える答え。</summary>
    public static bool NeedsDate(QuickReplyKind kind) => kind is QuickReplyKind.迷っています or QuickReplyKind.相談したい;

    /// <summary>AI が進め方と期日の案を出す答え。</summary>
    public static bool AceHelps(QuickReplyKind kind) =>
        kind is QuickReplyKind.できません or QuickReplyKind.迷っています or QuickReplyKind.意味が分かりません;

    /// <summary>相談相手の AI の呼び名。</summary>
    public static string AceName(string appName) => AltaRo.NwsNames.Current(appName).Primary;

    /// <summary>
    /// 答えを書き込む。requests があり、相談や AI の助けを求める答えなら、頼んだ人へのお願い
    /// （AI相談の種類）として残し、それを返す。ほかの答えはお願いを残さない。
    /// </summary>
    public static ScheduleRequest? Apply(TaskData task, QuickReplyKind kind, string speaker, DateTime today,
        RequestLogic? requests, string reason, string when, string appName)
    {
        ArgumentNullException.ThrowIfNull(task);
        var text = TextOf(kind) + (string.IsNullOrWhiteSpace(reason) ? "" : "　" + reason.Trim())
            + (string.IsNullOrWhiteSpace(when) ? "" : $"　★{when.Trim()} までに答えを出します");
        // Read before MarkReplied changes RepliedBy. With no waiting message, the task's requester
        // is used instead.
        var asker = Waiting(task, speaker).LastOrDefault()?.Speaker ?? task.RequestedBy ?? "";
        var message = ChatMessage.New(speaker, text);
        message.ReplyKind = kind.ToString();
        MarkReplied(task, speaker);
        task.Chat.Add(message);
        task.Touch();
        // 相談したい is not in AceHelps, yet it still leaves a request.
        if (requests is null || !(kind == QuickReplyKind.相談したい || AceHelps(kind))) return null;
        // RequestLogic keeps one open request a task: a second call for help goes with the open one.
        return requests.All().FirstOrDefault(x => x.Status == RequestLogic.OpenStatus && x.TargetId == task.Id)
            ?? requests.Create(ProductKinds.AiHelp, speaker, asker, task.Id, task.DueDate, when ?? "", text);
    }

    /// <summary>返事の期限を過ぎても、この人がまだ返していない発言。</summary>
    public static IEnumerable<(TaskData Task, ChatMessage Message)> Overdue(BoardData data, string person, DateTime today)
    {
        foreach (var project in data?.Projects ?? new())
            foreach (var task in project.Tasks ?? new())
                if (!task.IsDone)
                    foreach (var m in Waiting(task, person))
                        if (DateTime.TryParse(m.ReplyBy, out var by) && by.Date < today.Date)
                            yield return (task, m);
    }
}
