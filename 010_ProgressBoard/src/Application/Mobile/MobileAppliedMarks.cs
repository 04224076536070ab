/*
 * Keeps a JSON list of marks for pending mobile operations that have already been applied, stored
 * as one file in the given directory. Load returns an empty set when the file is missing, decodes
 * to null or holds broken JSON. AlreadyApplied tests a pending item against the list, and Add
 * appends a timestamped mark. Purge drops marks past their age line, and Save writes the list
 * back.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace ProgressBoard.Application.Mobile;

/// <summary>A03直下の『入れた印.json』—後置の入れた判定(設計§12.5。追い出しへ進んだ行の印は残す契約の実装)。</summary>
public sealed class MobileAppliedMarks
{
    public const string FileName = "入れた印.json";

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read; Load and
    /// Save share these options so the file round-trips.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>壊れた印は初期化して進める(§一印・二ミス)。</summary>
    public static MobileAppliedMarks Load(string a03MobileDir)
    {
        var p = Path.Combine(a03MobileDir, FileName);
        try
        {
            // Only JsonException is caught, so I/O errors while reading still propagate to the
            // caller.
            return System.IO.File.Exists(p) ? JsonSerializer.Deserialize<MobileAppliedMarks>(System.IO.File.ReadAllText(p), Json) ?? new() : new();
        }
        catch (JsonException)
        {
            return new();   // 壊れた印は初期化して進める(§一印・二ミス)
        }
    }

    public void Save(string a03MobileDir)
    {
        Directory.CreateDirectory(a03MobileDir);
        var p = Path.Combine(a03MobileDir, FileName);
        // The text goes to a .tmp sibling first and is then moved over the target, so an
        // interrupted write leaves the previous marks file whole; the text is UTF-8 without a BOM.
        var tmp = p + ".tmp"; System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new System.Text.UTF8Encoding(false)); System.IO.File.Move(tmp, p, true);
    }

    /// <summary>入っている印か(設計§12.5—OperationIdか同Mid、予定系はScheduleId+Revision以上)。</summary>
    public bool AlreadyApplied(MobilePending c)
    {
        // OperationId is compared with ordinal, case-sensitive equality, while MessageId and
        // ScheduleId below ignore case.
        if (Marks.Any(m => m.OperationId == c.OperationId)) return true;
        if (!string.IsNullOrEmpty(c.MessageId) && Marks.Any(m => string.Equals(m.MessageId, c.MessageId, StringComparison.OrdinalIgnoreCase))) return true;
        // A mark for schedule S at revision 3 covers pending S at revision 2 or 3 but not 4;
        // schedule.cancel skips this test and matches only by operation or message id.
        if (!string.IsNullOrEmpty(c.ScheduleId) && c.Revision is { } rev && c.Kind != "schedule.cancel"
            && Marks.Any(m => string.Equals(m.ScheduleId, c.ScheduleId, StringComparison.OrdinalIgnoreCase) && m.Revision >= rev)) return true;
        return false;
    }

    /// <summary>
    /// No duplicate check; the "O" round-trip timestamp is what Purge parses back with
    /// RoundtripKind.
    /// </summary>
    public void Add(MobilePending c, DateTime nowUtc) =>
        Marks.Add(new(c.OperationId, c.Seq, c.Kind, c.MessageId, c.ScheduleId, c.Revision, nowUtc.ToString("O", CultureInfo.InvariantCulture)));

    /// <summary>入った印は残す契約。掃除すれば同操作を再送したときに二重に入るので、チャット24時間・予定2か月を過ぎるまで残す(早すぎる掃除=二重入りを防ぐ側へ倒す)。読めない日時=残す。</summary>
    public void Purge(DateTime nowUtc)
    {
        var chatLine = nowUtc.AddHours(-24);
        // At any time in month M the line is midnight UTC on the first of month M−2, so schedule
        // marks live between two and three months.
        var scheduleLine = new DateTime(nowUtc.Year, nowUtc.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-2);
        Marks.RemoveAll(m =>
        {
            if (!DateTime.TryParse(m.AtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)) return false;
            at = at.ToUniversalTime();
            // Only "chat.post" uses the 24-hour line; every other kind uses the month line.
            return m.Kind == "chat.post" ? at < chatLine : at < scheduleLine;
        });
    }

    public List<Mark> Marks { get; init; } = new();
    public sealed record Mark(string OperationId, long Seq, string Kind, string? MessageId, string? ScheduleId, int? Revision, string AtUtc);
}
