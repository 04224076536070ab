/*
 * Keeps the company prefix for project numbers in a JSON file in a given folder, and adds helpers
 * that validate the prefix and count projects created in a year or month. Load never throws: a
 * missing, unreadable or null file gives an empty prefix.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ProgressBoard;

/// <summary>プロジェクト番号の頭に付ける会社略号（マスター画面で決める）。</summary>
public sealed class ProjectNumberSettings
{
    public const string FileName = "プロジェクト番号設定.json";

    /// <summary>
    /// Unknown JSON properties are kept here, so a load followed by a save does not drop them.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? AdditionalData { get; set; }
    [JsonPropertyName("会社略号")] public string CompanyPrefix { get; set; } = "";

    /// <summary>無い・読めない時は略号なし（保存の前に入力を求める）。</summary>
    public static ProjectNumberSettings Load(string folder)
    {
        try
        {
            var path = Path.Combine(folder, FileName);
            return File.Exists(path) ? JsonSerializer.Deserialize<ProjectNumberSettings>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception) { return new(); }
    }

    /// <summary>書いたファイルを読み戻せなければ、前のファイルのまま失敗にする。</summary>
    public void Save(string folder)
    {
        var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        NonDestructiveFile.WriteText(Path.Combine(folder, FileName), json, "プロジェクト番号設定更新前", p =>
        {
            // The check runs on the written file, and throwing here makes the write fail.
            if (JsonSerializer.Deserialize<ProjectNumberSettings>(File.ReadAllText(p)) is null)
                throw new InvalidDataException("プロジェクト番号設定を確認できませんでした。");
        });
    }
}

/// <summary>会社略号の形（マスター画面の入力）。</summary>
public static partial class ProjectNumbering
{
    /// <summary>会社略号は英字1～3文字。</summary>
    public static bool IsValidPrefix(string? prefix) => Regex.IsMatch((prefix ?? "").Trim(), "^[A-Za-z]{1,3}$");

    /// <summary>
    /// Example: " ab " becomes "AB"; IsValidPrefix trims as well, so validation and normalization
    /// see the same letters.
    /// </summary>
    public static string NormalizePrefix(string? prefix) => (prefix ?? "").Trim().ToUpperInvariant();

    /// <summary>登録した年・月の期間に入るか。年が null なら全期間、月は年を選んだときだけ効く。登録日時が読めないものは入らない。</summary>
    public static bool IsInPeriod(ProjectData project, int? year, int? month) =>
        year is null || DateTimeOffset.TryParse(project.CreatedAt, out var created) && created.ToLocalTime() is var at
            && at.Year == year && (month is null || at.Month == month);

    /// <summary>
    /// Count always passes a year, so it never means all periods, and a project whose CreatedAt
    /// fails to parse is not counted.
    /// </summary>
    public static int Count(IEnumerable<ProjectData> projects, int year, int? month) =>
        projects.Count(project => IsInPeriod(project, year, month));
}
