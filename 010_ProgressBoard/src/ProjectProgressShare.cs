/*
 * Computes progress percentages for a project's hierarchy of major processes, middle processes and
 * small tasks, weighting each sibling by a share that is either set by hand or split evenly from
 * what remains. Shares turns sibling inputs into percentages that sum to 100. OfMajor and
 * OfProject multiply each child's share by that child's progress and add the results, while
 * OfMiddle takes a plain average of its small tasks. TryParseInput reads a share typed by the
 * user, and CanSet checks it against the siblings before it is stored.
 */
using System.Globalization;
using System.Text;

namespace ProgressBoard;

/// <summary>
/// 手入力寄りの工程: 持ち分（兄弟内％）と、本人が入れる進捗。
/// 入れた進捗は、属する大工程・スケジュールの進捗に加わる。
/// </summary>
public static class ProjectProgressShare
{
    /// <summary>
    /// CanSet uses this as the cap for a single manual share and also for the sum of all manual
    /// shares, so automatic siblings always keep at least 10% between them.
    /// </summary>
    public const int ManualTotalLimit = 90;

    /// <summary>
    /// Percent is the share within the sibling group, and Manual is true only when a positive
    /// hand-set value was used.
    /// </summary>
    public sealed record Share(Guid Id, double Percent, bool Manual);

    /// <summary>
    /// 兄弟の持ち分を決める。手で決めた持ち分はそのまま、自動の兄弟は
    /// 残りの%を等分する。自動の兄弟が1つもないときや手動の合計が100を
    /// 超えるときは、手動を比例で100に合わせ、自動は0にする。
    /// </summary>
    public static IReadOnlyList<Share> Shares(IReadOnlyList<(Guid Id, int? Manual)> items)
    {
        if (items.Count == 0)
        {
            return Array.Empty<Share>();
        }

        // A stored manual value of 0 or below counts as automatic, both here and in autoCount, so
        // it behaves the same as null.
        double manualSum = items.Where(x => x.Manual is { } v && v > 0).Sum(x => x.Manual!.Value);
        var autoCount = items.Count(x => x.Manual is not { } v || v <= 0);
        // Example: manual shares 60 and 80 plus one automatic sibling give manualSum 140, so the
        // manual shares scale to about 42.9 and 57.1 and the automatic one gets 0. When autoCount
        // is 0, every item is positive and the list is not empty, so manualSum is never 0 here.
        if (autoCount == 0 || manualSum > 100)
        {
            return items.Select(x => new Share(
                x.Id,
                x.Manual is { } v && v > 0 ? v * 100.0 / manualSum : 0,
                x.Manual is { } && x.Manual.Value > 0)).ToList();
        }

        // Example: one manual share of 30 and two automatic siblings give each (100 - 30) / 2 =
        // 35, and the shares total exactly 100.
        var each = (100 - manualSum) / autoCount;
        return items.Select(x => x.Manual is { } v && v > 0
            ? new Share(x.Id, v, true)
            : new Share(x.Id, each, false)).ToList();
    }

    /// <summary>
    /// The sort by DisplayOrder only sets the order of the returned list; the percentages do not
    /// depend on it.
    /// </summary>
    public static IReadOnlyList<Share> SharesOf(IEnumerable<ProjectMajorEntry> majors) =>
        Shares(majors.OrderBy(x => x.DisplayOrder).Select(x => (x.MajorId, x.SharePercent)).ToList());

    public static IReadOnlyList<Share> SharesOf(IEnumerable<ProjectMiddleEntry> middles) =>
        Shares(middles.OrderBy(x => x.DisplayOrder).Select(x => (x.MiddleId, x.SharePercent)).ToList());

    private static bool Done(ProjectTaskStateInfo? state) =>
        state?.Completed == true || state?.ForceCompleted == true;

    /// <summary>小工程: その工程の進捗がそのまま。完了していれば100。</summary>
    public static double OfSmall(ProjectSmallTaskEntry task) =>
        Done(task.State) ? 100 : Math.Clamp(task.ProgressPercent, 0, 100);

    /// <summary>
    /// 中工程: 中にぶら下げた小工程があれば、その平均を採る。
    /// なければ直接入れた進捗を採る。
    /// </summary>
    public static double OfMiddle(ProjectMiddleEntry middle)
    {
        if (Done(middle.State))
        {
            return 100;
        }

        // Small tasks are averaged with equal weight and take no shares. The middle's own
        // ProgressPercent is ignored once it has any small tasks.
        return middle.SmallTasks.Count > 0
            ? middle.SmallTasks.Average(OfSmall)
            : Math.Clamp(middle.ProgressPercent, 0, 100);
    }

    /// <summary>
    /// 大工程: 中の持ち分で積み上げる。中がなければ直接入れた進捗を
    /// 採るが、何も入っていないのに元になった採点行がある大工程は、
    /// その採点行の進捗を採る。
    /// </summary>
    public static double OfMajor(ProjectData project, ProjectMajorEntry major)
    {
        if (Done(major.State))
        {
            return 100;
        }

        if (major.Middles.Count > 0)
        {
            // ToDictionary throws if two middles share the same MiddleId.
            var shares = SharesOf(major.Middles).ToDictionary(x => x.Id, x => x.Percent);
            // Example: shares 40 and 60 with progress 50 and 100 give 20 + 60 = 80.
            return major.Middles.Sum(m => shares[m.MiddleId] * OfMiddle(m) / 100.0);
        }

        // The legacy step is used only when the entered progress is exactly 0. Any non-zero entry
        // takes precedence.
        if (major.ProgressPercent == 0 && !string.IsNullOrWhiteSpace(major.LegacyStepId))
        {
            return Math.Clamp(project.ProgressOf(major.LegacyStepId), 0, 100);
        }

        return Math.Clamp(major.ProgressPercent, 0, 100);
    }

    /// <summary>
    /// スケジュールの進捗: 大工程で積み上げ、四捨五入して返す。
    /// 大工程がないときは有効な採点行の全体進捗で数える。
    /// </summary>
    public static int OfProject(ProjectData project, ProgressStepSettings steps)
    {
        var hierarchy = ProjectHierarchyCompatibility.Read(project, steps);
        if (hierarchy.Majors.Count == 0)
        {
            // With no majors, the result is the project's overall progress over the ids of the
            // active steps, clamped to 0–100.
            return Math.Clamp(project.OverallProgress(steps.ActiveSteps.Select(x => x.Id).ToList(), steps), 0, 100);
        }

        var shares = SharesOf(hierarchy.Majors).ToDictionary(x => x.Id, x => x.Percent);
        // The fractional contributions of all majors are added first and rounded once, so rounding
        // errors do not build up.
        return Round(hierarchy.Majors.Sum(l => shares[l.MajorId] * OfMajor(project, l) / 100.0));
    }

    /// <summary>パーセントを整数にして0～100に収める。</summary>
    public static int Round(double percent) => Math.Clamp((int)Math.Round(percent, MidpointRounding.AwayFromZero), 0, 100);

    /// <summary>「持ち分 20%」。手で決めたときは「（手）」、自動のときは「（自動）」を付ける。</summary>
    public static string Label(Share share) =>
        $"持ち分 {Math.Round(share.Percent, 1, MidpointRounding.AwayFromZero):0.#}%{(share.Manual ? "（手）" : "（自動）")}";

    /// <summary>
    /// 持ち分の入力欄から値を読む。空＝自動に戻す。数字にならないときは
    /// エラーを返す。1～90の検査はここでは行わない（CanSetで行う）。
    /// </summary>
    public static bool TryParseInput(string? text, out int? percent, out string error)
    {
        percent = null;
        error = "";
        // FormKC turns full-width digits, spaces and percent signs into ASCII. Whitespace and '%'
        // are then removed wherever they appear, so "２０ ％" becomes "20".
        var digits = new string((text ?? "").Normalize(NormalizationForm.FormKC).Where(c => !char.IsWhiteSpace(c) && c != '%').ToArray());
        if (digits.Length == 0)
        {
            // Empty input succeeds with percent null, which means revert to automatic.
            return true;
        }

        // NumberStyles.None rejects signs, decimal points and group separators, so "-5" and "1.5"
        // fail, as do values beyond int range. Values such as "0" or "500" still parse and are
        // left for CanSet to reject.
        if (!int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            error = $"持ち分は数字（1～{ManualTotalLimit}）で入れてください。空にすると自動に戻ります。";
            return false;
        }

        percent = value;
        return true;
    }

    /// <summary>
    /// 兄弟の持ち分を手で決める（空欄＝自動に戻す）と仮定したときの検査。
    /// 空欄なら常に可。手で決めていない兄弟がほかに少なくとも1つ必要、合計は90以下。
    /// </summary>
    public static bool CanSet(IReadOnlyList<(Guid Id, int? Manual)> items, Guid id, int? percent, string level, out string error)
    {
        error = "";
        if (percent is null)
        {
            return true;
        }

        if (percent is { } value && (value < 1 || value > ManualTotalLimit))
        {
            error = $"持ち分は1～{ManualTotalLimit}％で入れてください。";
            return false;
        }

        // Only siblings other than id are checked, so an item that is automatic now does not count
        // toward its own requirement.
        if (!items.Where(x => x.Id != id).Any(x => x.Manual is not { } v || v <= 0))
        {
            // 自動の兄弟がほかにないと、残りの%を受ける兄弟がなくなる。
            error = $"手で決めていない{level}がほかに1つ以上あるときだけ、持ち分を手で決められます。";
            return false;
        }

        // The item's previous manual value is left out and the new one is added, so editing an
        // existing share does not count it twice. Example: siblings at 50 and 30 plus a new value
        // of 20 give 100, which is rejected.
        var sum = items.Where(x => x.Id != id && x.Manual is { } v && v > 0).Sum(x => x.Manual!.Value) + (percent ?? 0);
        if (sum > ManualTotalLimit)
        {
            error = $"手で決めた持ち分の合計は{ManualTotalLimit}％までです（この値にすると合計{sum}％）。";
            return false;
        }

        return true;
    }
}
