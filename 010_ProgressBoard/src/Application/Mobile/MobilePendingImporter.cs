/*
 * Takes the phone's change files from the incoming box and passes them one at a time to an
 * IMobileApplyTarget. Run first parses every *.json file and moves unreadable ones aside. It then
 * sorts the rest by Seq and checks each against MobileAppliedMarks, so a change that was already
 * applied is only deleted. Applied changes are marked and deleted, Retry changes stay for the next
 * Run, and Conflict or Rejected changes are moved to 入れられない. The marks are purged and saved once,
 * after the loop.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ProgressBoard.Application.Mobile;

/// <summary>
/// スマホからの変更 1 件（受け取りの箱の 1 ファイル）。種類は chat.post と schedule.*。
/// 予定の変更は ScheduleId と Revision を持ちます。
/// </summary>
public sealed record MobilePending(
    long Seq, string OperationId, string Kind, string? MessageId, string? ScheduleId, int? Revision, JsonElement Payload)
{
    /// <summary>書き込みに添えた写真・PDF。LocalPath は受け取りの箱に置かれた中身。</summary>
    public IReadOnlyList<MobilePendingAttachment> Attachments { get; init; } = [];
    /// <summary>
    /// Exact, case-sensitive match on Kind; the flag is computed and is never serialized.
    /// </summary>
    [JsonIgnore] public bool IsChat => Kind == "chat.post";
    /// <summary>
    /// Any Kind that starts with the prefix "schedule." counts, using an ordinal comparison.
    /// </summary>
    [JsonIgnore] public bool IsSchedule => Kind.StartsWith("schedule.", StringComparison.Ordinal);

    /// <summary>中身の文字の欄。無い・文字でないときは null。</summary>
    public static string? Str(JsonElement payload, string name)
        => payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}

public sealed record MobilePendingAttachment(string AttachmentId, string FileName, bool Expired, string? LocalPath);

/// <summary>1 件を入れた結果。Retry は箱に残して次の回にもう一度入れます。</summary>
public sealed record MobileApplyResult(MobileApplyOutcome Outcome, string Message)
{
    /// <summary>
    /// Applied carries an empty message. Run copies the Conflict and Rejected messages into
    /// Problems; it does not use the Retry message.
    /// </summary>
    public static MobileApplyResult Applied() => new(MobileApplyOutcome.Applied, "");
    public static MobileApplyResult Conflict(string message) => new(MobileApplyOutcome.Conflict, message);
    public static MobileApplyResult Rejected(string message) => new(MobileApplyOutcome.Rejected, message);
    public static MobileApplyResult Retry(string message) => new(MobileApplyOutcome.Retry, message);
}

/// <summary>
/// スマホからの変更を取り込む。置き場の A03_プロジェクト管理\スマホ\受け取り にある変更を番号順に入れ、
/// 入れた印（入れた印.json）で二度入れを防ぎます。入れられなかった物は 入れられない へ移して、理由を返します。
/// </summary>
public static class MobilePendingImporter
{
    public const string AppFolder = "A03_プロジェクト管理";
    public const string IncomingFolder = "受け取り";
    public const string NotAppliedFolder = "入れられない";

    /// <summary>
    /// Web defaults read camelCase member names without regard to case, so "operationId" in a file
    /// fills OperationId.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Applied/Conflict/Rejected/Retry は件数。Problems は入れられなかった物の理由。</summary>
    public sealed record Report(int Applied, int Conflict, int Rejected, int Retry, string Code, IReadOnlyList<string> Problems);

    public static string A03MobileDir(string placeRoot) => Path.Combine(placeRoot, AppFolder, MobileSettingGate.MobileFolder);

    /// <summary>
    /// Returns MOBILE_OFF without touching the box, and NOTHING when the box folder does not exist.
    /// Otherwise it returns DONE, even when the box is empty and every count is zero.
    /// </summary>
    public static Report Run(string placeRoot, Guid tenantId, IMobileApplyTarget target, DateTime nowUtc)
    {
        // スマホ連携を使わない設定なら、箱には触りません。
        if (!MobileSettingGate.Evaluate(placeRoot, tenantId).Open) return new(0, 0, 0, 0, "MOBILE_OFF", []);
        var dir = A03MobileDir(placeRoot);
        var box = Path.Combine(dir, IncomingFolder);
        if (!Directory.Exists(box)) return new(0, 0, 0, 0, "NOTHING", []);
        var changes = new List<(string File, MobilePending Change)>();
        var problems = new List<string>();
        int applied = 0, conflict = 0, rejected = 0, retry = 0;
        foreach (var file in Directory.GetFiles(box, "*.json"))
        {
            try
            {
                var change = JsonSerializer.Deserialize<MobilePending>(System.IO.File.ReadAllText(file), Json);
                // A file that parses but lacks OperationId or Kind is thrown into the same catch
                // as malformed JSON, so it is counted as rejected and moved aside.
                if (change is null || string.IsNullOrWhiteSpace(change.OperationId) || string.IsNullOrWhiteSpace(change.Kind)) throw new JsonException();
                changes.Add((file, change));
            }
            catch (JsonException)
            {
                rejected++; problems.Add(Path.GetFileName(file) + "：読めない変更です");
                MoveAside(file, dir);
            }
        }
        var marks = MobileAppliedMarks.Load(dir);
        // Seq sets the order. When two changes have the same Seq, their full paths are compared
        // ordinally, so the order is the same on every run.
        foreach (var (file, change) in changes.OrderBy(x => x.Change.Seq).ThenBy(x => x.File, StringComparer.Ordinal))
        {
            // もう入っている変更は、入れ直さずに箱から外します。
            if (marks.AlreadyApplied(change)) { System.IO.File.Delete(file); continue; }
            var result = target.Apply(change);
            switch (result.Outcome)
            {
                case MobileApplyOutcome.Applied:
                    // The mark is added before the file is deleted, so once the marks are saved, a
                    // later copy of this change is found by AlreadyApplied.
                    applied++; marks.Add(change, nowUtc); System.IO.File.Delete(file); break;
                case MobileApplyOutcome.Retry:
                    // The file is neither marked nor moved, so it stays in the box and the next
                    // Run tries it again.
                    retry++; break;
                default:
                    // Any outcome other than Applied, Retry or Conflict is counted as rejected.
                    // The problem line names the change by ScheduleId, else MessageId, else
                    // OperationId.
                    if (result.Outcome == MobileApplyOutcome.Conflict) conflict++; else rejected++;
                    problems.Add(change.Kind + " " + (change.ScheduleId ?? change.MessageId ?? change.OperationId) + "：" + result.Message);
                    MoveAside(file, dir);
                    break;
            }
        }
        marks.Purge(nowUtc);
        marks.Save(dir);
        return new(applied, conflict, rejected, retry, "DONE", problems);
    }

    static void MoveAside(string file, string dir)
    {
        var aside = Path.Combine(dir, NotAppliedFolder);
        Directory.CreateDirectory(aside);
        // Creates 入れられない if needed and overwrites any file of the same name already there.
        System.IO.File.Move(file, Path.Combine(aside, Path.GetFileName(file)), true);
    }
}
