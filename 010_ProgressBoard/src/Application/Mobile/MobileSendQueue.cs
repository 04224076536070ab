/*
 * Turns schedules and discussion threads into JSON sync requests, stores them as files in a queue
 * folder, and later posts them one at a time through a function the caller supplies. Enqueue first
 * calls Split to cut the input into batches so that each batch carries at most 24 MiB of Base64
 * attachment text. It then has Body serialize each batch and writes it under its operation id.
 * SendAllAsync reads the queued files oldest first, swaps the queue timestamp for the session
 * handle, and moves each file to the sent or rejected folder depending on the reply. It stops at a
 * network failure or an unexpected status, and every file not yet handled stays queued. Both
 * public entry points do nothing when MobileSettingGate reports the mobile setting closed.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ProgressBoard.Application.Mobile;

/// <summary>モバイル送り出しキュー。
/// 同期の本文を組み立てて送り待ちへ積み、渡された関数で順に送る。</summary>
public static class MobileSendQueue
{
    /// <summary>
    /// Folder names under the mobile directory: queued files live in QueueFolder, and MoveTo
    /// relocates them to SentFolder or RejectedFolder after a send attempt.
    /// </summary>
    public const string QueueFolder = "送り待ち";
    public const string SentFolder = "送り済み";
    public const string RejectedFolder = "送れない";
    /// <summary>
    /// Relative path passed as the first argument to the post function for every queued file.
    /// </summary>
    public const string Endpoint = "api/v3/apps/project-management/mobile-sync";
    /// <summary>
    /// Split keeps only this many of the newest messages per thread, ordered by SentAtUtc.
    /// </summary>
    public const int MaxMessages = 10;
    /// <summary>
    /// Body cuts any message body longer than this many characters down to its first 2,000.
    /// </summary>
    public const int MaxBody = 2_000;
    /// <summary>
    /// Split drops the attachments of a message sent this long ago or earlier, measured from the
    /// nowUtc given to Enqueue.
    /// </summary>
    public static readonly TimeSpan AttachmentLife = TimeSpan.FromHours(24);
    /// <summary>
    /// Limit per attachment on its raw bytes; a larger attachment is dropped, not split.
    /// </summary>
    public const long MaxAttachmentBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Budget per batch for the Base64 length of attachments only; the rest of the JSON body is not
    /// counted against it.
    /// </summary>
    public const long MaxRequestAttachmentBytes = 24L * 1024 * 1024;

    /// <summary>同期に送る予定の1回分。</summary>
    public sealed record Occurrence(
        Guid OccurrenceId, Guid TargetUserId, string Day, string Start, string End,
        string Title, string Note, bool Cancelled);

    /// <summary>同期に送る予定の1件。ProjectOwned は案件工程が出所の予定かの印。</summary>
    public sealed record Schedule(
        Guid ScheduleId, int Revision, Guid CreatorUserId, bool Cancelled,
        IReadOnlyList<Occurrence> Occurrences, bool ProjectOwned = false);

    /// <summary>
    /// Data holds the raw bytes; Body writes them out as Base64 text.
    /// </summary>
    public sealed record Attachment(Guid AttachmentId, string FileName, byte[] Data);

    /// <summary>同期に送る発言1件。Attachments は添え物。</summary>
    public sealed record Message(Guid MessageId, Guid SenderUserId, string Body, DateTime SentAtUtc,
        IReadOnlyList<Attachment> Attachments);

    /// <summary>同期に送る談合1件。</summary>
    public sealed record Thread(
        string ThreadId, Guid ProjectId, int ModeEpoch, string Mode, string Title,
        Guid CreatorUserId, IReadOnlyList<Guid> Participants,
        string CustomerName, string DueDay, string Importance,
        IReadOnlyList<Message> Messages);

    /// <summary>1回の送りの結果。Code は MOBILE_OFF／NOTHING／DONE／STOPPED。</summary>
    public sealed record SendReport(int Sent, int Left, int Rejected, string Code, string? StoppedReason);

    /// <summary>
    /// The queue folder sits beside the sent and rejected folders, under the directory that
    /// MobilePendingImporter.A03MobileDir returns.
    /// </summary>
    private static string QueueDir(string placeRoot)
        => Path.Combine(MobilePendingImporter.A03MobileDir(placeRoot), QueueFolder);

    /// <summary>送り待ちに積む。ここでは送信はしない。
    /// 発言は談合ごとに新しいほうから MaxMessages 件までを積む。</summary>
    public static IReadOnlyList<string> Enqueue(
        string placeRoot, Guid tenantId, string operationId,
        IReadOnlyList<Schedule> schedules, IReadOnlyList<Thread> threads, DateTime nowUtc)
    {
        // モバイル設定が閉じていれば積まない。
        if (!MobileSettingGate.Evaluate(placeRoot, tenantId).Open)
        {
            // The gate is checked before the operation id, so a closed gate returns an empty list
            // even when the id is blank.
            return Array.Empty<string>();
        }

        // Once the gate is open, a null, empty or whitespace id throws ArgumentException before
        // anything is written.
        if (string.IsNullOrWhiteSpace(operationId))
        {
            throw new ArgumentException("operationId が要ります", nameof(operationId));
        }

        // 要求の上限（24 MB）に合わせて、送り待ちへ積む前にまとまりへ割る。
        List<(IReadOnlyList<Schedule> Schedules, IReadOnlyList<Thread> Threads)> batches =
            Split(schedules, threads, nowUtc);

        // Collects the operation id of each batch, including batches already on disk, so the
        // caller sees every id that now sits in the queue.
        List<string> guids = new();
        Directory.CreateDirectory(QueueDir(placeRoot));
        for (int i = 0; i < batches.Count; i++)
        {
            // The first batch keeps the given id and later batches get a suffix: for "op" and
            // three batches the ids are "op", "op-2" and "op-3".
            string opId = i == 0 ? operationId : $"{operationId}-{i + 1}";
            JsonObject body = Body(opId, batches[i].Schedules, batches[i].Threads);
            // 積んだ時刻。送る前に外す。
            body["queuedAtUtc"] = nowUtc.ToString("O", CultureInfo.InvariantCulture);

            string target = Path.Combine(QueueDir(placeRoot), Safe(opId) + ".json");
            // An existing file is left untouched, so repeating Enqueue with the same operation id
            // adds nothing. Because Safe maps invalid file-name characters to '_', ids that differ
            // only in those characters also end up here.
            if (System.IO.File.Exists(target))
            {
                guids.Add(opId);    // 同じ操作番号は重ねない
                continue;
            }

            // Writing to a .tmp file and then moving it means the *.json listing in SendAllAsync
            // never picks up a half-written body.
            string temp = target + ".tmp";
            System.IO.File.WriteAllText(temp, body.ToJsonString(), new UTF8Encoding(false));
            System.IO.File.Move(temp, target);
            guids.Add(opId);
        }

        return guids;
    }

    /// <summary>送り待ちを順に送る。通信はここへ渡された関数がする。</summary>
    public static async Task<SendReport> SendAllAsync(
        string placeRoot, Guid tenantId, string sessionHandle,
        Func<string, string, CancellationToken, Task<(int Status, string Text)>> post,
        CancellationToken ct)
    {
        if (!MobileSettingGate.Evaluate(placeRoot, tenantId).Open)
        {
            // Left reports the files still waiting, so the caller can see what stays queued while
            // the setting is off.
            return new SendReport(0, Count(placeRoot), 0, "MOBILE_OFF", null);
        }

        string dir = QueueDir(placeRoot);
        if (!Directory.Exists(dir))
        {
            return new SendReport(0, 0, 0, "NOTHING", null);
        }

        int sent = 0, rejected = 0;
        string? stopped = null;
        // Oldest file first by creation time, with the ordinal file name breaking ties.
        foreach (string file in Directory.GetFiles(dir, "*.json")
                     .OrderBy(f => System.IO.File.GetCreationTimeUtc(f))
                     .ThenBy(Path.GetFileName, StringComparer.Ordinal))
        {
            JsonObject? body;
            try
            {
                body = JsonNode.Parse(System.IO.File.ReadAllText(file)) as JsonObject;
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                body = null;
            }

            // A file that cannot be read or is not a JSON object is moved aside with a reason
            // file, so it cannot block the queue on later runs.
            if (body == null)
            {
                MoveTo(file, Path.Combine(MobilePendingImporter.A03MobileDir(placeRoot), RejectedFolder),
                    "読めない送り待ちのファイルです");
                rejected++;
                continue;
            }

            // The queue timestamp is local bookkeeping and is stripped. The session handle is
            // added only here and is not written back to the queued file.
            body.Remove("queuedAtUtc");
            body["sessionHandle"] = sessionHandle;
            (int status, string text) result;
            try
            {
                result = await post(Endpoint, body.ToJsonString(), ct);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
            {
                // On a transport failure or a cancellation the loop stops, and this file and all
                // later ones stay in the queue for the next call.
                stopped = "NWSサーバーに届きませんでした";
                break;
            }

            // A file counts as delivered only with status 200 and a state of accepted, duplicate
            // or off. A 200 with any other state, or with no state, falls to the last branch and
            // stops the run.
            bool settled = result.status == 200 && State(result.text) is "accepted" or "duplicate" or "off";
            if (settled)
            {
                MoveTo(file, Path.Combine(MobilePendingImporter.A03MobileDir(placeRoot), SentFolder), null);
                sent++;
            }
            else if (result.status == 400)
            {
                // A 400 is final for this file. It goes to the rejected folder with at most the
                // first 300 characters of the reply as the reason, and sending continues with the
                // next file.
                MoveTo(file, Path.Combine(MobilePendingImporter.A03MobileDir(placeRoot), RejectedFolder),
                    $"NWSサーバーが受け付けませんでした（400）：{Trim(result.text)}");
                rejected++;
            }
            else
            {
                // Any other status stops the run without moving the file, so that file is tried
                // again on a later call.
                stopped = $"NWSサーバーの返事 {result.status}";
                break;
            }
        }

        // Left is recounted from disk, so it includes files that were never tried after a stop.
        return new SendReport(sent, Count(placeRoot), rejected, stopped == null ? "DONE" : "STOPPED", stopped);
    }

    /// <summary>
    /// Counts only *.json files; a missing queue folder counts as zero.
    /// </summary>
    public static int Count(string placeRoot)
        => Directory.Exists(QueueDir(placeRoot)) ? Directory.GetFiles(QueueDir(placeRoot), "*.json").Length : 0;

    private static string? State(string text)
    {
        try
        {
            // Returns the top-level "state" string of the reply, or null when the text is not
            // JSON, lacks the field, or holds a value that is not a string.
            return JsonNode.Parse(text)?["state"] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps the first 300 characters for the reason file.
    /// </summary>
    private static string Trim(string s) => s.Length <= 300 ? s : s[..300];

    /// <summary>同期の本文をつくる。</summary>
    public static JsonObject Body(string operationId, IReadOnlyList<Schedule> schedules, IReadOnlyList<Thread> threads)
    {
        JsonArray schArr = new();
        foreach (Schedule s in schedules)
        {
            JsonArray os = new();
            foreach (Occurrence o in s.Occurrences)
            {
                os.Add(new JsonObject
                {
                    ["occurrenceId"] = o.OccurrenceId.ToString("D"),
                    ["targetUserId"] = o.TargetUserId.ToString("D"),
                    ["day"] = o.Day, ["start"] = o.Start, ["end"] = o.End,
                    ["title"] = o.Title, ["note"] = o.Note, ["cancelled"] = o.Cancelled,
                });
            }

            schArr.Add(new JsonObject
            {
                ["scheduleId"] = s.ScheduleId.ToString("D"), ["revision"] = s.Revision,
                ["creatorUserId"] = s.CreatorUserId.ToString("D"), ["cancelled"] = s.Cancelled,
                ["occurrences"] = os,
                ["projectOwned"] = s.ProjectOwned,
            });
        }

        JsonArray thArr = new();
        foreach (Thread t in threads)
        {
            JsonArray msgs = new();
            foreach (Message m in t.Messages)
            {
                JsonArray atts = new();
                foreach (Attachment a in m.Attachments)
                {
                    atts.Add(new JsonObject
                    {
                        ["attachmentId"] = a.AttachmentId.ToString("D"),
                        ["fileName"] = a.FileName,
                        ["data"] = Convert.ToBase64String(a.Data),
                    });
                }

                msgs.Add(new JsonObject
                {
                    ["messageId"] = m.MessageId.ToString("D"),
                    ["senderUserId"] = m.SenderUserId.ToString("D"),
                    ["body"] = m.Body.Length > MaxBody ? m.Body[..MaxBody] : m.Body,
                    ["sentAtUtc"] = m.SentAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
                    ["attachments"] = atts,
                });
            }

            JsonArray parts = new();
            foreach (Guid p in t.Participants)
            {
                parts.Add(p.ToString("D"));
            }

            thArr.Add(new JsonObject
            {
                ["threadId"] = t.ThreadId, ["projectId"] = t.ProjectId.ToString("D"),
                ["modeEpoch"] = t.ModeEpoch, ["mode"] = t.Mode, ["title"] = t.Title,
                ["creatorUserId"] = t.CreatorUserId.ToString("D"), ["participants"] = parts,
                ["customerName"] = t.CustomerName, ["dueDay"] = t.DueDay,
                ["importance"] = t.Importance, ["messages"] = msgs,
            });
        }

        return new JsonObject { ["operationId"] = operationId, ["schedules"] = schArr, ["threads"] = thArr };
    }

    /// <summary>要求の上限に合わせて、送り待ちの1件を受け付け用のまとまりへ切り分ける。
    /// <para>最初のまとまりには予定と全談合を入れ、添え物は合計 24 MB に収まるぶんだけ付ける。
    /// 収まらなかった添え物付きの発言は最初のまとまりから外し、24 MB ごとの後のまとまりで送る。</para></summary>
    internal static List<(IReadOnlyList<Schedule> Schedules, IReadOnlyList<Thread> Threads)> Split(
        IReadOnlyList<Schedule> schedules, IReadOnlyList<Thread> threads, DateTime nowUtc)
    {
        // 発言は送った時刻の新しいほうから MaxMessages 件まで。添え物はいったん外す。
        List<Thread> trimmed = new();
        // 添え物を付け直す候補（談合、添え物付きの発言、添え物を Base64 にした合計バイト数）。
        List<(Thread Thread, Message Message, long Size)> all = new();
        foreach (Thread thread in threads)
        {
            List<Message> kept = new();
            // Sorting ascending and taking the last MaxMessages keeps the newest ten: with 15
            // messages, the five oldest are left out of every batch.
            foreach (Message m in thread.Messages.OrderBy(m => m.SentAtUtc).TakeLast(MaxMessages))
            {
                // 10 MiB 以下で、送ってから AttachmentLife に満たない添え物だけを送る。
                List<Attachment> fit = m.Attachments
                    .Where(a => a.Data.Length <= MaxAttachmentBytes &&
                                (nowUtc - m.SentAtUtc.ToUniversalTime()) < AttachmentLife)
                    .ToList();
                // Each kept message first goes in without attachments. The age test uses the
                // message's own time, so all of a message's attachments pass it or none do.
                kept.Add(m with { Attachments = Array.Empty<Attachment>() }); // 発言本体は送る
                // Candidate size is the Base64 length, (n + 2) / 3 * 4 per attachment: a 10-byte
                // file counts as 16 and a 1,000,000-byte file as 1,333,336.
                if (fit.Count > 0)
                {
                    // The size counts the Base64 text the JSON carries, about 4/3 of the raw bytes.
                    all.Add((thread, m with { Attachments = fit }, fit.Sum(a => (a.Data.Length + 2L) / 3 * 4)));
                }
            }

            trimmed.Add(thread with { Messages = kept });
        }

        // 最初のまとまりには、24 MB に収まるぶんだけ添え物を付け直す。
        List<(IReadOnlyList<Schedule> Schedules, IReadOnlyList<Thread> Threads)> result = new();
        long size = 0L;
        List<(Thread Thread, Message Message, long Size)> kept2 = new();
        foreach ((Thread thread, Message message, long sz) r in all)
        {
            // First-fit in thread order, then by send time. A candidate that would push the total
            // past 24 MiB is deferred, but a smaller candidate after it can still fit.
            if (size + r.sz <= MaxRequestAttachmentBytes)
            {
                size += r.sz;
                trimmed = Replace(trimmed, r.thread.ThreadId, r.message);   // 付けて送る分
            }
            else
            {
                kept2.Add(r);
            }
        }

        // 収まらなかった発言は最初のまとまりから外す。後のまとまりで添え物付きで送る。
        HashSet<Guid> later = kept2.Select(r => r.Message.MessageId).ToHashSet();

        // Deferred messages are removed from the first batch entirely, so each one appears only in
        // a later batch, together with its attachments.
        trimmed = trimmed.Select(t => t with
        {
            Messages = t.Messages.Where(m => !later.Contains(m.MessageId)).ToList(),
        }).ToList();
        // The first batch is always added, even with no schedules or threads, and it is the only
        // batch that carries the schedules.
        result.Add((schedules, trimmed));

        // 残りは発言1件ずつの談合にして、24 MB ごとに割る。
        List<Thread> current = new();
        long size3 = 0L;
        foreach ((Thread thread, Message message, long sz) r in kept2)
        {
            // A new batch opens only when the current one is not empty, so a message whose
            // attachments alone exceed 24 MiB still gets a batch of its own.
            if (current.Count > 0 && size3 + r.sz > MaxRequestAttachmentBytes)
            {
                result.Add((Array.Empty<Schedule>(), current));
                current = new List<Thread>();
                size3 = 0L;
            }

            // Each deferred message goes out in a copy of its thread that holds just that message,
            // so the thread's fields are sent again alongside it.
            current.Add(r.thread with { Messages = new[] { r.message } });
            size3 += r.sz;
        }

        if (current.Count > 0)
        {
            result.Add((Array.Empty<Schedule>(), current));
        }

        return result;
    }

    /// <summary>
    /// Swaps in the message with the same MessageId inside threads whose ThreadId matches, and
    /// builds a new list instead of changing the old one.
    /// </summary>
    private static List<Thread> Replace(List<Thread> list, string threadId, Message withAtt)
        => list.Select(t => t.ThreadId != threadId
                ? t
                : t with { Messages = t.Messages.Select(m => m.MessageId == withAtt.MessageId ? withAtt : m).ToList() })
            .ToList();

    /// <summary>
    /// Replaces each character that Path reports as invalid in a file name with '_'; for example,
    /// "a/b" becomes "a_b".
    /// </summary>
    private static string Safe(string s)
    {
        StringBuilder sb = new();
        foreach (char c in s)
        {
            sb.Append(Path.GetInvalidFileNameChars().Contains(c) ? '_' : c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Moves a queued file into destDir, adding _2, _3 and so on when the name is taken, and writes
    /// the reason beside it when one is given.
    /// </summary>
    private static void MoveTo(string file, string destDir, string? reason)
    {
        Directory.CreateDirectory(destDir);
        string dest = Path.Combine(destDir, Path.GetFileName(file));
        int n = 2;
        // For example, if op.json and op_2.json both exist in destDir, the file lands as
        // op_3.json.
        while (System.IO.File.Exists(dest))
        {
            dest = Path.Combine(destDir, $"{Path.GetFileNameWithoutExtension(file)}_{n}.json");
            n++;
        }

        System.IO.File.Move(file, dest);
        if (!string.IsNullOrEmpty(reason))
        {
            // The reason file shares the moved file's stem: op_2.json gets op_2.理由.txt.
            System.IO.File.WriteAllText(Path.ChangeExtension(dest, ".理由.txt"), reason, new UTF8Encoding(false));
        }
    }
}
