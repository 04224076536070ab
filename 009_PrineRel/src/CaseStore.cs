/*
 * Keeps mail cases as a JSON list in one file, with a second JSON file beside it acting as a trash
 * bin for deleted cases. Every public operation takes the in-process lock and the LocalFileGate
 * handle, loads the whole list, changes it and writes it all back through a temporary file, so
 * each call is a full read-modify-write. A case's UpdatedAtUtc string doubles as its version:
 * callers pass back the value they last saw, and edits, partner selection, sending and deletion
 * throw when a passed value no longer matches. Once SentMessageId is set, Draft, DraftFromAi,
 * SelectPartner and ScheduleTestAutoReply refuse to change the case.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using LandeRia.Storage;

namespace PrineRel;

public sealed class CaseStore
{
    /// <summary>
    /// Shared serializer settings, giving indented output for both the case file and the trash
    /// file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string path;
    /// <summary>
    /// Serializes callers within this process; each method also holds the LocalFileGate handle for
    /// the same path while it reads and writes.
    /// </summary>
    private readonly object gate = new();
    public CaseStore(string path)
    {
        // Creates the parent folder up front so the first Save can write its temporary file; the
        // list file itself appears only on the first Save.
        this.path = path; Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }
    public IReadOnlyList<MailCase> All()
    {
        lock (gate) { using var _ = LocalFileGate.Acquire(path); return Load(); }
    }
    /// <summary>
    /// Registers an incoming mail as a new case in state "received", or returns the known case with
    /// false when the message ID is already in the live list or in the trash, so a deleted mail is
    /// not imported again.
    /// </summary>
    public OperationResult Import(IncomingMail mail, bool isPeerTest = false, string? partnerId = null, string? branchId = null, string? contactId = null)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var all = Load();
            // SingleOrDefault assumes message IDs are unique in the file; Import and Restore both
            // check before adding a case.
            var existing = all.SingleOrDefault(x => x.MessageId == mail.MessageId);
            if (existing is not null) return new(false, existing);
            var trashed = LoadTrash().FirstOrDefault(x => x.Case.MessageId == mail.MessageId);
            if (trashed is not null) return new(false, trashed.Case);
            // The case ID is derived from the message ID, so the same message always maps to the
            // same case ID; the current time is stored as a round-trip ("O") string.
            var created = new MailCase(
                Id("case", mail.MessageId), mail.MessageId, mail.ConversationId, mail.From, mail.Subject,
                mail.Body, "received", null, null, DateTimeOffset.UtcNow.ToString("O"), null, null, null, null,
                null,
                mail.To, mail.Cc, partnerId, branchId, contactId, isPeerTest);
            all.Add(created); Save(all); return new(true, created);
        }
    }
    /// <summary>
    /// Stores a hand-edited reply and marks the case "drafted"; the version check is skipped when
    /// expectedVersion is null.
    /// </summary>
    public MailCase Draft(string caseId, string body, string? expectedVersion = null)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var all = Load();
            int index = all.FindIndex(x => x.CaseId == caseId);
            if (index < 0) throw new KeyNotFoundException(caseId);
            var current = all[index];
            // UpdatedAtUtc is compared ordinally as the version token; every write sets it to a
            // fresh timestamp, so any save in between makes the caller's copy stale.
            if (expectedVersion is not null && !string.Equals(current.UpdatedAtUtc, expectedVersion, StringComparison.Ordinal))
                throw new DraftConflictException("返信案が他の人に更新されています。最新内容を確認してから保存してください。");
            if (current.SentMessageId is not null) throw new InvalidOperationException("送信操作済みの案件は返信案を変更できません。");
            all[index] = current with { Draft = body, State = "drafted", UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O") };
            Save(all); return all[index];
        }
    }
    /// <summary>
    /// Same checks as Draft, but also flags the draft as AI-made and records the prompt's version
    /// and save time plus the partner the case had at that moment.
    /// </summary>
    public MailCase DraftFromAi(string caseId, string body, string expectedVersion, CustomerPrompt usedPrompt)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var all = Load();
            int index = all.FindIndex(x => x.CaseId == caseId);
            if (index < 0) throw new KeyNotFoundException(caseId);
            var current = all[index];
            if (expectedVersion is not null && !string.Equals(current.UpdatedAtUtc, expectedVersion, StringComparison.Ordinal))
                throw new DraftConflictException("返信案が他の人に更新されています。最新内容を確認してから保存してください。");
            if (current.SentMessageId is not null) throw new InvalidOperationException("送信操作済みの案件は返信案を変更できません。");
            all[index] = current with
            { Draft = body, State = "drafted", UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O"), DraftByAi = true, DraftPromptVersion = usedPrompt?.Version, DraftPromptSavedAtUtc = usedPrompt?.UpdatedAtUtc, DraftPromptPartnerId = current.PartnerId };
            Save(all); return all[index];
        }
    }
    /// <summary>
    /// Update supplies the lock, lookup and save; unlike Draft, the version is mandatory here.
    /// </summary>
    public MailCase SelectPartner(string caseId, string partnerId, string branchId, string contactId, string expectedVersion)
        => Update(caseId, current =>
        {
            if (!string.Equals(current.UpdatedAtUtc, expectedVersion, StringComparison.Ordinal))
                throw new DraftConflictException("案件が更新されています。開き直して相手を選び直してください。");
            if (current.SentMessageId is not null) throw new InvalidOperationException("送信済みの案件は相手を変更できません。");
            return current with { PartnerId = partnerId, BranchId = branchId, ContactId = contactId, UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O") };
        });
    /// <summary>
    /// Sends the draft through the adapter and records the returned message ID. An already sent
    /// case is returned unchanged instead of being sent again; this comes after the version check,
    /// so a stale version still throws.
    /// </summary>
    public MailCase Send(string caseId, IMailAdapter adapter, string? expectedVersion = null)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var all = Load();
            int index = all.FindIndex(x => x.CaseId == caseId);
            if (index < 0) throw new KeyNotFoundException(caseId);
            var current = all[index];
            if (expectedVersion is not null && !string.Equals(current.UpdatedAtUtc, expectedVersion, StringComparison.Ordinal))
                throw new InvalidOperationException("返信案が更新されています。最新内容を確認してから、もう一度送信してください。");
            if (current.SentMessageId is not null) return current;
            if (string.IsNullOrWhiteSpace(current.Draft)) throw new InvalidOperationException("返信案がありません。");
            // The phrase check runs before the adapter is called, so a blocked draft is not sent
            // and the case stays unchanged.
            Guard(current.Draft);
            // The send happens while the lock and file handle are held; if it throws, nothing is
            // saved.
            string sent = adapter.SendReply(current, current.Draft);
            all[index] = current with { SentMessageId = sent, State = "sent", UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O") };
            Save(all); return all[index];
        }
    }
    /// <summary>
    /// Stricter variant of Send: the version is required, and an already sent case throws instead
    /// of being returned.
    /// </summary>
    public MailCase SendApproved(string caseId, string expectedVersion, Func<MailCase, string> send)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var all = Load();
            int index = all.FindIndex(x => x.CaseId == caseId);
            if (index < 0) throw new KeyNotFoundException(caseId);
            var current = all[index];
            if (!string.Equals(current.UpdatedAtUtc, expectedVersion, StringComparison.Ordinal))
                throw new DraftConflictException("返信案が更新されています。送信前確認からやり直してください。");
            if (current.SentMessageId is not null)
                throw new InvalidOperationException("このメールの送信操作はすでに行われています。再送しません。");
            if (string.IsNullOrWhiteSpace(current.Draft)) throw new InvalidDataException("返信案がありません。");
            Guard(current.Draft);
            string sent = send(current);
            // A returned ID starting with "outlook-status-unknown" stores the case as
            // "send-status-unknown" rather than "sent"; the ID is still kept, so the case cannot
            // be sent a second time.
            all[index] = current with
            {
                SentMessageId = sent,
                State = sent.StartsWith("outlook-status-unknown", StringComparison.Ordinal)
                    ? "send-status-unknown"
                    : "sent",
                UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O")
            };
            Save(all); return all[index];
        }
    }
    /// <summary>
    /// Schedules a test auto-reply due one minute from now and clears any earlier failure text.
    /// </summary>
    public MailCase ScheduleTestAutoReply(string caseId) => Update(caseId, x =>
    {
        if (x.SentMessageId is not null) throw new InvalidOperationException("返信済みのメールはテストできません。");
        return x with { State = "auto-reply-scheduled", AutoReplyMode = "test", AutoReplyDueAtUtc = DateTimeOffset.UtcNow.AddMinutes(1).ToString("O"), AutoReplyFailure = null, UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O") };
    });
    /// <summary>
    /// Returns unsent cases ready for an auto-reply: test cases whose due time has passed, and,
    /// only when settings are enabled, cases still "received" whose UpdatedAtUtc plus DelayMinutes
    /// has passed. With DelayMinutes 10, a case last updated at T is due from T+10 minutes, and any
    /// later update restarts that wait. Unparsable timestamps leave the case out.
    /// </summary>
    public IReadOnlyList<MailCase> AutoReplyDue(DateTimeOffset now, AutoReplySettings settings)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            return Load().Where(x => x.SentMessageId is null && ((x.AutoReplyMode == "test" && x.State == "auto-reply-scheduled" &&
                DateTimeOffset.TryParse(x.AutoReplyDueAtUtc, out var due) && due <= now) ||
                (settings.Enabled && x.State == "received" &&
                    DateTimeOffset.TryParse(x.UpdatedAtUtc, out var at) && at.AddMinutes(settings.DelayMinutes) <= now))).ToArray();
        }
    }

    /// <summary>
    /// Takes the case out of both auto-reply paths, since AutoReplyDue only picks "received" or
    /// "auto-reply-scheduled" cases.
    /// </summary>
    public MailCase RecordAutoReplyFailure(string caseId, string reason) =>
        Update(caseId, x => x with { State = "auto-reply-failed", AutoReplyFailure = reason, UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O") });
    /// <summary>
    /// Stores the notification's message ID and failure text together, overwriting earlier values.
    /// </summary>
    public MailCase RecordNotification(string caseId, string messageId, string failure) =>
        Update(caseId, x => x with { NotificationMessageId = messageId, NotificationFailure = failure, UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O") });
    /// <summary>
    /// Throws on the first phrase from the fixed list found in the text. Whitespace, including line
    /// breaks, is removed before matching, so a phrase split by a space or newline is still caught;
    /// matching is ordinal.
    /// </summary>
    public static void Guard(string text)
    {
        var banned = new[] { "仕入単価", "原価", "掛率", "下請", "社外秘" };
        string comparable = string.Concat(text.Where(c => !char.IsWhiteSpace(c)));
        if (banned.FirstOrDefault(comparable.Contains) is { } phrase)
            throw new InvalidOperationException("送信できません。機密語「" + phrase + "」を確認してください。");
    }
    /// <summary>
    /// Shared read-modify-write for single-case edits; the delegate may throw to abort, and then
    /// nothing is saved.
    /// </summary>
    private MailCase Update(string caseId, Func<MailCase, MailCase> change)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var all = Load();
            int index = all.FindIndex(x => x.CaseId == caseId);
            if (index < 0) throw new KeyNotFoundException(caseId);
            all[index] = change(all[index]); Save(all); return all[index];
        }
    }
    /// <summary>
    /// The trash file sits next to the case file under a fixed suffix.
    /// </summary>
    private string TrashPath => path + ".一時保存.json";
    private List<TrashedCase> LoadTrash() =>
        !File.Exists(TrashPath) ? [] :
        JsonSerializer.Deserialize<List<TrashedCase>>(File.ReadAllText(TrashPath), Json) ?? [];
    private void SaveTrash(List<TrashedCase> trash)
    {
        string temp = TrashPath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(trash, Json), new UTF8Encoding(false));
        LocalFileGate.Replace(temp, TrashPath);
    }
    public sealed record TrashedCase(MailCase Case, string DeletedAtUtc);
    public IReadOnlyList<TrashedCase> Trash()
    {
        lock (gate) { using var _ = LocalFileGate.Acquire(path); return LoadTrash(); }
    }
    /// <summary>
    /// Moves a case into the trash, replacing any earlier trash entry with the same case ID. The
    /// trash is written before the live list, so a failure between the two writes leaves the case
    /// in both files rather than in neither.
    /// </summary>
    public void Delete(string caseId, string? expectedVersion)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var all = Load();
            int index = all.FindIndex(x => x.CaseId == caseId);
            if (index < 0) throw new KeyNotFoundException(caseId);
            if (expectedVersion is not null && !string.Equals(all[index].UpdatedAtUtc, expectedVersion, StringComparison.Ordinal))
                throw new DraftConflictException("このメールは更新されています。画面を開き直してから削除してください。");
            var trash = LoadTrash();
            trash.RemoveAll(x => x.Case.CaseId == caseId);
            trash.Add(new(all[index], DateTimeOffset.UtcNow.ToString("O")));
            SaveTrash(trash);
            all.RemoveAt(index);
            Save(all);
        }
    }
    /// <summary>
    /// Puts a trashed case back with a fresh UpdatedAtUtc, so versions held from before deletion
    /// are stale. If a case with the same message ID is already live, that one is kept and returned
    /// and the trashed copy is dropped.
    /// </summary>
    public MailCase Restore(string caseId)
    {
        lock (gate)
        {
            using var _ = LocalFileGate.Acquire(path);
            var trash = LoadTrash();
            var item = trash.FirstOrDefault(x => x.Case.CaseId == caseId) ?? throw new KeyNotFoundException(caseId);
            var all = Load();
            if (!all.Any(x => x.MessageId == item.Case.MessageId))
            {
                all.Add(item.Case with { UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O") });
                Save(all);
            }
            trash.Remove(item);
            SaveTrash(trash);
            return all.Single(x => x.MessageId == item.Case.MessageId);
        }
    }
    /// <summary>
    /// A missing file or a JSON null gives an empty list.
    /// </summary>
    private List<MailCase> Load() => File.Exists(path)
        ? JsonSerializer.Deserialize<List<MailCase>>(File.ReadAllText(path), Json) ?? []
        : [];
    /// <summary>
    /// Writes the full list to a sibling temporary file and swaps it in through
    /// LocalFileGate.Replace instead of overwriting the list file in place.
    /// </summary>
    private void Save(List<MailCase> all)
    {
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(all, Json), new UTF8Encoding(false));
        LocalFileGate.Replace(temp, path);
    }
    /// <summary>
    /// For example, prefix "case" yields "case-" followed by the first 16 lowercase hex digits of
    /// the SHA-256 of the UTF-8 value.
    /// </summary>
    private static string Id(string prefix, string value) => prefix + "-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant()[..16];
}
