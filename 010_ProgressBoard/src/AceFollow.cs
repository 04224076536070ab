/*
 * Builds dated follow-up plans for a hesitation or refusal reply without calling AI. It uses only
 * the task's due date, the reason text and today. The caller offers Propose's plans, then passes
 * the chosen one to Accept, which appends a chat message, records the plan date as a handle date
 * and marks the task replied. WaitingForDate scans all projects, read-only, for tasks whose latest
 * hesitation has no later AI answer.
 */
namespace ProgressBoard;

/// <summary>「迷っています／できません」の返事に対して、期日つきの次の案を出し、選んだ案を返事としてチャットに残す。AIは呼ばず、このデータから分かるところだけで案を作る。</summary>
public static class AceFollow
{
    /// <summary>案の期日は、今日からこの日数先までに収める。</summary>
    public const int MaxDaysAhead = 30;

    /// <summary>選んだ案を返事にしたときの返事の種類。</summary>
    public const string FollowKind = "AIと決めた答え";

    /// <summary>案を出す。期限があれば延長のお願いの案を足し、「迷っています」なら調べてから答える案を先頭に置く。</summary>
    public static IReadOnlyList<Plan> Propose(TaskData task, QuickReplyKind kind, string reason, DateTime today)
    {
        var plans = new List<Plan>();
        // A missing or unparsable due date gives null, and then no extension plan is added.
        var currentStart = ParseDate(task?.DueDate);
        // A blank reason falls back to a default phrase; Short then cuts the reason to 24
        // characters for the helper plan's text.
        var why = string.IsNullOrWhiteSpace(reason) ? "いまのやり方" : reason.Trim();

        plans.Add(new Plan(
            Way: "できるところまでを先に出します（残りはそのあと）",
            By: Day(today, 3),
            Why: "全部そろうのを待つより、先に使える形が早く届きます"));
        plans.Add(new Plan(
            Way: "手伝う人を1人付けて、分担して進めます",
            By: Day(today, 7),
            Why: $"「{Short(why)}」は、ひとりの手が足りないときに起きやすいためです",
            NeedsSomeone: true));
        plans.Add(new Plan(
            Way: "やり方を変えます（いまのやり方にこだわらず、届く形を選びます）",
            By: Day(today, 10),
            Why: "求められているのは、やり方ではなく結果だからです"));
        // The extension asks for the due date plus 14 days. A due date 20 days ahead gives 34 days
        // ahead, which Cap lowers to today + 30.
        if (currentStart != null)
        {
            var wider = currentStart.Value.AddDays(14);
            plans.Add(new Plan(
                Way: $"期限を {wider:yyyy-MM-dd} まで延ばしてもらえるよう、相手にお願いします",
                By: Cap(wider),
                Why: $"いまの期限 {currentStart:yyyy-MM-dd} では届かないと分かっているためです"));
        }
        // For 迷っています a two-day check plan goes first, so Propose returns three to five plans
        // depending on the due date and the kind.
        if (kind == QuickReplyKind.迷っています)
            plans.Insert(0, new Plan(
                Way: "できるかどうかを調べて、はっきりお答えします",
                By: Day(today, 2),
                Why: "いまは分からないだけで、できない と決まったわけではないためです"));
        return plans;

        string Day(DateTime from, int days) => Cap(from.Date.AddDays(days));
        // Cap only lowers dates to today + MaxDaysAhead and never raises them, so an extension
        // from a past due date can still fall before today.
        string Cap(DateTime day) { var max = today.Date.AddDays(MaxDaysAhead); return (day > max ? max : day).ToString("yyyy-MM-dd"); }
    }

    /// <summary>選んだ案を、期日・理由・相談したAIの名前を書いた返事にしてチャットに加え、期日を対応日に加える。</summary>
    public static ChatMessage Accept(TaskData task, Plan plan, string speaker, string appName = "プロジェクト管理")
    {
        if (task is null) throw new ArgumentNullException(nameof(task));
        ArgumentNullException.ThrowIfNull(plan);
        // The plan date is checked before the task is touched, so a rejected plan leaves the chat
        // and dates unchanged.
        if (string.IsNullOrWhiteSpace(plan.By)) throw new ArgumentException("いつまでにできるかが入っていません。期日のない答えは返せません。");
        var ai = QuickReply.AceName(appName);
        var message = ChatMessage.New(speaker, $"★{plan.By} までに、{plan.Way}\u3000（{plan.Why}）\u3000※{ai}と相談して決めました");
        message.ReplyKind = FollowKind;
        task.Chat.Add(message);
        // The same yyyy-MM-dd text shown in the message is added as a handle date, and
        // AchievementLogic later counts it.
        task.AddHandleDate(plan.By);
        QuickReply.MarkReplied(task, speaker);
        task.Touch();
        return message;
    }

    /// <summary>チャットの最後の判断の求め（迷っています／できません）のあとに、AIの答えがまだ無いタスク。読むだけ。</summary>
    public static IReadOnlyList<TaskData> WaitingForDate(BoardData data)
    {
        var list = new List<TaskData>();
        foreach (var project in data?.Projects ?? new List<ProjectData>())
            foreach (var task in project.Tasks ?? new List<TaskData>())
            {
                var chat = task.Chat;
                if (chat is null || chat.Count == 0) continue;
                // Compares the positions of the last hesitation and the last AI answer. With a
                // hesitation at index 2 and an AI answer at 4, the task is skipped; a new できません at
                // 5 lists it again.
                var wait = LastIndexOf(chat, m => m.ReplyKind == "迷っています" || m.ReplyKind == "できません");
                if (wait < 0) continue;                                             // 判断の求めが無い
                var followed = LastIndexOf(chat, m => ProductKinds.IsAiAnswer(m.ReplyKind));
                if (followed >= wait) continue;                                      // もう答えてある
                list.Add(task);
            }
        return list;
    }

    private static int LastIndexOf(List<ChatMessage> chat, Func<ChatMessage, bool> match)
    {
        for (int i = chat.Count - 1; i >= 0; i--)
            if (match(chat[i])) return i;
        return -1;
    }

    private static DateTime? ParseDate(string? text)
        => DateTime.TryParse(text, out var date) ? date : null;

    private static string Short(string text)
        => text.Length > 24 ? text.Substring(0, 24) + "…" : text;

    /// <summary>案。Way は手段、By は期日、Why は理由。</summary>
    /// <param name="NeedsSomeone">手伝う人が要るか。</param>
    public sealed record Plan(string Way, string By, string Why, bool NeedsSomeone = false)
    {
        /// <summary>
        /// The same wording as Accept's message, but without the leading ★ and the note about the
        /// AI.
        /// </summary>
        public string Answer => $"{By} までに、{Way}\u3000（{Why}）";
    }
}
