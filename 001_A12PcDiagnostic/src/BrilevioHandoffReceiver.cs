using AltaRo;
using JalvoVo;
using LandeRia.Wpf;

namespace A12.PcDiagnostic;

/// <summary>
/// 玄関（共通ログイン）が "brilevio.pc-diagnostic" として開いたときの引き継ぎを受け取る。
/// 引き継ぎは共通ログインの HandoffLoginResolver で一度だけ引き換える。
/// 無い・断られたときは Current が null のまま：印ファイルは書かず、「質問」も置かない。
/// </summary>
public static class BrilevioHandoffReceiver
{
    public const string AppId = "brilevio.pc-diagnostic";

    /// <summary>引き継ぎで入った利用者。</summary>
    public sealed record Handoff(ResolvedLogin Login)
    {
        /// <summary>中央の利用者 ID。中央の会期が渡されなかったときは null。</summary>
        public Guid? UserId => Login.CentralSession?.UserId;
    }

    public static Handoff? Current { get; private set; }

    public static void InitializeFromStartup(string[] args)
    {
        InitializeFromStartup(args, NwsPaths.AuthFolder, null);
        ImproveButtons.ReleaseFor = QuestionSenderFor(Current?.Login.CentralSession, NwsSettings.ServerUrlFromLauncher());
    }

    internal static void InitializeFromStartup(string[] args, string authFolder, string? localFolder) =>
        Current = HandoffLoginResolver.Resolve(args, AppId, authFolder, localFolder) is { } login ? new Handoff(login) : null;

    /// <summary>使える中央の会期とサーバーの住所があるときだけ、質問の送り先を返す。</summary>
    internal static Func<string, (ReleaseImproveIdentity Identity, IReleaseImprovePort Port)?>? QuestionSenderFor(
        CentralSessionContext? central, string? serverUrl)
    {
        if (central is null || string.IsNullOrWhiteSpace(serverUrl) || !central.IsUsable(DateTimeOffset.UtcNow)) return null;
        var port = new A00ImprovePort(new A00ImproveSession(
            serverUrl, central.SessionHandle, central.TenantId, central.UserId, central.DeviceId),
            BrilevioQuestionClient.AppName, AppVersionInfo.DisplayVersion);
        var product = DesktopLoginContract.AppCodeOf(AppId);
        return screen => (new ReleaseImproveIdentity(central.TenantId, central.UserId, product,
            string.IsNullOrWhiteSpace(screen) ? "画面" : screen), port);
    }
}
