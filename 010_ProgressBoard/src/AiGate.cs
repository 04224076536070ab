/*
 * Holds one process-wide AI client and decides, before each request, whether that request may be
 * sent at all. 用意するAsync or 差し替える sets the client, and 聞くAsync refuses without one. Otherwise it
 * asks 上限で止まる理由, which returns null only when the limit settings say usage is uncounted or the
 * recorded usage allows this user. Any other outcome, including a load error, yields a stop
 * message, and 制限を確認して聞くAsync then returns a failed reply without calling the client.
 */
using System;
using System.Threading.Tasks;
using AltaRo;

namespace ProgressBoard;

/// <summary>
/// ★AI への入口。★準備・ログイン・今日の回数まで確かめる。★ここを通さないと、AI には何も送らない。
/// </summary>
public static class AiGate
{
    /// <summary>
    /// Null until preparation succeeds; 使える and 聞くAsync both read it.
    /// </summary>
    private static AltaRo.IxvoFenClient? 客;

    /// <summary>
    /// 準備ができていなければ、その理由を返す。
    /// 利用上限を確かめ、★使えないときは通信せずに理由を返す。
    /// </summary>
    public static async Task<AltaRo.IxvoFenClient.Reply> 聞くAsync(string 頼み, string 本文)
    {
        if (客 is null)
        {
            // Reports the stored reason, or a default message when that reason is empty.
            return new AltaRo.IxvoFenClient.Reply(false, "", 使えない理由.Length > 0 ? 使えない理由 : "AIの準備がまだできていません。");
        }

        return await 制限を確認して聞くAsync(客, 上限で止まる理由(), 頼み, 本文);
    }

    public static Task<AltaRo.IxvoFenClient.Reply> 制限を確認して聞くAsync(
        AltaRo.IxvoFenClient client,
        string? stopReason,
        string request,
        string body)
    {
        if (!string.IsNullOrWhiteSpace(stopReason))
        {
            return Task.FromResult(new AltaRo.IxvoFenClient.Reply(false, "", stopReason));
        }

        // 管理者のお願い（AIへのお願い.json）は、送る指示文の頭に積む。
        request = AdminAiWishStore.指示に足す(request);
        return client.聞くAsync(request, body, default);
    }

    /// <summary>
    /// 使ってよいときは null。上限に当たった・制限や使用量を読めない・利用者が分からないときは、その理由を返す。
    /// 読むのに失敗したら、★通信へ進まない。
    /// </summary>
    public static string? 上限で止まる理由(DateTime? いま = null)
    {
        // The loaders are passed in as functions, so the overload below can be driven with any
        // source of limits and usage.
        return 上限で止まる理由(いま ?? DateTime.Now,
            app =>
            {
                return (IxvoFenLimit.TryLoad(app, out var l), l);
            },
            app =>
            {
                return (NwsUsage.TryLoad(app, out var u), u);
            },
            VisibilityLogic.SignedInUser);
    }

    public static string? 上限で止まる理由(DateTime いま, Func<string, (bool, IxvoFenLimit)> loadLimit, Func<string, (bool, NwsUsage)> loadUsage, string? user)
    {
        try
        {
            var (has, 制限) = loadLimit("プロジェクト管理");
            if (!has)
            {
                return 上限確認失敗;
            }

            // When usage is not counted, no user or usage record is needed and the request is
            // allowed.
            if (制限.どう数える == AltaRo.IxvoFenLimit.区切り.数えない)
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(user))
            {
                return 上限確認失敗;
            }

            var (hasUsage, 使い高) = loadUsage("プロジェクト管理");
            if (!hasUsage)
            {
                return 上限確認失敗;
            }
            // The verdict's text becomes the stop message returned to the caller.
            var 判定 = 制限.使えますか(使い高, user!, いま);
            return 判定.使えます ? null : 判定.中身;
        }
        catch (Exception) // 読むのに失敗したら止める
        {
            return 上限確認失敗;
        }
    }

    public const string 上限確認失敗 = "AI利用上限を確認できないため通信を停止しました。通常機能はそのまま使えます。管理者設定を確認後、もう一度AI相談を実行してください。";

    /// <summary>AIに送れる状態か（窓口があり、通行証を持っている）。</summary>
    public static bool 使える => 客 is not null && 客.通行証がある;

    /// <summary>AIを使えない理由。使えるときは空。</summary>
    public static string 使えない理由 { get; private set; } = "AIの準備がまだできていません。";

    /// <summary>★起動時に、通行証をもらえるかを確かめておく。</summary>
    public static async Task 用意するAsync(string user, string sessionToken)
    {
        // 使った分は、上限を確かめるときと同じ名前（VisibilityLogic.SignedInUser）で残す。
        if (VisibilityLogic.SignedInUser is { Length: > 0 } 表示名) user = 表示名;
        try
        {
            var 中身 = AltaRo.IxvoFenClient.For("プロジェクト管理");
            // On a refusal the client is cleared and the reply's reason is kept, so later requests
            // report why they were stopped.
            var 返事 = await 中身.通行証をもらうAsync(user, "", sessionToken);
            if (返事.Ok)
            {
                客 = 中身;
                使えない理由 = "";
            }
            else
            {
                客 = null;
                使えない理由 = 返事.Reason;
            }
        }
        catch (Exception)
        {
            客 = null;
            使えない理由 = "AIの準備ができませんでした。";
        }
    }

    /// <summary>使う窓口と、使えない理由を差し替える。</summary>
    public static void 差し替える(AltaRo.IxvoFenClient 中身, string 理由 = "")
    {
        // Sets the client without fetching a pass, so 使える still depends on the client's own state.
        客 = 中身;
        使えない理由 = 理由;
    }
}
