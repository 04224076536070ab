namespace EvbeVia;

/// <summary>お知らせの重さ。</summary>
public enum NoticeLevel { Info, Caution, Danger }

/// <summary>管理パネルに渡す、起動できるアプリ一つ。</summary>
public sealed record AdminAppEntry(string AppId, string AppCode, string Label, string MenuCode,
    Action Open, Action? OpenMaster);

/// <summary>契約のお知らせの重さを決めます。</summary>
public static class AdminNotices
{
    /// <summary>止まった・切れた契約は危険、残りわずかは注意、ほかはお知らせ。</summary>
    public static NoticeLevel ContractLevel(string notice) =>
        notice.Contains("停止") || notice.Contains("切れ") || notice.Contains("終了しました") ? NoticeLevel.Danger
        : notice.Contains("残り") || notice.Contains("まもなく") || notice.Contains("更新") ? NoticeLevel.Caution
        : NoticeLevel.Info;
}

/// <summary>社員向けの契約の一行。</summary>
public static class ContractLine
{
    public static string ForStaff(string? kind, DateOnly? endDate, int? daysLeft)
    {
        var 名 = kind switch
        {
            "trial" => "お試し",
            "paid" => "ご契約",
            null or "" => "ご契約",
            _ => kind
        };
        if (endDate is null) return 名 + "中";
        if (daysLeft is < 0) return 名 + "は " + endDate.Value.ToString("yyyy/MM/dd") + " で終わりました";
        return 名 + "：" + endDate.Value.ToString("yyyy/MM/dd") + " まで" + (daysLeft is { } d ? "（残り " + d + " 日）" : "");
    }
}
