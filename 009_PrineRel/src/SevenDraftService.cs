/*
 * Builds a reply draft for a mail case and never sends it. CreateWithPromptAsync checks the login,
 * looks up the partner's saved instruction, and joins the mail subject and body with that
 * instruction. It then reads the company policy through the gate, composes the request with the
 * factory, and asks the AI using the session handle. Every not-OK reply it returns has Kept
 * appended to its reason and comes back with the partner prompt that was used. CreateAsync drops
 * that prompt. CentralLoginAccessor holds the test flag and the login values fixed at
 * construction.
 */
namespace PrineRel;

// 返信案（Draft）を作る処理。案を作るだけで送信は行わない。
// 結果（本文/失敗理由）を呼び出し元へ渡すのが役目。
public sealed class SevenDraftService
{
    /// <summary>
    /// Appended to the reason of each failed reply so the caller's message says the draft was kept.
    /// </summary>
    public const string Kept = " 下書きは保持されています。";

    private readonly IxvoFenAsk ai;
    private readonly ScreenContextProvider contexts;
    private readonly CentralLoginAccessor login;
    private readonly SevenRequestFactory requestFactory;
    private readonly ICompanyPromptProvider companyPrompt;
    private readonly CustomerPromptStore customerPrompts;
    public const string DraftRole = "あなたは、社員が取引先へ送るメールの返信案を作る係です。宛先は決めず、送信もしません。返信案の本文だけを日本語で書いてください。取引先ごとの本人指示があれば、言葉づかいはそれに合わせてください。";

    public SevenDraftService(IxvoFenAsk ai, ScreenContextProvider contexts,
        CentralLoginAccessor login, SevenRequestFactory requestFactory,
        ICompanyPromptProvider companyPrompt, CustomerPromptStore customerPrompts)
    {
        this.ai = ai;
        this.contexts = contexts;
        this.login = login;
        this.requestFactory = requestFactory;
        this.companyPrompt = companyPrompt;
        this.customerPrompts = customerPrompts;
    }

    public async Task<ServerDraftReply> CreateAsync(
        MailCase item, string screenId, CancellationToken cancel)
    {
        return (await CreateWithPromptAsync(item, screenId, cancel)).Reply;
    }

    public async Task<(ServerDraftReply Reply, CustomerPrompt? UsedPrompt)> CreateWithPromptAsync(
        MailCase item, string screenId, CancellationToken cancel)
    {
        string screenContext = contexts.Read(screenId);
        CentralLoginValues? values = login.Values;
        // Outside test mode, missing login values stop the call before any prompt lookup or AI
        // request.
        if (values is null && !login.TestMode)
        {
            return (new ServerDraftReply(false, "", "NWSサーバー用の共通ログイン情報がありません。" + Kept), null);
        }
        // Test mode keys the saved partner prompts under the fixed user id, as the prompt routes do.
        string? userIdText = login.TestMode ? null : values?.UserId.ToString();
        // This fallback is reached in test mode, where the id is set to null, so test prompts are
        // looked up under this fixed id.
        if (userIdText is null)
        {
            userIdText = "TEST-ONLY-AI-MAIL-USER";
        }
        string selectedUserIdText = userIdText;
        // A case without a partner id never looks up a saved prompt.
        CustomerPrompt? prompt = item.PartnerId is null ? null : customerPrompts.Get(selectedUserIdText, item.PartnerId);
        string? personalPrompt = prompt?.Text;
        // A blank or whitespace-only instruction counts as absent, so it is neither appended nor
        // reported as the used prompt.
        if (string.IsNullOrWhiteSpace(personalPrompt))
        {
            prompt = null;
        }
        string userInput = "対象メール:\n" +
            "件名: " + item.Subject + "\n" +
            "本文: " + item.Body;
        if (!string.IsNullOrWhiteSpace(personalPrompt))
        {
            userInput += "\n\n取引先ごとの本人指示（会社方針より優先しない）:\n" + personalPrompt;
        }
        (bool ok, string companyPromptValue, string companyPromptReason) =
            await CompanyPromptGate.ReadAsync(companyPrompt, cancel);
        // A failure reading the company policy returns the gate's reason, still paired with the
        // partner prompt found above.
        if (!ok)
        {
            return (new ServerDraftReply(false, "", companyPromptReason + Kept), prompt);
        }

        string request;
        try
        {
            request = requestFactory.Compose(screenId, screenContext, userInput, companyPromptValue);
        }
        catch (Exception exception) when (exception is InvalidOperationException ||
                                          exception is InvalidDataException)
        {
            // Only these two exception types from Compose become failed replies; any other
            // exception reaches the caller.
            return (new ServerDraftReply(false, "", exception.Message + Kept), prompt);
        }
        // With no login values, which happens only in test mode, a fixed handle string is passed
        // instead.
        ServerDraftReply reply = await ai.AskAsync(
            values?.SessionHandle ?? "seven-local-test", DraftRole, request, cancel);
        // A successful reply keeps its text, but when the partner prompt file could not be read
        // its Reason is replaced with a notice that no instruction was used.
        if (reply.Ok && item.PartnerId is not null && customerPrompts.Unreadable)
        {
            reply = reply with { Reason = "取引先ごとの指示のファイルを読めません。今回は指示なしで返信案を作ります（ファイルは書き換えていません）。" };
        }
        // Kept is added only to failed replies; successful ones pass through unchanged.
        return (reply.Ok ? reply : reply with { Reason = reply.Reason + Kept }, prompt);
    }

}

public sealed record CentralLoginValues(
    string SessionHandle, Guid TenantId, Guid UserId,
    Guid DeviceId, long SessionGeneration, long DeviceGeneration);

public sealed class CentralLoginAccessor
{
    public CentralLoginAccessor(bool testMode, CentralLoginValues? values)
    {
        TestMode = testMode;
        Values = values;
    }
    public bool TestMode { get; }
    public CentralLoginValues? Values { get; }
}
