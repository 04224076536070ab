namespace ProgressBoard;

/// <summary>
/// いまログインしている人の表示名と、その人に見せてよい範囲。
/// 予定を伏せる <c>MaskAll</c> は VisibilityLogic.Calendar.cs にある。
/// </summary>
public static partial class VisibilityLogic
{
    /// <summary>ログイン中の人の表示名。まだ分からなければ null。</summary>
    public static string? SignedInUser { get; set; }

    public static void Login(string? name) => SignedInUser = (name ?? "").Trim();
}
