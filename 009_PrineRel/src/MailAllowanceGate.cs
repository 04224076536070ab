using System.Text.Json;

namespace PrineRel;

/// <summary>
/// 使用料制限: the usage allowance of the customer-mail service. New mail and AI work (the start
/// routes, the sync worker, the quick reply) runs only while the allowance record says it may. A
/// missing, unreadable or lapsed record refuses; only a gate built unenforced (test launches)
/// allows without one.
/// </summary>
public sealed class MailAllowanceGate
{
    public enum Decision
    {
        Allowed,
        /// <summary>No readable allowance record, or one that has lapsed.</summary>
        NotConfirmed,
        /// <summary>The record says the allowance is used up.</summary>
        UsedUp,
    }

    public const string FileName = "mail-allowance.json";

    private readonly bool enforced;
    private readonly Func<string?> readRecord;
    private readonly Func<DateTimeOffset> now;

    /// <param name="enforced">false only for test launches, where no usage is charged.</param>
    /// <param name="readRecord">The allowance record's JSON text, or null when there is none.</param>
    /// <param name="now">The clock; null means the system clock.</param>
    public MailAllowanceGate(bool enforced, Func<string?> readRecord, Func<DateTimeOffset>? now)
    {
        this.enforced = enforced;
        this.readRecord = readRecord;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The gate of a real run: enforced, reading the record from this user's IXVOFEN folder. The
    /// environment is not read for it: no setting moves or passes the allowance.
    /// </summary>
    public static MailAllowanceGate ForProcess(Func<string, string?> environment, string localAppData)
    {
        var path = Path.Combine(localAppData, "IXVOFEN", "A09_AIメール", FileName);
        // No LocalApplicationData folder (an empty path) has no record: never one beside the working folder.
        return new MailAllowanceGate(true, () => Path.IsPathRooted(path) && File.Exists(path) ? File.ReadAllText(path) : null, null);
    }

    /// <summary>
    /// Read on every call. Allowed only for a record {"state":"allowed","validUntilUtc":…} whose
    /// time has not passed; "used-up" is UsedUp; anything else, or any read failure, NotConfirmed.
    /// </summary>
    public Decision Decide()
    {
        if (!enforced) return Decision.Allowed;
        try
        {
            var text = readRecord();
            if (string.IsNullOrWhiteSpace(text)) return Decision.NotConfirmed;
            var record = JsonSerializer.Deserialize<Record>(text, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (record?.State == "used-up") return Decision.UsedUp;
            return record?.State == "allowed" && record.ValidUntilUtc is { } until && now() < until
                ? Decision.Allowed
                : Decision.NotConfirmed;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return Decision.NotConfirmed;
        }
    }

    public bool MayStartNewWork() => Decide() == Decision.Allowed;

    public static string TextFor(Decision decision) => decision switch
    {
        Decision.Allowed => "",
        Decision.UsedUp => "AIメールの利用の上限に達したため、新しい取り込み・AI・送信を止めています。会社の管理者にご確認ください。",
        _ => "AIメールの利用料の確認ができないため、新しい取り込み・AI・送信を止めています。会社の管理者にご確認ください。",
    };

    /// <summary>
    /// The POST routes that start mail or AI work: imports, AI drafts and chat, the quick reply,
    /// send confirmations and sends, and the communication sync. Reading, saving drafts, deleting
    /// and settings are not start routes. Letter case is ignored, as routing ignores it.
    /// </summary>
    public static bool IsStartRoute(string method, string path)
    {
        if (!HttpMethods.IsPost(method)) return false;
        var p = path.TrimEnd('/').ToLowerInvariant();
        return p is "/api/import-eml" or "/api/imap/import" or "/api/ai-chat" or "/api/communications/sync"
            || p.StartsWith("/api/import/", StringComparison.Ordinal)
            || p.StartsWith("/api/outlook/", StringComparison.Ordinal)
            || (p.StartsWith("/api/cases/", StringComparison.Ordinal)
                && (p.EndsWith("/ai-draft", StringComparison.Ordinal) || p.EndsWith("/test-quick-reply", StringComparison.Ordinal)
                    || p.EndsWith("/send-confirmation", StringComparison.Ordinal) || p.EndsWith("/send", StringComparison.Ordinal)))
            || (p.StartsWith("/api/new-mail/drafts/", StringComparison.Ordinal)
                && (p.EndsWith("/send-confirmation", StringComparison.Ordinal) || p.EndsWith("/send", StringComparison.Ordinal)));
    }

    private sealed record Record(string? State, DateTimeOffset? ValidUntilUtc);
}
