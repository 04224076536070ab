/*
 * Guards a two-step send of a new mail. Preview checks authorization, the draft version, pending
 * send records and the recipients, then issues a random token valid for two minutes, bound to the
 * draft, its version and the preview fingerprint. Execute spends that token and repeats the checks
 * while holding the locks. It records the operation id, the draft and the fingerprint in a JSON
 * file, and only then asks the adapter to send. The operation set is shared state that is reloaded
 * from disk under both an in-process lock and an exclusive lock file, so separate processes see
 * each other's records.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrineRel;

public sealed record ManualNewSendConfirmation(
    string ConfirmationToken,
    string DraftId,
    string ExpectedVersion,
    string ExpiresAtUtc,
    OutboundMailPreview Preview,
    bool IsPeerTest,
    string PartnerId);

public sealed record ConfirmedNewSendRequest(
    string ConfirmationToken,
    string OperationId,
    string ExpectedVersion);

public sealed class ManualNewSendService
{
    private readonly NewMailStore drafts;
    private readonly IMailAdapter adapter;
    private readonly Func<bool> isAuthorized;
    private readonly string operationsPath;
    /// <summary>
    /// Holds three kinds of entry: plain operation ids, "draft:"-prefixed draft ids and
    /// "fingerprint:"-prefixed preview fingerprints. It mirrors the file and is reloaded before
    /// each check.
    /// </summary>
    private readonly HashSet<string> operations;
    private readonly object gate = new();
    /// <summary>
    /// Kept only in memory, so tokens are not shared between processes and do not survive a
    /// restart.
    /// </summary>
    private readonly Dictionary<string,Grant> grants = new(StringComparer.Ordinal);

    public ManualNewSendService(
        NewMailStore drafts,
        IMailAdapter adapter,
        Func<bool> isAuthorized,
        string operationsPath)
    {
        this.drafts = drafts;
        this.adapter = adapter;
        this.isAuthorized = isAuthorized;
        this.operationsPath = operationsPath;
        Directory.CreateDirectory(Path.GetDirectoryName(operationsPath)!);
        // A missing file starts an empty set, and so does a file that holds JSON null.
        operations = File.Exists(operationsPath)
            ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(operationsPath)) ?? new HashSet<string>(StringComparer.Ordinal)
            : new HashSet<string>(StringComparer.Ordinal);
    }

    public ManualNewSendConfirmation Preview(
        string draftId,
        string version,
        Func<NewMailDraft, OutboundMailPreview, bool> allowRecipients)
    {
        EnsureAuthorized();
        var draft = drafts.All().SingleOrDefault(x => x.DraftId == draftId)
            ?? throw new KeyNotFoundException(draftId);
        // The version is the draft's UpdatedAtUtc text, and a draft that has a receipt has already
        // gone through a send.
        if(draft.UpdatedAtUtc != version || draft.Receipt is not null)
            throw new DraftConflictException("下書きが更新済みか、すでに送信操作が行われています。");
        lock(gate)
        {
            using var _ = LockFile();
            ReloadOperations();
            // A "draft:" entry means Execute recorded a send whose outcome may be unknown, so no
            // new preview is offered.
            if(operations.Contains("draft:"+draftId))
                throw new InvalidOperationException("この新規メールの送信結果が未確認です。再送しません。");
        }
        CaseStore.Guard(draft.Body);
        var preview = adapter.PreviewNew(draft.To,draft.Cc,draft.Bcc,draft.Subject,draft.Body);
        lock(gate)
        {
            using var _ = LockFile();
            ReloadOperations();
            // Matches on recipients and content, so an identical mail from a different draft is
            // blocked too.
            if(operations.Contains("fingerprint:"+preview.Fingerprint))
                throw new InvalidOperationException("同じ宛先と内容のメールは送信操作済みです。再送せずOutlookの送信済みを確認してください。");
        }
        // A false result stops here, before any token exists.
        if(!allowRecipients(draft,preview))
            throw new InvalidOperationException("宛先全員を、取引先の担当者か、同じ会社の社員として確認できません。送信を止めました。");
        // 32 random bytes give a 64-character hex token. A grant issued at 10:00:00 expires at
        // 10:02:00 and is returned in round-trip "O" format.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow.AddMinutes(2);
        lock(gate)
            grants[token] = new Grant(draftId,version,preview.Fingerprint,expires);
        return new ManualNewSendConfirmation(
            token,draftId,version,expires.ToString("O"),preview,
            draft.IsPeerTest,draft.PartnerId);
    }

    /// <summary>
    /// Sends a previewed new mail once: the grant is spent, the draft and its recipients are checked
    /// again, the operation is recorded, and only then the adapter sends. A replayed operation that is
    /// already recorded returns the draft as it stands.
    /// </summary>
    public NewMailDraft Execute(
        string draftId,
        ConfirmedNewSendRequest request,
        Func<NewMailDraft, OutboundMailPreview, bool> allowRecipients)
    {
        EnsureAuthorized();
        if(string.IsNullOrWhiteSpace(request.OperationId)||string.IsNullOrWhiteSpace(request.ConfirmationToken))
            throw new InvalidDataException("送信確認と操作IDを指定してください。");
        Grant? grant;
        lock(gate)
        {
            using var _ = LockFile();
            ReloadOperations();
            // A replayed operation id returns the current draft without sending. It is checked
            // before the grant, so a retry needs no token.
            if(operations.Contains(request.OperationId))
                return drafts.All().SingleOrDefault(x => x.DraftId == draftId) ?? throw new KeyNotFoundException(draftId);
            if(operations.Contains("draft:"+draftId))
                throw new InvalidOperationException("この新規メールの送信結果が未確認です。再送しません。");
            // The grant is spent before any other check, so a token gets one attempt only.
            if(!grants.Remove(request.ConfirmationToken,out grant)||grant.DraftId!=draftId||grant.Version!=request.ExpectedVersion)
                throw new InvalidOperationException("送信前確認をやり直してください。");
            // Checked after the removal, so an expired token is consumed as well.
            if(grant.ExpiresAt<DateTimeOffset.UtcNow)
                throw new InvalidOperationException("確認から時間が経ちました。最新の送信前確認からやり直してください。");
            var draft = drafts.All().SingleOrDefault(x => x.DraftId == draftId) ?? throw new KeyNotFoundException(draftId);
            if(draft.UpdatedAtUtc!=request.ExpectedVersion||draft.Receipt is not null)
                throw new DraftConflictException("下書きが更新済みか、すでに送信操作が行われています。");
            CaseStore.Guard(draft.Body);
            // Recomputed under the lock: any change to recipients or content since Preview alters
            // the fingerprint and stops the send.
            var current = adapter.PreviewNew(draft.To,draft.Cc,draft.Bcc,draft.Subject,draft.Body);
            if(current.Fingerprint!=grant.Fingerprint||!allowRecipients(draft,current))
                throw new InvalidOperationException("宛先または本文を確認できません。送信を止めました。");
            if(operations.Contains("fingerprint:"+current.Fingerprint))
                throw new InvalidOperationException("同じ宛先と内容のメールは送信操作済みです。再送せずOutlookの送信済みを確認してください。");
            // Recorded before the adapter is called, so a send whose outcome is lost is never repeated.
            operations.Add(request.OperationId);
            operations.Add("draft:"+draftId);
            operations.Add("fingerprint:"+current.Fingerprint);
            // Writing to a temp file and then moving it over the original replaces the record in
            // one step.
            var temp = operationsPath+".tmp";
            File.WriteAllText(temp,JsonSerializer.Serialize(operations),new System.Text.UTF8Encoding(false));
            File.Move(temp,operationsPath,true);
        }
        try
        {
            // Runs outside the lock. The records stay in place whether the send succeeds or fails.
            return drafts.SendApproved(draftId,request.ExpectedVersion,
                d => adapter.SendNewApproved(d.To,d.Cc,d.Bcc,d.Subject,d.Body,grant.Fingerprint));
        }
        catch(Exception ex) when(ex is not InvalidOperationException)
        {
            // Other failures are wrapped. Because the draft record remains, any later attempt for
            // this draft is refused.
            throw new InvalidOperationException("送信結果を確認できませんでした。再送を止めました。必要ならOutlookの送信済みを確認してください。",ex);
        }
    }

    private void EnsureAuthorized()
    {
        if(!isAuthorized()) throw new InvalidOperationException("共通ログインの利用権を確認できません。開き直してください。");
    }

    private void ReloadOperations()
    {
        // Clearing first drops entries that another process has removed from the file.
        operations.Clear();
        if(File.Exists(operationsPath))
            operations.UnionWith(JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(operationsPath))??[]);
    }

    private FileStream LockFile()
    {
        // Up to 20 attempts 50 ms apart, about one second. On the twentieth failure the
        // IOException itself propagates.
        for(var attempt = 0; attempt < 20; attempt++)
        {
            // FileShare.None makes the open exclusive, and disposing the stream at the end of the
            // using scope releases it.
            try { return new FileStream(operationsPath+".lock",FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
            catch(IOException) when(attempt < 19) { Thread.Sleep(50); }
        }
        throw new IOException("送信記録を確認できません。送信を止めました。");
    }

    private sealed record Grant(
        string DraftId,
        string Version,
        string Fingerprint,
        DateTimeOffset ExpiresAt);
}
