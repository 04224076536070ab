namespace ProgressBoard;

/// <summary>
/// 画面のタブを開けてよいかを決める役割。共通ログインで管理者と分かった時だけ管理者、ほかは閲覧。
/// </summary>
public sealed class ScreenAccessLogic(BoardRole role)
{
    /// <summary>いまの人の役割（ログインで確かめた分）。</summary>
    public static BoardRole CurrentRole { get; private set; } = BoardRole.Reader;

    public BoardRole Role { get; } = role;

    /// <summary>共通ログインが確かめた役割を、この画面の役割として受け取る。</summary>
    public static void TrustResolvedAdministrator(LandeRia.UserRole role) =>
        CurrentRole = role == LandeRia.UserRole.Admin ? BoardRole.Admin : BoardRole.Reader;
}
