/*
 * Chooses the reports a reply view shows: those of one application, either all screens or one
 * exact screen name. Duplicates are collapsed per receipt key, and the first report of each key is
 * kept in the book's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace JalvoVo;

/// <summary>
/// 改善案を読む画面の対象範囲を決める。
/// ウィンドウ名だけでなく、サーバーの明細から取った Internal_Key で同じ預かり分を見る。
/// </summary>
public static class ImproveReplyScope
{
    /// <summary>
    /// 一つの預かり分に複数の要請がある場合は、最初の要請だけを返す。
    /// </summary>
    public static IReadOnlyList<ScreenReport> Select(
        ScreenReportBook book, string? application, string? screen, bool allScreens)
    {
        ArgumentNullException.ThrowIfNull(book);

        var targetApplication = (application ?? "").Trim();
        var selectedScreen = (screen ?? "").Trim();

        var candidates = book.Of(targetApplication)
            .Where(report => allScreens || string.Equals(report.Screen, selectedScreen, StringComparison.Ordinal));

        return candidates
            .GroupBy(ReceiptKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
    }

    private static string ReceiptKey(ScreenReport report)
    {
        // A report without an internal key gets a key built from its source kind, app and id. Keys
        // are trimmed, so " K1 " and "K1" group together.
        if (string.IsNullOrWhiteSpace(report.InternalKey))
            return $"legacy|{report.SourceKind}|{report.App}|{report.Id}";
        return report.InternalKey.Trim();
    }
}
