/*
 * Holds when scheduled backups should run and stores it as JSON in the app's shared file; 説明
 * builds display text from these settings. Load falls back to defaults when the file is absent,
 * and the default どうする of なし schedules nothing. Save writes the whole object back.
 */
using System.Text.Json;

namespace AltaRo;

/// <summary>バックアップを取る予定（バックアップの予定.json）。決めるまでは取らない。</summary>
public sealed class BrilevioBackupSchedule
{
    public const string FileName = "バックアップの予定.json";

    public enum やり方 { なし, 毎日, 週ごと }

    public やり方 どうする { get; set; } = やり方.なし;

    /// <summary>週ごとに取る曜日。</summary>
    public List<DayOfWeek> 曜日 { get; set; } = new();

    /// <summary>
    /// The defaults give 12:00. 説明 pads both parts to two digits, so 時 = 9 and 分 = 5 show as 09:05.
    /// </summary>
    public int 時 { get; set; } = 12;

    public int 分 { get; set; }

    /// <summary>最後に取った日（yyyy-MM-dd HH:mm）。まだなら空。</summary>
    public string 最後に取った日 { get; set; } = "";

    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0. 説明 removes duplicates and sorts the chosen
    /// days, so Friday, Monday, Monday lists Monday then Friday.
    /// </summary>
    private static readonly string[] 曜日の名前 = { "日", "月", "火", "水", "木", "金", "土" };

    /// <summary>予定の説明。週ごとで曜日が無いときは★で知らせる。</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string 説明 => どうする switch
    {
        やり方.毎日 => $"毎日 {時:00}:{分:00}",
        やり方.週ごと when 曜日.Count == 0 => "★曜日を選んでください。選ぶまで取りません。",
        やり方.週ごと => $"毎週 {string.Join("・", 曜日.Distinct().OrderBy(d => d).Select(d => 曜日の名前[(int)d]))} {時:00}:{分:00}",
        _ => "取りません",
    };

    /// <summary>取った時刻を覚える。</summary>
    public void 取りました(DateTime at) => 最後に取った日 = at.ToString("yyyy-MM-dd HH:mm");

    public static BrilevioBackupSchedule Load(string appName)
    {
        var path = NwsPaths.SharedFile(appName, FileName);
        if (!File.Exists(path)) return new BrilevioBackupSchedule();
        var s = JsonSerializer.Deserialize<BrilevioBackupSchedule>(File.ReadAllText(path)) ?? new BrilevioBackupSchedule();
        // An explicit JSON null overrides the initializers, so the list and the string are
        // restored here. Read and parse errors are not caught and reach the caller.
        s.曜日 ??= new();
        s.最後に取った日 ??= "";
        return s;
    }

    public void Save(string appName)
        => File.WriteAllText(NwsPaths.SharedFile(appName, FileName), JsonSerializer.Serialize(this, new JsonSerializerOptions
        {
            WriteIndented = true,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }));
}
