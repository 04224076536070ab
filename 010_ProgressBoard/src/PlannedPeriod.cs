using System.Globalization;
using System.Windows;
using ProgressBoard.Views.Common;

namespace ProgressBoard;

/// <summary>
/// 着手予定日・終了予定日の補助処理。
/// </summary>
public static class PlannedPeriod
{
    public const string OutsideText = "期間外";
    public const string ParentNoteText = "期間外作業あり";

    public const string OrderErrorText = "着手予定日は終了予定日より前（同じ日でも可）にしてください。";

    public const string DateErrorText = "着手予定日を確認してください（例 2026-10-15）。";

    public static DateOnly? Day(string? text)
    {
        // Null and blank input both count as "no date", so callers can pass raw text-box contents.
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }
        // The fixed ISO form is tried first so that "2026-10-15" reads the same on any machine;
        // the current-culture parse after it only catches other typed forms.
        if (DateOnly.TryParseExact(trimmed, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var exact))
        {
            return exact;
        }
        return DateOnly.TryParse(trimmed, CultureInfo.CurrentCulture, DateTimeStyles.None, out var loose)
            ? loose
            : null;
    }

    /// <summary>空か、日付として読めるなら true。</summary>
    public static bool IsValidOrEmpty(string? text) =>
        string.IsNullOrWhiteSpace(text) || Day(text) is not null;

    /// <summary>
    /// 着手・終了が両方入っていて、終了が着手より前ならエラー文。同じ日はよい。
    /// </summary>
    public static string? OrderError(string start, string end)
    {
        var s = Day(start);
        var e = Day(end);
        // The order check runs only when both dates parse, so a missing or unreadable date is
        // never reported as an order error. Equal days pass.
        return s.HasValue && e.HasValue && s.Value > e.Value ? OrderErrorText : null;
    }

    /// <summary>
    /// 子の予定日が、親の予定日（着手〜完了）から外れているか（一部でも出たら期間外）。
    /// </summary>
    public static bool IsOutside(string? childStart, string? childEnd, string? parentStart, string? parentEnd)
    {
        var cs = Day(childStart);
        var ce = Day(childEnd);
        var ps = Day(parentStart);
        var pe = Day(parentEnd);
        // Each test needs both of its dates, so a missing date on either side never makes the
        // child count as outside.
        var beforeParent = cs.HasValue && ps.HasValue && cs.Value < ps.Value;
        var afterParent = ce.HasValue && pe.HasValue && ce.Value > pe.Value;
        // These catch a child lying wholly beyond the parent when only one child date is set. For
        // example, a child starting 6/10 with no end, under a parent ending 5/31, is outside.
        var spansArea = (cs.HasValue && pe.HasValue && cs.Value > pe.Value)
            || (ce.HasValue && ps.HasValue && ce.Value < ps.Value);
        return beforeParent || afterParent || spansArea;
    }

    public static bool MiddleOutside(ProjectMajorEntry major, ProjectMiddleEntry middle) =>
        IsOutside(middle.PlannedStart, middle.DueDate, major.PlannedStart, major.DueDate);

    public static bool SmallOutside(ProjectMiddleEntry middle, ProjectSmallTaskEntry small) =>
        IsOutside(small.PlannedStart, small.DueDate, middle.PlannedStart, middle.DueDate);

    /// <summary>
    /// 日程を「5/12〜5/20」の形で表示する。日付がなければ「未設定」と見せる。
    /// </summary>
    public static string RangeText(string? start, string? end) =>
        $"{Fmt(start)}〜{Fmt(end)}";

    /// <summary>
    /// Unparseable text shows as unset, the same as empty text, so the message never echoes a bad
    /// date.
    /// </summary>
    private static string Fmt(string? text) =>
        Day(text) is { } day ? day.ToString("M/d", CultureInfo.InvariantCulture) : "未設定";

    /// <summary>
    /// 子の日程が親の予定日（着手〜完了）から外れるとき、確認を出す。外れていれば「設定する」か
    /// 「やめる」を選んでもらう。外れていなければそのまま進む。
    /// 戻り値が false ならその保存をやめる。
    /// </summary>
    public static bool ConfirmOutsideBeforeSave(Window owner, string childName, string parentLabel,
        string? childStart, string? childEnd, string? parentStart, string? parentEnd)
    {
        // Nothing is shown when the dates are inside the parent or cannot be compared, and the
        // save goes ahead.
        if (!IsOutside(childStart, childEnd, parentStart, parentEnd))
        {
            return true;
        }

        // A blank name falls back to a generic label so the message never shows empty quotes.
        var name = string.IsNullOrWhiteSpace(childName) ? "この作業" : childName.Trim();
        var message =
            $"「{name}」の日程（{RangeText(childStart, childEnd)}）は、{parentLabel}（{RangeText(parentStart, parentEnd)}）の{OutsideText}です。このまま設定しますか？";
        return MessageDialogWindow.AskChoice(owner, OutsideText, message, "設定する", "やめる");
    }

    /// <summary>
    /// 着手予定日が空のときに出すメモ。工程表の始まりの日と、その日をどこから取ったかを書く。
    /// 始まりの日がなければ空文字。
    /// </summary>
    public static string EmptyStartNote(
        DateTime? timelineStart, bool childHasPlanned, string childLabel) =>
        timelineStart.HasValue
            ? $"工程表は {timelineStart.Value.Month}/{timelineStart.Value.Day} から（" +
              $"{(childHasPlanned ? "中の " + childLabel + " の一番早い日" : "工程の日程の最初の日")}）"
            : "";

    /// <summary>
    /// 予定が親の予定の外にあるときに出す文。このままでも設定でき、親に「期間外作業あり」が付くことを伝える。
    /// </summary>
    public static string OutsideMessage(string parentLabel, string parentStart, string parentEnd) =>
        $"{OutsideText}：{parentLabel}の予定（{RangeText(parentStart, parentEnd)}）の外の日程です。このままでも設定できます（{parentLabel}に「{ParentNoteText}」が付きます）。";
}
