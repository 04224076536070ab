/*
 * Defines the mail case record and the mailbox contract the program uses to receive and send mail,
 * plus a synthetic mailbox that returns fabricated test data without network access. The
 * interface's required members cover single receive, reply, plain send and activity reads. Paged
 * reads, previews and approved sends default to throwing, so an adapter supports them only by
 * overriding them. Approved sends take two steps: the caller first gets a preview, then passes its
 * fingerprint back, and the send is refused if a recomputed preview's fingerprint differs.
 */
namespace PrineRel;

/// <summary>
/// Record equality compares every positional field, including the optional ones, so two cases with
/// the same ids still differ if any draft or notification field differs.
/// </summary>
public sealed record MailCase(string CaseId, string MessageId, string ConversationId, string From,
    string Subject, string Body, string State, string Draft, string SentMessageId,
    string UpdatedAtUtc, string? AutoReplyMode = null, string? AutoReplyDueAtUtc = null,
    string? AutoReplyFailure = null,
    string? NotificationMessageId = null, string? NotificationFailure = null,
    string? To = null, string? Cc = null, string? PartnerId = null, string? BranchId = null,
    string? ContactId = null, bool IsPeerTest = false,
    bool DraftByAi = false, int? DraftPromptVersion = null, string? DraftPromptSavedAtUtc = null,
    string? DraftPromptPartnerId = null);

public sealed record OperationResult(bool Created, MailCase Value);

public interface IMailAdapter
{
    string Kind { get; }

    void EnsureAvailable();

    IncomingMail Receive(string messageId);

    string SendReply(MailCase item, string body);

    string SendMessage(string to, string subject, string body);

    IReadOnlyList<MailActivity> ReadActivities(IReadOnlyCollection<string> emailAddresses,
        DateTimeOffset sinceUtc);

    /// <summary>
    /// These default bodies fail only when called, so an adapter without the feature still compiles
    /// and throws at run time.
    /// </summary>
    IReadOnlyList<IncomingMail> ReceiveFrom(string registeredAddress, int offset, int pageSize)
        => throw new InvalidOperationException("このメール箱では相手指定の受信に対応していません。");

    IReadOnlyList<MailHistoryItem> ReadHistory(string registeredAddress, int offset, int pageSize)
        => throw new InvalidOperationException("このメール箱では相手別履歴に対応していません。");

    OutboundMailPreview PreviewReply(MailCase item, string body)
        => throw new InvalidOperationException("このメール箱では送信前確認に対応していません。");

    /// <summary>
    /// Without an override, the approved path can never send, whatever fingerprint is given.
    /// </summary>
    string SendReplyApproved(MailCase item, string body, string fingerprint)
        => throw new InvalidOperationException("送信前確認がないため送信できません。");

    OutboundMailPreview PreviewNew(string to, string cc, string bcc, string subject, string body)
        => throw new InvalidOperationException("このメール箱では新規メールの送信前確認に対応していません。");

    string SendNewApproved(string to, string cc, string bcc, string subject, string body, string fingerprint)
        => throw new InvalidOperationException("送信前確認がないため新規メールを送れません。");

    /// <summary>
    /// The id of a message already sent under a fixed message id, or null when this mailbox cannot
    /// find one; the caller then keeps the fixed id. No adapter here stamps or searches sent mail by
    /// it, so every adapter answers null.
    /// </summary>
    string? LookupSentMessageId(string fixedMessageId) => null;
}

public sealed class SyntheticMailAdapter : IMailAdapter
{
    public string Kind => "synthetic";

    public void EnsureAvailable()
    {
    }

    public IncomingMail Receive(string messageId) => new(
        messageId,
        "conv-" + messageId,
        "customer@example.invalid",
        "見積のお願い",
        "部品Aの見積をお願いします。");

    /// <summary>
    /// Serves a fixed pool of indices 0 to 124, taking max(0, min(pageSize, 125 - offset)) of them.
    /// With offset 120 and pageSize 10 that gives 5 messages (120 to 124), and with offset 130 or a
    /// negative pageSize it gives an empty array. Every index divisible by 3 carries a Cc.
    /// </summary>
    public IReadOnlyList<IncomingMail> ReceiveFrom(string registeredAddress, int offset, int pageSize) =>
        Enumerable.Range(offset, Math.Max(0, Math.Min(pageSize, 125 - offset)))
            .Select(i => new IncomingMail(
                $"synthetic-partner-{SyntheticKey(registeredAddress)}-{i}",
                $"conv-synthetic-{SyntheticKey(registeredAddress)}-{i}",
                registeredAddress, $"TEST連絡 {i + 1}", "合成試験メールです。",
                "worker@example.invalid", i % 3 == 0 ? "cc@example.invalid" : null))
            .ToArray();

    /// <summary>
    /// Trims and lowercases the address before hashing, so differently cased forms of one address
    /// give the same ids. The result is the first 8 uppercase hex characters of the SHA-256 digest.
    /// </summary>
    private static string SyntheticKey(string address) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(address.Trim().ToLowerInvariant()))).Substring(0, 8);

    /// <summary>
    /// Produces 127 items: indices 0 to 124 are received from the address, 125 is sent to it, and
    /// 126 is a draft. Each timestamp is i minutes before the moment of the call, so values change
    /// between calls.
    /// </summary>
    public IReadOnlyList<MailHistoryItem> ReadHistory(string registeredAddress, int offset, int pageSize) =>
        Enumerable.Range(offset, Math.Max(0, Math.Min(pageSize, 127 - offset)))
            .Select(i => new MailHistoryItem(
                $"synthetic-history-{i}", i < 125 ? "received" : i == 125 ? "sent" : "draft",
                i < 125 ? registeredAddress : "worker@example.invalid",
                i < 125 ? "worker@example.invalid" : registeredAddress, "", "",
                $"TEST連絡 {i + 1}", "合成試験メールです。", DateTimeOffset.UtcNow.AddMinutes(-i).ToString("O")))
            .ToArray();

    /// <summary>
    /// Ignores the body; the id depends only on the message id, so sending one case twice returns
    /// the same id.
    /// </summary>
    public string SendReply(MailCase item, string body) => "sent-" + item.MessageId;

    public OutboundMailPreview PreviewReply(MailCase item, string body) =>
        OutboundMailPreview.Create(item.From, "", "", "Re: " + item.Subject, body);

    /// <summary>
    /// Rebuilds the preview from the current item and body and compares fingerprints ordinally, so
    /// a mismatch throws before any send.
    /// </summary>
    public string SendReplyApproved(MailCase item, string body, string fingerprint)
    {
        var p = PreviewReply(item, body);
        if (!string.Equals(p.Fingerprint, fingerprint, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("送信確認後に内容が変わりました。");
        }
        return SendReply(item, body);
    }

    /// <summary>
    /// Hashes to, subject and body joined with no separator, so identical inputs always give the
    /// same 16-character lowercase id.
    /// </summary>
    public string SendMessage(string to, string subject, string body) =>
        "notice-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(to + subject + body))).ToLowerInvariant()[..16];

    public OutboundMailPreview PreviewNew(string to, string cc, string bcc, string subject, string body) =>
        OutboundMailPreview.Create(to, cc, bcc, subject, body);

    /// <summary>
    /// Unlike the reply path, each successful call returns a fresh random id.
    /// </summary>
    public string SendNewApproved(string to, string cc, string bcc, string subject, string body, string fingerprint)
    {
        if (PreviewNew(to, cc, bcc, subject, body).Fingerprint != fingerprint)
        {
            throw new InvalidOperationException("送信確認後に内容が変わりました。");
        }
        return $"synthetic-new-{Guid.NewGuid():N}";
    }

    /// <summary>
    /// sinceUtc is not used. Each address yields one activity that alternates received and sent by
    /// position and is dated index days back.
    /// </summary>
    public IReadOnlyList<MailActivity> ReadActivities(IReadOnlyCollection<string> emailAddresses,
        DateTimeOffset sinceUtc) =>
        emailAddresses.Select((email, index) => new MailActivity(
            "synthetic-activity-" + index, email,
            index % 2 == 0 ? "received" : "sent", "連絡履歴TEST", "本人送信を含む履歴確認用です。",
            DateTimeOffset.UtcNow.AddDays(-index).ToString("O"), "synthetic")).ToArray();
}
