namespace ProgressBoard;

/// <summary>最終更新の結果</summary>
/// <param name="LastWriteTime">最後に保存した日時</param>
/// <param name="Days">最終更新からの日数</param>
public sealed record LastUpdateResult(DateTime? LastWriteTime, int? Days)
{
    /// <summary>3日以上更新がないとき true</summary>
    public bool IsStopped => Days is >= 3;

    /// <summary>表示用の文字列</summary>
    public string DisplayText => Days switch
    {
        null => "―",
        <= 0 => "今日",
        1 => "昨日",
        _ => $"{Days} 日前",
    };
}
