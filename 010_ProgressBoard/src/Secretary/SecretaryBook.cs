using System.IO;
using System.Text.Json;

namespace ProgressBoard.Secretary;

/// <summary>
/// ひとりの秘書の中身（その人の置き場の「秘書.json」）。今日・明日・予定と日々を持ち、
/// 予定はその日付でカレンダーにも入れる。画面に出す行と実績の行をここで作る。
/// </summary>
public sealed class SecretaryBook
{
    public const string FileName = "秘書.json";

    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly ISecretaryCalendar calendar;

    /// <summary>この人の置き場。</summary>
    public string Folder { get; }
    public SecretaryData Data { get; }

    public SecretaryBook(string folder, ISecretaryCalendar calendar)
    {
        Folder = folder;
        this.calendar = calendar;
        var file = Path.Combine(folder, FileName);
        try { Data = File.Exists(file) ? JsonSerializer.Deserialize<SecretaryData>(File.ReadAllText(file)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Data = new(); }
    }

    /// <summary>
    /// その人の置き場。共通ログインの鍵（文字と数字だけ）ごと、鍵が無ければ名前ごとに分ける。
    /// </summary>
    public static string FolderOf(string root, string? userKey, string person)
    {
        var key = new string((userKey ?? "").Where(char.IsLetterOrDigit).ToArray());
        var name = key.Length > 0 ? "id_" + key
            : new string((person ?? "").Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(root, name.Length > 0 ? name : "既定");
    }

    /// <summary>書けなければ IOException などをそのまま返す（画面が知らせる）。</summary>
    public void Save()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, FileName), JsonSerializer.Serialize(Data, WriteOptions));
    }

    /// <summary>
    /// 今日・明日はその日付で、予定は <paramref name="date"/> の日付で入れる。予定はカレンダーにも入れ、
    /// 入れられなかったときはその理由を返す（リストには入れたまま）。うまくいけば空。
    /// </summary>
    public string Add(SecretaryKind kind, string title, DateOnly today, DateOnly? date, string time, DateTime now)
    {
        title = (title ?? "").Trim();
        if (title.Length == 0) return "書くことを入れてください。";
        if (kind == SecretaryKind.Plan && date is null) return "予定の日付を選んでください。";
        time = (time ?? "").Trim();
        if (time.Length > 0 && !TimeOnly.TryParse(time, out _)) return "時刻は 9:30 のように入れてください。";
        var day = kind switch { SecretaryKind.Today => today, SecretaryKind.Tomorrow => today.AddDays(1), _ => date!.Value };
        var item = new SecretaryItem
        {
            Id = Guid.NewGuid(), Title = title, Kind = kind, Status = SecretaryStatus.Open,
            Date = day.ToString("yyyy-MM-dd"), Time = time.Length > 0 ? TimeOnly.Parse(time).ToString("HH:mm") : "",
            CreatedAt = now.ToString("yyyy-MM-dd HH:mm"),
        };
        var problem = "";
        if (kind == SecretaryKind.Plan)
        {
            var (occurrenceId, message) = calendar.Register(item.Title, day, item.Time, item.Summary);
            item.CalendarOccurrenceId = occurrenceId;
            problem = message;
        }
        Data.Items.Add(item);
        Save();
        return problem;
    }

    /// <summary>済み（Done）か、やめた（Removed）にする。やめた予定はカレンダーからも取り消す。</summary>
    public string Close(Guid id, SecretaryStatus status, DateTime now)
    {
        var item = Data.Items.FirstOrDefault(x => x.Id == id && x.Status == SecretaryStatus.Open);
        if (item is null) return "";
        var problem = "";
        if (status == SecretaryStatus.Removed && item.CalendarOccurrenceId != Guid.Empty)
        {
            problem = calendar.Cancel(item.CalendarOccurrenceId, "秘書でやめた");
            if (problem.Length == 0) item.CalendarOccurrenceId = Guid.Empty;
        }
        (item.Status, item.ClosedAt) = (status, now.ToString("yyyy-MM-dd HH:mm"));
        Save();
        return problem;
    }

    /// <summary>毎日することを足す。</summary>
    public void AddDaily(string title, string time, DateTime now)
    {
        title = (title ?? "").Trim();
        if (title.Length == 0) return;
        time = (time ?? "").Trim();
        Data.Dailies.Add(new SecretaryDaily
        {
            Id = Guid.NewGuid(), Title = title, Time = TimeOnly.TryParse(time, out var t) ? t.ToString("HH:mm") : "",
            CreatedAt = now.ToString("yyyy-MM-dd HH:mm"),
        });
        Save();
    }

    /// <summary>毎日することをやめる（消さずに止める）。</summary>
    public void StopDaily(Guid id, DateTime now)
    {
        if (Data.Dailies.FirstOrDefault(x => x.Id == id && x.InUse) is not { } daily) return;
        (daily.InUse, daily.StoppedAt) = (false, now.ToString("yyyy-MM-dd HH:mm"));
        Save();
    }

    /// <summary>その日の日々を、済み（Done）か、しない（Removed）と残す。1日1件。</summary>
    public void RecordDaily(Guid id, DateOnly day, SecretaryStatus status, DateTime now)
    {
        var date = day.ToString("yyyy-MM-dd");
        if (Data.DailyRecords.Any(x => x.DailyId == id && x.Date == date)) return;
        Data.DailyRecords.Add(new SecretaryDailyRecord { DailyId = id, Date = date, Status = status, At = now.ToString("yyyy-MM-dd HH:mm") });
        Save();
    }

    /// <summary>
    /// まだの物を日付・時刻の順に。過ぎた日は赤、今日は桃色。日々は今日まだ残していない物だけ。
    /// </summary>
    public IReadOnlyList<SecretaryRow> Rows(DateOnly today)
    {
        var todayText = today.ToString("yyyy-MM-dd");
        var rows = Data.Items.Where(x => x.Status == SecretaryStatus.Open)
            .Select(x => new SecretaryRow(x.Id, false, x.Date, x.Time, x.Title, x.Summary, ColorOf(x.Date, todayText), LabelOf(x, today)))
            .Concat(Data.Dailies.Where(d => d.InUse && !Data.DailyRecords.Any(r => r.DailyId == d.Id && r.Date == todayText))
                .Select(d => new SecretaryRow(d.Id, true, todayText, d.Time, d.Title, d.Summary, SecretaryRowColor.Pink, "日々")));
        return rows.OrderBy(x => x.Date, StringComparer.Ordinal).ThenBy(x => x.Time, StringComparer.Ordinal).ToList();
    }

    /// <summary>済んだ物とやめた物、日々の記録を、新しい順に。</summary>
    public IReadOnlyList<SecretaryResultRow> Results()
        => Data.Items.Where(x => x.Status != SecretaryStatus.Open)
            .Select(x => new SecretaryResultRow(x.Date, x.Time, x.Title, KindText(x.Kind), x.Status == SecretaryStatus.Done, x.ClosedAt))
            .Concat(Data.DailyRecords.Select(r => (r, d: Data.Dailies.FirstOrDefault(d => d.Id == r.DailyId)))
                .Where(x => x.d is not null)
                .Select(x => new SecretaryResultRow(x.r.Date, x.d!.Time, x.d.Title, "日々", x.r.Status == SecretaryStatus.Done, x.r.At)))
            .OrderByDescending(x => x.At, StringComparer.Ordinal).ToList();

    private static SecretaryRowColor ColorOf(string date, string today)
    {
        var order = string.CompareOrdinal(date, today);
        return order < 0 ? SecretaryRowColor.Red : order == 0 ? SecretaryRowColor.Pink : SecretaryRowColor.Normal;
    }

    /// <summary>予定は「予定」。今日・明日は、いまの日付から見た呼び方（過ぎたら「遅れ」）。</summary>
    private static string LabelOf(SecretaryItem item, DateOnly today)
        => item.Kind == SecretaryKind.Plan ? "予定"
            : string.CompareOrdinal(item.Date, today.ToString("yyyy-MM-dd")) < 0 ? "遅れ"
            : item.Date == today.ToString("yyyy-MM-dd") ? "今日" : "明日";

    private static string KindText(SecretaryKind kind)
        => kind switch { SecretaryKind.Today => "今日", SecretaryKind.Tomorrow => "明日", _ => "予定" };
}
