using System.Windows;
using ProgressBoard.Views.Common;

namespace ProgressBoard;

// 保存前に確認の画面を出す部分（画面の部品が揃うまで PlannedPeriod.cs と分けて置く）。
public static partial class PlannedPeriod
{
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
}
