/*
 * Guards manual sending of a case's reply draft in two steps. Preview checks the case version and
 * draft, builds the outgoing preview and returns a random token tied to the case, version, preview
 * fingerprint and prompt stamp. Send, reached through Execute, redeems that token once and only
 * then sends. A JSON file of operation ids and "case:" markers is reloaded under an in-process
 * lock plus an exclusive lock file; it blocks replays and a second send of the same case. Grants
 * live only in memory, so tokens do not survive a restart.
 */
using LandeRia.Storage;

namespace PrineRel;

public sealed class ManualSendService
{
    private readonly CustomerPromptStore? prompts;
    private readonly string actor;
    private readonly CaseStore cases;
    private readonly IMailAdapter adapter;
    private readonly Func<bool> isAuthorized;
    private readonly string operationsPath;
    /// <summary>
    /// Operation ids already handled, plus one "case:"+caseId entry per sent case; mirrors the file
    /// at operationsPath and is refreshed from it before every check.
    /// </summary>
    private readonly HashSet<string> operations;
    private readonly object gate = new();
    /// <summary>
    /// Pending confirmations keyed by token; a matching grant is removed when it is redeemed,
    /// whether or not it has expired.
    /// </summary>
    private readonly Dictionary<string, Grant> grants = new(StringComparer.Ordinal);
    private sealed record Grant(string CaseId, string Version, string Fingerprint, DateTimeOffset ExpiresAt, string PromptStamp);

    public ManualSendService(CaseStore cases, IMailAdapter adapter, Func<bool> isAuthorized,
        string operationsPath, CustomerPromptStore? prompts = null, string actor = "")
    {
        this.prompts = prompts; this.actor = actor;
        this.cases = cases; this.adapter = adapter; this.isAuthorized = isAuthorized; this.operationsPath = operationsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(operationsPath)!);
        // Loads any existing record so that earlier sends stay blocked after a restart; a missing
        // file starts empty.
        operations = File.Exists(operationsPath)
            ? System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(operationsPath)) ?? new(StringComparer.Ordinal)
            : new(StringComparer.Ordinal);
    }

    public ManualSendConfirmation Preview(string caseId, string version)
    {
        EnsureAuthorized();
        // version is the case's UpdatedAtUtc as the caller saw it; any edit since then makes this
        // ordinal comparison fail.
        var item = cases.All().SingleOrDefault(x => x.CaseId == caseId) ?? throw new KeyNotFoundException(caseId);
        if (!string.Equals(item.UpdatedAtUtc, version, StringComparison.Ordinal))
            throw new DraftConflictException("返信案が更新されています。画面を開き直してください。");
        if (item.SentMessageId is not null || string.IsNullOrWhiteSpace(item.Draft))
            throw new InvalidOperationException("未送信の返信案を確認できません。");
        // A "case:" marker means an earlier send reached the recording step, so a new preview is
        // refused and the user is sent to check the sent folder instead of resending.
        lock (gate)
            using (LockFile())
            {
                ReloadOperations();
                if (operations.Contains("case:" + caseId))
                    throw new InvalidOperationException("この案件の送信結果が未確認です。再送せずOutlookの送信済みを確認してください。");
            }
        CaseStore.Guard(item.Draft);
        var preview = adapter.PreviewReply(item, item.Draft);
        if (!preview.AllRecipients().Any()) throw new InvalidOperationException("送信先がありません。");
        // 64 hex characters from 32 random bytes; the grant expires two minutes after the preview.
        var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow.AddMinutes(2);
        // The stamp captures the current prompt so Send can refuse if it changed between preview
        // and send.
        var stamp = WithPrompt(item, p => p);
        lock (gate) grants[token] = new Grant(caseId, version, preview.Fingerprint, expires, stamp);
        return new(token, caseId, version, expires.ToString("O"), preview, item.Cc ?? "");
    }

    private void EnsureAuthorized()
    {
        if (!isAuthorized()) throw new InvalidOperationException("共通ログインの利用権を確認できません。開き直してください。");
    }

    /// <summary>
    /// Runs action with a stamp: "no-partner" for cases without a partner, otherwise JSON of the
    /// actor, partner id and the current prompt from WithCurrent. A partner case with no prompt
    /// store or no actor is refused, and a JsonException is turned into InvalidOperationException.
    /// </summary>
    private T WithPrompt<T>(MailCase item, Func<string, T> action)
    {
        if (string.IsNullOrEmpty(item.PartnerId)) return action("no-partner");
        if (prompts is null || string.IsNullOrWhiteSpace(actor))
            throw new InvalidOperationException("本人の指示を確認できないため送信を止めました。");
        try
        {
            return prompts.WithCurrent(actor, item.PartnerId,
                p => action(System.Text.Json.JsonSerializer.Serialize(new { actor, partnerId = item.PartnerId, prompt = p })));
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidOperationException("本人の指示を読めないため送信を止めました。", ex);
        }
    }

    /// <summary>
    /// Sends the confirmed reply through Send and records it on the case. A replayed operation that
    /// is already recorded returns the case as it stands and sends nothing.
    /// </summary>
    public MailCase Execute(string caseId, ConfirmedSendRequest request, Func<MailCase, OutboundMailPreview, bool> allowRecipients)
    {
        EnsureAuthorized();
        if (string.IsNullOrWhiteSpace(request.OperationId) || string.IsNullOrWhiteSpace(request.ConfirmationToken))
            throw new InvalidDataException("送信確認と操作IDを指定してください。");
        var item = cases.All().SingleOrDefault(x => x.CaseId == caseId) ?? throw new KeyNotFoundException(caseId);
        lock (gate)
            using (LockFile())
            {
                ReloadOperations();
                // A replayed operation id returns the case unchanged without sending.
                if (operations.Contains(request.OperationId)) return item;
            }
        if (string.IsNullOrWhiteSpace(item.Draft)) throw new InvalidOperationException("未送信の返信案を確認できません。");
        // The case file is not held while Send runs; SendApproved then checks the version again and
        // records the sent id.
        var sent = Send(request.ConfirmationToken, request.OperationId, caseId, request.ExpectedVersion,
            adapter.PreviewReply(item, item.Draft), allowRecipients);
        return cases.SendApproved(caseId, request.ExpectedVersion, _ => sent);
    }

    public string Send(string token, string requestId, string caseId, string version, OutboundMailPreview approved,
        Func<MailCase, OutboundMailPreview, bool>? allowRecipients = null)
    {
        if (allowRecipients is null)
            throw new InvalidOperationException("宛先を変更できませんでした。最新の送信前確認をやり直してください。");
        var request = new ConfirmedSendRequest(token, requestId, version);
        // All checks, the record write and the send itself run inside both locks, so two callers
        // cannot redeem tokens or send for the same case at the same time.
        lock (gate)
        using (LockFile())
        {
            ReloadOperations();
            // A repeated request id returns the looked-up message id, or the fixed id if the
            // lookup finds none, and sends nothing.
            if (operations.Contains(request.OperationId))
                return adapter.LookupSentMessageId(request.FixedMessageId) ?? request.FixedMessageId;
            if (operations.Contains("case:" + caseId))
                throw new InvalidOperationException("この案件の送信結果が未確認です。再送せずOutlookの送信済みを確認してください。");
            // A token that doesn't match the case, version or fingerprint stays in place; only a
            // matching one is consumed.
            if (!grants.TryGetValue(token, out var grant) ||
                grant.CaseId != caseId || grant.Version != version || grant.Fingerprint != approved.Fingerprint)
                throw new InvalidOperationException("送信前確認をやり直してください。");
            grants.Remove(token);
            // The grant is removed before the expiry check, so an expired token cannot be retried.
            if (grant.ExpiresAt < DateTimeOffset.UtcNow)
                throw new InvalidOperationException("確認から時間が経ちました。最新の送信前確認からやり直してください。");
            var item = cases.All().SingleOrDefault(x => x.CaseId == caseId) ?? throw new KeyNotFoundException(caseId);
            if (!string.Equals(item.UpdatedAtUtc, version, StringComparison.Ordinal))
                throw new DraftConflictException("返信案が更新されています。画面を開き直してください。");
            if (item.SentMessageId is not null || string.IsNullOrWhiteSpace(item.Draft))
                throw new InvalidOperationException("未送信の返信案を確認できません。");
            bool operationRecorded = false;
            try
            {
                return WithPrompt(item, stamp =>
                {
                    if (stamp != grant.PromptStamp)
                        throw new InvalidOperationException("本人の指示が変わりました。送信前確認からやり直してください。");
                    EnsureAuthorized();
                    var current = adapter.PreviewReply(item, item.Draft);
                    if (current.Fingerprint != grant.Fingerprint || !allowRecipients(item, current))
                        throw new InvalidOperationException("宛先または本文を確認できません。送信を止めました。");
                    // Both entries reach disk before the adapter sends. If the send then fails,
                    // the case stays blocked rather than risking a second delivery. The record
                    // goes to a temp file first and is then moved into place by
                    // LocalFileGate.Replace.
                    operations.Add(request.OperationId);
                    operations.Add("case:" + caseId);
                    var temp = operationsPath + ".tmp";
                    File.WriteAllText(temp, System.Text.Json.JsonSerializer.Serialize(operations), new System.Text.UTF8Encoding(false));
                    LocalFileGate.Replace(temp, operationsPath);
                    operationRecorded = true;
                    return adapter.SendReplyApproved(item, item.Draft, grant.Fingerprint);
                });
            }
            catch (Exception ex) when (operationRecorded && ex is not InvalidOperationException)
            {
                throw new InvalidOperationException("送信結果を確認できませんでした。再送を止めました。必要ならOutlookの送信済みを確認してください。", ex);
            }
        }
    }

    /// <summary>
    /// Rebuilds the set from disk so that entries written by other instances or processes are seen.
    /// </summary>
    private void ReloadOperations()
    {
        operations.Clear();
        if (File.Exists(operationsPath))
            operations.UnionWith(System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(operationsPath)) ?? []);
    }

    /// <summary>
    /// Holds the lock file with FileShare.None. It makes up to 20 attempts 50 ms apart, and on the
    /// last attempt the IOException propagates. Callers release the lock by disposing the stream.
    /// </summary>
    private FileStream LockFile()
    {
        for (var attempt = 0; attempt < 20; attempt++)
        {
            try { return new FileStream(operationsPath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (attempt < 19) { Thread.Sleep(50); }
        }
        throw new IOException("送信記録を確認できません。送信を止めました。");
    }
}
